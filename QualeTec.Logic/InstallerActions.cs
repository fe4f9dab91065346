/*
 * Turns installer action elements into objects that change an InstallerState when run. Create
 * picks the class by element name; unknown names are reported as non-fatal and yield null, which
 * callers skip. A fail action sets the failure message, ok clears it and restart requests a
 * restart, so in a list of fail then ok the final message is empty.
 */
namespace QualeTec.Logic
{
	using System.Xml;
	using Pribedex.Core;

	public abstract class InstallerAction
	{
		public static InstallerAction Create(XmlElement act)
		{
			var name = act.Name;
			switch(name)
			{
				case "fail":
				{
                        return new InstallerActionFail( act );
				}

				case "restart":
				{
                        return new InstallerActionRequestRestart( act );
                    }

				case "ok":
				{
                        return new InstallerActionOk( act );
                    }

				default:
				{
						Logger.ReportNonfatalError( "Unknown installer action: " + name );
						break;
					}
			}
			return null;
		}

		public abstract void Run(InstallerState state);
	}

	public class InstallerActionFail : InstallerAction
	{
		private readonly string message;

		public InstallerActionFail(XmlElement act)
        {
			// Without a message attribute, a generic error text is used.
			this.message = Xml.GetAttributeString(act, "message", "Unknown error occured");
		}

		public override void Run(InstallerState state)
        {
			state.FailMessage = this.message;
		}

		public override string ToString()
		{
			return string.Format("<Fail: {0}>", this.message);
		}
	}

	public class InstallerActionOk : InstallerAction
	{
		public InstallerActionOk(XmlElement act)
        {
		}

		public override void Run(InstallerState state)
		{
			// An empty message marks success and undoes any earlier fail in the same list.
			state.FailMessage = string.Empty;
		}

		public override string ToString()
		{
			return "<ok>";
		}
	}

	public class InstallerActionRequestRestart : InstallerAction
	{
		public InstallerActionRequestRestart(XmlElement act)
        {
		}

		public override void Run(InstallerState state)
		{
			state.RequestRestart = true;
		}

		public override string ToString()
		{
			return "<restart>";
		}
	}
}
