using System;

namespace ROCI.Modularity
{
	/// <summary>
	/// One named part of a Task, as its task file lists it; it holds only its name and state.
	/// </summary>
	public class Module
	{
		private string name;
		private string state = "Stopped";

		public Module(string name)
		{
			this.name = name;
		}

		public void Start()
		{
			state = "Running";
		}

		public void Stop()
		{
			state = "Stopped";
		}

		public string Status
		{
			get {
				return name + ": " + state;
			}
		}
	}
}
