/*
 * Fires only when the supplied arguments mark the operation as an update.
 */
namespace QualeTec.Logic
{
	public class TriggerOnUpdate : Trigger
	{
		public override bool IsTriggered(TriggerArgs args)
		{
			return args.IsUpdate;
		}

		public override string ToString()
		{
			return "<OnUpdate>";
		}
	}
}
