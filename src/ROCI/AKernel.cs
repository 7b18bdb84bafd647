using System;

namespace ROCI
{
	/// <summary>
	/// What a shell may ask of a kernel, whether it runs in this process or is a remoting proxy of
	/// one on another machine.
	/// </summary>
	public abstract class AKernel : MarshalByRefObject
	{
		public abstract string GetMachineIP();
		public abstract string[] GetLocalTaskNames();
		public abstract void StartTask(string taskName);
		public abstract void RemoveTask(string taskName);
		public abstract void ShutdownKernel();
		public abstract void DeadOrAlive();
	}
}
