/*
 * Holds the modules of one Task and starts, stops and reports them together as one remotable
 * object.
 */
using System;
using ROCI.Modularity;

namespace ROCI.Tasks
{
	/// <summary>
	/// Starts, stops and reports the modules of one Task.
	/// </summary>
	public class TaskCoordinator : MarshalByRefObject
	{
		private Module[] modules;

		public TaskCoordinator(Module[] modules)
		{
			this.modules = modules;
		}

		public void StartModules()
		{
			foreach (Module m in modules)
			{
				m.Start();
			}
		}

		public void StopModules()
		{
			foreach (Module m in modules)
			{
				m.Stop();
			}
		}

		/// <summary>
		/// One entry per module in the array's order, each in the form name: state.
		/// </summary>
		public string[] GetAllModuleStatus()
		{
			string[] status = new string[modules.Length];
			for (int i = 0; i < modules.Length; i++)
			{
				status[i] = modules[i].Status;
			}
			return status;
		}

		/// <summary>
		/// Null gives an unlimited lease, so the published coordinator is not dropped while idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
