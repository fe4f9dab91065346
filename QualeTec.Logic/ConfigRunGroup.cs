/*
 * Collects Run objects for one application and executes them in the order they were added. The
 * group is named after its application and reports itself empty when nothing was added.
 */
namespace QualeTec.Logic
{
	using System.Collections.Generic;

	public class ConfigRunGroup
	{
		private readonly List<Run> runs = new List<Run>();

		public ConfigRunGroup(App application)
		{
			this.Application = application;
		}

		public bool IsEmpty
		{
			get
			{
				return this.runs.Count == 0;
			}
		}

		public string Name
		{
			get
			{
				return this.Application.Name;
			}
		}

		protected App Application
		{
			get;
			set;
		}

		public void AddConfig(List<Run> runs)
		{
			this.runs.AddRange(runs);
		}

		public void Run()
		{
			foreach(Run run in this.runs)
			{
				run.Execute();
			}
		}
	}
}
