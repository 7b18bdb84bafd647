using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Xml;
using ROCI;
using ROCI.Kernel;
using Xunit;

// Every kernel takes TCP port 2020 and UDP port 2019, so only one may run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROCIShell.Tests
{
	public class ShellTests
	{
		private static readonly string nested = "nav" + Path.DirectorySeparatorChar + "drive";

		// Starts every test in a folder as a user runs the shell from: the kernel.xml the build
		// ships, and task files under Tasks/, one of them nested.
		public ShellTests()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ROCIShellTests");
			Directory.CreateDirectory(Path.Combine(dir, "Tasks", "nav"));
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kernel.xml"), Path.Combine(dir, "kernel.xml"), true);
			File.WriteAllText(Path.Combine(dir, "Tasks", "cam.xml"), "<Task><Module name=\"camera\"/><Module name=\"arm\"/></Task>");
			File.WriteAllText(Path.Combine(dir, "Tasks", nested + ".xml"), "<Task><Module name=\"wheels\"/></Task>");
			File.WriteAllText(Path.Combine(dir, "Tasks", "broken.xml"), "<Task>");
			Directory.SetCurrentDirectory(dir);
		}

		// Types the lines at the program's own prompt and returns what each command printed, in
		// order; q, or the end of the input, shuts a local kernel down.
		private static string[] Run(string input, params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetIn(new StringReader(input));
			Console.SetOut(output);
			try {
				typeof(Shell).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally {
				Console.SetOut(console);
			}
			return output.ToString().Split(new string[] { "ROCI>" }, StringSplitOptions.None);
		}

		[Fact]
		public void HelpListsTheCommandsAndQOrEndOfInputShutsTheKernelDown()
		{
			string[] printed = Run("help\nq\n");

			Assert.Contains("inject taskName", printed[1]);
			Assert.Contains("kill taskName", printed[1]);
			Assert.StartsWith("ROCI Shutting down...", printed[2]);
			Assert.StartsWith("ROCI Shutting down...", Run("inject cam\n")[2]);
		}

		[Fact]
		public void LsListsEveryTaskFileNestedOnesByPath()
		{
			string[] printed = Run("ls\nq\n");

			Assert.Contains("  cam" + Environment.NewLine, printed[1]);
			Assert.Contains("  " + nested, printed[1]);
		}

		[Fact]
		public void IpShowsLoopbackOnALocalKernel()
		{
			Assert.StartsWith("Local IP = 127.0.0.1", Run("ip\nq\n")[1]);
		}

		[Fact]
		public void InjectedTasksShowInTsWithTheirModulesUntilKilled()
		{
			string[] printed = Run("inject cam\ninject " + nested + "\nts\nkill cam\nts\ninject cam\nq\n");

			Assert.DoesNotContain("Error", printed[1] + printed[2]);
			Assert.Contains("  cam", printed[3]);
			Assert.Contains("    camera: Running", printed[3]);
			Assert.Contains("    arm: Running", printed[3]);
			Assert.Contains("  " + nested, printed[3]);
			Assert.Contains("    wheels: Running", printed[3]);
			Assert.Contains("Task Stopped", printed[4]);
			Assert.DoesNotContain("camera", printed[5]);
			Assert.Contains("    wheels: Running", printed[5]);
			Assert.DoesNotContain("Error", printed[6]);
		}

		[Fact]
		public void InjectAndKillErrorsAreReportedAndTheShellGoesOn()
		{
			string[] printed = Run("inject nope\ninject broken\ninject cam\ninject cam\nkill nope\nip\nq\n");

			Assert.Contains("Error injecting task: There is no Task named nope", printed[1]);
			Assert.Contains("Error injecting task: Task file", printed[2]);
			Assert.Contains("does not parse", printed[2]);
			Assert.DoesNotContain("Error", printed[3]);
			Assert.Contains("Error injecting task: Task cam is already running", printed[4]);
			Assert.Contains("There is no local Task of that name!", printed[5]);
			Assert.StartsWith("Local IP", printed[6]);
		}

		[Fact]
		public void StartupRefusesBadArgumentsAndAMissingKernel()
		{
			Run("q\n");

			Assert.StartsWith("Shell startup syntax", Assert.Throws<Exception>(() => new Shell(new string[] { "127.0.0.1", "2" })).Message);
			Assert.StartsWith("Error parsing IP argument", Assert.Throws<Exception>(() => new Shell(new string[] { "nowhere" })).Message);
			try {
				// The kernel that q shut down no longer answers on its port.
				Assert.Equal("Error attaching to ROCI Kernel: Couldn't connect to ROCI Kernel", Assert.Throws<Exception>(() => new Shell(new string[] { "127.0.0.1" })).Message);
			}
			finally {
				// Remoting registered a client channel named "tcp" for the attach, which would keep
				// the next kernel in this process from registering its own.
				foreach (IChannel channel in ChannelServices.RegisteredChannels)
				{
					ChannelServices.UnregisterChannel(channel);
				}
			}
		}

		[Fact]
		public void AShellAttachedAfterTheHandshakeRunsCommandsOnTheKernel()
		{
			XmlDocument config = new XmlDocument();
			config.Load("kernel.xml");
			Kernel kernel = new Kernel(config);
			try {
				UdpClient udp = new UdpClient();
				udp.Send(new byte[] { 105, 198, 18, 0, 9 }, 5, "127.0.0.1", 2019);
				udp.Send(new byte[] { 105, 198, 18, 0, 7, 1 }, 6, "127.0.0.1", 2019);
				udp.Send(new byte[] { 120, 198, 18, 0, 8 }, 5, "127.0.0.1", 2019);
				udp.Close();
				for (int wait = 0; wait < 50 && kernel.GetMachineIP() == "127.0.0.1"; wait++)
				{
					Thread.Sleep(100);
				}
				// Gives the two packets that must be ignored time to arrive.
				Thread.Sleep(200);
				Assert.Equal("198.18.0.9", kernel.GetMachineIP());

				string[] printed = Run("ip\ninject cam\ninject " + nested + "\nkill cam\nq\n", "127.0.0.1");

				Assert.Contains("Remote Kernel IP resolved", printed[0]);
				Assert.StartsWith("Local IP = 198.18.0.9", printed[1]);
				Assert.Contains("Task Stopped", printed[4]);
				Assert.StartsWith("Closing shell...", printed[5]);
				Assert.Equal(new string[] { nested }, kernel.GetLocalTaskNames());
				((AKernel)Activator.GetObject(typeof(AKernel), "tcp://127.0.0.1:2020/ROCIKernel.rem")).DeadOrAlive();
			}
			finally {
				kernel.ShutdownKernel();
			}
		}
	}
}
