/*
 * Accumulates install outcomes: Combine ORs the restart request and appends the other result's run
 * groups after this one's.
 */
namespace QualeTec.Logic
{
	using System.Collections.Generic;

	public class InstallResult
	{
		public InstallResult()
		{
			this.RequestRestart = false;
			this.ConfigRunGroups = new List<ConfigRunGroup>();
		}

		public List<ConfigRunGroup> ConfigRunGroups
		{
			get; set;
		}

		public bool RequestRestart
		{
			get; set;
		}

		public void Combine(InstallResult res)
		{
			this.RequestRestart = this.RequestRestart || res.RequestRestart;
			this.ConfigRunGroups.AddRange(res.ConfigRunGroups);
		}
	}
}
