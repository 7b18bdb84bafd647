using System;

namespace ROCI.Tasks
{
	/// <summary>
	/// One running Task under the name it was injected with.
	/// </summary>
	public class TaskManager : MarshalByRefObject
	{
		private string name;
		public readonly TaskCoordinator Coordinator;

		public TaskManager(string name, TaskCoordinator coordinator)
		{
			this.name = name;
			Coordinator = coordinator;
		}

		public string Name
		{
			get {
				return name;
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
