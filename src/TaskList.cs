/*
 * Finds task definitions as .xml files anywhere under the Tasks directory and names each one by
 * its path relative to that directory, without the extension.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;

namespace ROCIShell
{
	public class TaskList
	{
		private string taskPath;
		public string TaskPath
		{
			get {
				return taskPath;
			}
		}

		public TaskList(XmlNode kernelConfiguration)
		{
			taskPath = "Tasks";
		}

		public string[] GetTasks()
		{
			return (string[])GetTasksInDirectory(taskPath).ToArray(typeof(string));
		}

		private ArrayList GetTasksInDirectory(string directory)
		{
			if (!Directory.Exists(directory))
			{
				return new ArrayList();
			}

			ArrayList files = new ArrayList();
			
			// Figure out what the public name will be for this directory
			string dir = directory;
			// For Tasks\nav this strips "Tasks" and the separator and then appends one, so
			// nav\Drive.xml becomes "nav\Drive"; the top directory gives an empty prefix.
			if (directory.StartsWith(taskPath))
			{
				dir = directory.Remove(0, taskPath.Length);
				if (dir.Length > 0)
				{
					dir = dir.Remove(0, 1);
					dir = dir + Path.DirectorySeparatorChar;
				}
			}
			
			// Get all subdirectories
			string[] dirs = Directory.GetDirectories(directory);
			// Tasks from subdirectories are added before this directory's own files.
			foreach (string d in dirs)
			{
				files.AddRange(GetTasksInDirectory(d));
			}

			string[] tasks = Directory.GetFiles(directory, "*.xml");

			foreach (string c in tasks)
			{
				files.Add(dir + Path.GetFileNameWithoutExtension(c));
			}

			return files;
		}
	}
}
