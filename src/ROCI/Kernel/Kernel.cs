/*
 * Hosts a kernel that starts and stops Tasks on request and publishes each one over .NET Remoting.
 * The constructor publishes the kernel on a TCP channel and starts a background thread that
 * updates machineIP from UDP packets. StartTask builds a TaskCoordinator and TaskManager from the
 * task file, starts the modules and publishes both; RemoveTask undoes those steps, and
 * ShutdownKernel removes every task before closing the sockets. The static helpers let any holder
 * of an AKernel reach a task's objects at the address that kernel reports.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml;
using ROCI.Modularity;
using ROCI.Tasks;

namespace ROCI.Kernel
{
	/// <summary>
	/// Runs the Tasks defined under Tasks/ and serves itself and them over .NET Remoting on TCP
	/// port 2020; it learns its machine address from shells through UDP port 2019.
	/// </summary>
	public class Kernel : AKernel
	{
		private TcpChannel channel;
		private UdpClient ipListener;
		/// <summary>
		/// Stays loopback until a valid address packet arrives; GetTaskObject puts this value into
		/// task URLs.
		/// </summary>
		private string machineIP = "127.0.0.1";
		/// <summary>
		/// Maps each task name to its TaskManager in start order; every task operation locks on it.
		/// </summary>
		private OrderedDictionary tasks = new OrderedDictionary();

		public Kernel(XmlDocument config)
		{
			channel = new TcpChannel(2020);
			ChannelServices.RegisterChannel(channel, false);
			RemotingServices.Marshal(this, "ROCIKernel.rem");

			ipListener = new UdpClient(2019);
			Thread listenThread = new Thread(new ThreadStart(ListenForIP));
			// Background, so this listener never keeps the process alive.
			listenThread.IsBackground = true;
			listenThread.Start();
		}

		/// <summary>
		/// A 5-byte packet, 'i' then the 4 bytes of an IPv4 address, tells the kernel its address.
		/// </summary>
		private void ListenForIP()
		{
			IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
			try {
				while (true)
				{
					byte[] packet = ipListener.Receive(ref sender);
					if (packet.Length == 5 && packet[0] == 'i')
					{
						machineIP = new IPAddress(new byte[] {packet[1], packet[2], packet[3], packet[4]}).ToString();
					}
				}
			}
			catch(Exception)
			{
				// ShutdownKernel closed the socket
			}
		}

		public static TaskManager GetTaskManager(AKernel kernel, string taskName)
		{
			return (TaskManager)GetTaskObject(typeof(TaskManager), kernel, taskName);
		}

		public static TaskCoordinator GetTaskCoordinator(AKernel kernel, string taskName)
		{
			return (TaskCoordinator)GetTaskObject(typeof(TaskCoordinator), kernel, taskName);
		}

		private static object GetTaskObject(Type type, AKernel kernel, string taskName)
		{
			return Activator.GetObject(type, "tcp://" + kernel.GetMachineIP() + ":2020/" + TaskUri(type, taskName));
		}

		private static string TaskUri(Type type, string taskName)
		{
			return "Tasks/" + taskName + "/" + type.Name + ".rem";
		}

		public override string GetMachineIP()
		{
			return machineIP;
		}

		public override string[] GetLocalTaskNames()
		{
			lock (tasks)
			{
				string[] names = new string[tasks.Count];
				tasks.Keys.CopyTo(names, 0);
				return names;
			}
		}

		public override void StartTask(string taskName)
		{
			lock (tasks)
			{
				if (tasks.Contains(taskName))
				{
					throw new Exception("Task " + taskName + " is already running");
				}

				string file = Path.Combine("Tasks", taskName + ".xml");
				if (!File.Exists(file))
				{
					throw new Exception("There is no Task named " + taskName);
				}

				XmlDocument definition = new XmlDocument();
				try {
					definition.Load(file);
				}
				catch(XmlException ex)
				{
					throw new Exception("Task file " + file + " does not parse: " + ex.Message);
				}

				// Each Module element, in document order, becomes one module.
				XmlNodeList moduleNodes = definition.GetElementsByTagName("Module");
				Module[] modules = new Module[moduleNodes.Count];
				for (int i = 0; i < modules.Length; i++)
				{
					modules[i] = new Module(((XmlElement)moduleNodes[i]).GetAttribute("name"));
				}

				TaskCoordinator tc = new TaskCoordinator(modules);
				TaskManager tm = new TaskManager(taskName, tc);
				// The modules start before the task is published. The name is added to tasks only
				// after every earlier step succeeds, so a duplicate, missing or unparsable task
				// leaves tasks unchanged.
				tc.StartModules();
				RemotingServices.Marshal(tm, TaskUri(typeof(TaskManager), taskName));
				RemotingServices.Marshal(tc, TaskUri(typeof(TaskCoordinator), taskName));
				tasks.Add(taskName, tm);
			}
		}

		public override void RemoveTask(string taskName)
		{
			lock (tasks)
			{
				// The indexer yields null for an unknown name, which is reported as an error.
				TaskManager tm = (TaskManager)tasks[taskName];
				if (tm == null)
				{
					throw new Exception("There is no running Task named " + taskName);
				}

				// Stops the modules, then withdraws both published objects, then forgets the name,
				// all under the lock.
				tm.Coordinator.StopModules();
				RemotingServices.Disconnect(tm.Coordinator);
				RemotingServices.Disconnect(tm);
				tasks.Remove(taskName);
			}
		}

		public override void ShutdownKernel()
		{
			// Iterates a copy of the names because RemoveTask changes tasks.
			foreach (string taskName in GetLocalTaskNames())
			{
				RemoveTask(taskName);
			}

			// Closing the socket makes Receive throw, which ends the listener thread;
			// unregistering the channel frees port 2020.
			ipListener.Close();
			RemotingServices.Disconnect(this);
			ChannelServices.UnregisterChannel(channel);
		}

		/// <summary>
		/// Does nothing; a remote call to it returns only if the kernel answers.
		/// </summary>
		public override void DeadOrAlive()
		{
		}

		/// <summary>
		/// Null gives an unlimited remoting lease, so the published kernel stays reachable however
		/// long clients stay idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
