/*
 * Runs the interactive ROCI console. It builds a Shell from the command-line arguments, whose
 * constructor throws on bad arguments or a failed kernel load before any prompt appears. It then
 * reads one line at a time and passes the first word to the matching Shell method. The loop ends
 * only through a quit command, which shuts the shell down first.
 */
using System;
using ROCI;
using ROCI.Modularity;

namespace ROCIShell
{
	class MainProgram
	{
		[STAThread]
		static void Main(string[] args)
		{
			Shell shell = new Shell(args);

			string command = "";
			while (true)
			{
				Console.Write("ROCI>");
				// ReadLine returns null at end of input, which is taken as a quit.
				string line = (Console.ReadLine() ?? "q").TrimStart(new char[] {' '});
				string[] split = line.Split(new char[] {' '});
				// Lowercasing the first word makes commands case-insensitive; a word that matches
				// no case is ignored and the prompt returns.
				command = split[0].ToLower();
				
				switch(command)
				{
					case "?":
					case "help":
						ShowHelp();
						break;
					case "exit":
					case "quit":
					case "q":
						Shutdown(shell);
						return;
					case "ls":
						shell.ListAvailableTasks();
						break;
					case "ts":
						shell.ListActiveTasks();
						break;
					case "ip":
						shell.ShowLocalIP();
						break;
					case "inject":
						if (split.Length < 2)
						{
							Console.WriteLine("Proper syntax is:\r\n  inject taskName\r\n");
							break;
						}
						
						// Drops the first seven characters, "inject" plus one space, so "inject
						// nav\Drive" passes "nav\Drive" and any inner spaces in the rest are kept.
						string taskNameInj = line.Remove(0, 7);
						shell.InjectTask(taskNameInj);
						break;
					case "kill":
						if (split.Length < 2)
						{
							Console.WriteLine("Proper syntax is:\r\n kill taskName\r\n");
							break;
						}
						
						string taskNameKill = line.Remove(0, 5);
						shell.KillTask(taskNameKill);
						break;
				}
			}
		}

		private static void ShowHelp()
		{
			Console.WriteLine("");
			Console.WriteLine("? | help\r\n  Show this help information");
			Console.WriteLine("");
			Console.WriteLine("ls\r\n  List available Tasks");
			Console.WriteLine("");
			Console.WriteLine("ts\r\n  Show status of all local running Tasks");
			Console.WriteLine("");
			Console.WriteLine("inject taskName\r\n  Start the specified Task");
			Console.WriteLine("");
			Console.WriteLine("kill taskName\r\n  Stop the specified local Task");
			Console.WriteLine("");
			Console.WriteLine("exit | quit | q\r\n  Shutdown ROCI");
			Console.WriteLine("");
			Console.WriteLine("Startup command line: ROCIShell [ipToAttachTo]");
			Console.WriteLine("");
		}

		private static void Shutdown(Shell sh)
		{
			sh.Shutdown();
		}
	}
}
