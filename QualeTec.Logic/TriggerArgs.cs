/*
 * Describes the current operation with two flags, both false until set.
 */
namespace QualeTec.Logic
{
	public class TriggerArgs
	{
		public TriggerArgs()
		{
			IsInstall = false;
			IsUpdate = false;
		}

		public bool IsInstall { get; set; }
		
		public bool IsUpdate { get; set; }
	}
}
