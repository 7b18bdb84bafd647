/*
 * Wraps one ROCI kernel for console commands: either a local Kernel built from kernel.xml, or a
 * .NET Remoting proxy to a kernel at the IP given as the only argument. The constructor must call
 * GetCoreConfig before creating the TaskList, because that call is what sets coreNode. A remote
 * attach is checked by TestKernel, which runs TryRemotingCall on a separate thread and learns the
 * result only through the kernelTestPassed field. Shutdown stops the kernel only when it was
 * created locally.
 */
using System;
using System.Xml;
using System.Runtime.Remoting;
using ROCI.Modularity;
using ROCI.Kernel;
using ROCI;
using ROCI.Tasks;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ROCIShell
{
	public class Shell
	{
		private XmlNode coreNode;
		private TaskList taskKeeper;

		private AKernel roci;
		public bool attachedRemotely;
		private IPAddress ipToAttachTo;
		/// <summary>
		/// Written by the test thread and read by TestKernel after its wait; it is reset to false
		/// before each test.
		/// </summary>
		private bool kernelTestPassed;

		public Shell(string[] args)
		{
			XmlDocument core = GetCoreConfig();
			taskKeeper = new TaskList(coreNode);
			attachedRemotely = false;

			if (args.Length == 1)
			{
				IPAddress kernelIp;
				try {
					kernelIp = IPAddress.Parse(args[0]);
					ipToAttachTo = kernelIp;
				}
				catch(Exception ex)
				{
					throw new Exception("Error parsing IP argument: " + ex.Message);
				}

				try {
					// GetObject only builds a proxy for port 2020 without contacting the server,
					// so TestKernel makes the first real calls to prove the kernel is reachable.
					roci = (AKernel)Activator.GetObject(typeof(AKernel), "tcp://" + kernelIp.ToString() + ":2020/ROCIKernel.rem");		
					Console.WriteLine("Testing connection to remote kernel...");
					TestKernel();
					attachedRemotely = true;
				}
				catch(Exception ex)
				{
					throw new Exception("Error attaching to ROCI Kernel: " + ex.Message);
				}
			}
			else if (args.Length == 0)
			{
				ipToAttachTo = IPAddress.Loopback;
				try {
					roci = new Kernel(core);
				}
				catch(Exception ex)
				{
					throw new Exception("Problem loading ROCI kernel: " + ex.Message + "\n\r" + ex.StackTrace);
				}
			}
			else
			{
				throw new Exception("Shell startup syntax: ROCIShell [ipToAttachTo]");
			}
		}

		private XmlDocument GetCoreConfig()
		{
			if (!File.Exists("kernel.xml"))
			{
				throw new Exception("Couldn't find kernel.xml!");
			}
			
			XmlDocument config = new XmlDocument();
			config.Load("kernel.xml");
	
			XmlNodeList nodes = config.GetElementsByTagName("CoreConfig");
			// Rejects both a missing CoreConfig element and more than one.
			if (nodes.Count != 1)
			{
				throw new Exception("Misconfigured kernel.xml: There should be only one CoreConfig node!");
			}

			coreNode = nodes[0];

			return config;
		}

		public void ListAvailableTasks()
		{
			string[] taskList = taskKeeper.GetTasks();

			int displayCount = 0;
			Console.WriteLine("Available Tasks\r\n");
			foreach (string t in taskList)
			{
				Console.WriteLine("  " + t);
				displayCount++;
				// Pauses after every 20 task names until Enter is pressed.
				if (displayCount == 20)
				{
					Console.WriteLine("");
					Console.Write("  --Press Enter for More--");
					Console.ReadLine();
					Console.WriteLine();
					displayCount = 0;
				}
			}
			Console.WriteLine("");
		}

		public void ShowLocalIP()
		{
			Console.WriteLine("Local IP = " + roci.GetMachineIP());
		}

		public void ListActiveTasks()
		{
			string[] activeTasks = roci.GetLocalTaskNames();
		
			int displayCount = 0;
			Console.WriteLine("Active Tasks\r\n");
			foreach (string t in activeTasks)
			{
				TaskCoordinator tc = null;
				try {
					TaskManager tm = Kernel.GetTaskManager(roci, t);
					Console.WriteLine("  " + tm.Name);
					tc = Kernel.GetTaskCoordinator(roci, t);
				}
				catch(Exception ex)
				{
					Console.WriteLine("ERROR getting Task interfaces for " + t + ": " + ex.Message);
				}
				
				try {
					string[] status = tc.GetAllModuleStatus();
					foreach (string s in status)
					{
						Console.WriteLine("    " + s);					
						displayCount++;
					}			
					// Each task counts its status lines plus one for its name, and the check runs
					// only after a whole task, so a page can exceed 20 lines.
					displayCount++;
					if (displayCount >= 20)
					{
						Console.WriteLine("");
						Console.Write("  --Press Enter for More--");
						Console.ReadLine();
						Console.WriteLine("");
						displayCount = 0;
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine("Couldn't get status: " + ex.Message);
				}
			}
			Console.WriteLine("");
		}

		public void InjectTask(string taskName)
		{
			Console.WriteLine("Injecting " + taskName + "...");

			try {
				roci.StartTask(taskName);
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error injecting task: " + ex.Message);
			}

			Console.WriteLine("");
		}

		public void KillTask(string taskName)
		{
			try {
				bool localTask = false;
				string[] localTaskNames = roci.GetLocalTaskNames();
				foreach (string s in localTaskNames)
				{
					// Only names that the kernel reports as running locally, matched exactly and
					// case-sensitively, are passed to RemoveTask.
					if (s == taskName)
					{
						localTask = true;
						break;
					}
				}
				if (!localTask)
				{
					Console.WriteLine("There is no local Task of that name!");
					return;
				}

				Console.WriteLine("Stopping " + taskName + "...");
				roci.RemoveTask(taskName);
				Console.WriteLine("Task Stopped");
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error stopping task: " + ex.Message);
			}

			Console.WriteLine("");
		}

		public void Shutdown()
		{
			// A remote attach leaves the kernel running; only the shell itself closes.
			if (attachedRemotely)
			{
				Console.WriteLine("Closing shell...");
			}
			else
			{
				Console.WriteLine("ROCI Shutting down...");
				roci.ShutdownKernel();
			}
		}

		private void TestKernel()
		{	
			Thread testThread = new Thread(new ThreadStart(TryRemotingCall));
			testThread.Name = "ROCI Shell Connection Test " + DateTime.Now.ToLongTimeString();
			kernelTestPassed = false;
			
			testThread.Start();
			testThread.Join(5000); // Give our little thread 5 seconds to get a kernel connection
			
			// Failure is raised only when the flag is still unset and the thread is still alive
			// after the five-second wait.
			if (!kernelTestPassed && testThread.IsAlive)
			{
				testThread.Abort();
				throw new Exception("Couldn't connect to ROCI Kernel");
			}
		}

		private void TryRemotingCall()
		{
			UdpClient buddy = null;

			try {
				Console.WriteLine("  Basic Kernel viability test");
				roci.DeadOrAlive();

				buddy = new UdpClient();

				string ipString = ipToAttachTo.ToString();
				string[] splitIp = ipString.Split(new char[] { '.' });
				
				byte[] udpPacket = new byte[5];
				udpPacket[0] = 105;  // 'i'
				for (int ip = 0; ip < 4; ip++)
				{
					udpPacket[ip+1] = byte.Parse(splitIp[ip]);
				}

				Console.WriteLine("  Confirming remote Kernel IP resolution");
				bool resolved = !IPAddress.IsLoopback(IPAddress.Parse(roci.GetMachineIP()));
				if (!resolved)
				{
					Console.WriteLine("  Handshaking remote Kernel IP");
				}
					
				// Sends the packet to UDP port 2019 every 100 ms until the kernel reports a
				// non-loopback machine IP; the loop has no limit of its own and is bounded by
				// TestKernel's abort.
				while (!resolved)
				{
					buddy.Send(udpPacket, udpPacket.Length, new IPEndPoint(ipToAttachTo, 2019));
					Thread.Sleep(100);
					if (!IPAddress.IsLoopback(IPAddress.Parse(roci.GetMachineIP())))
					{
						resolved = true;
					}			
				}
				Console.WriteLine("  Remote Kernel IP resolved");
										
				kernelTestPassed = true;
			}
			catch
			{
				if (buddy != null)
				{
					try {buddy.Close(); } catch {}
				}
				// Sleeping ten seconds keeps the thread alive past TestKernel's five-second wait,
				// so an error here makes TestKernel take its failure path.
				Thread.Sleep(10000);
			}
			finally
			{
				if (buddy != null)
				{
					try {buddy.Close(); } catch {}
				}
			}
		}
	}
}
