/*
 * Fires only when the supplied arguments mark the operation as an install.
 */
namespace QualeTec.Logic
{
	public class TriggerOnInstall : Trigger
	{
		public override bool IsTriggered(TriggerArgs args)
		{
			return args.IsInstall;
		}

		public override string ToString()
		{
			return "<IsInstall>";
		}
	}
}
