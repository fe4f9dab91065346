/*
 * Checks that the running Windows version is at least the one named in the XML value attribute,
 * returning an empty string when it is and a "requires ..." message when it is not. The value is
 * parsed once in the constructor into the private enumeration, and each call to IsSatisfied
 * queries system information again.
 */
using System;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class ConditionOs : ICondition
	{
		private readonly OsTypes os;
		public ConditionOs(XmlNode node)
		{
			os = Util.EnumParse<OsTypes>(Xml.GetAttributeString(node, "value"), "condition os");
		}

		public string IsSatisfied()
		{
			switch (os)
			{
				case OsTypes.XpOrHigher:
					return SystemInformation.IsWinXpOrHigher() ? String.Empty : "requires Windows XP or higher";
				case OsTypes.Win2003OrHigher:
					return SystemInformation.IsWin2003OrHigher() ? String.Empty : "requires Windows 2003 or higher";
				case OsTypes.VistaOrHigher:
					return SystemInformation.IsWinVistaOrHigher() ? String.Empty : "requires Windows Vista or higher";
				case OsTypes.Win7OrHigher:
					return SystemInformation.IsWin7OrHigher() ? String.Empty : "requires Windows 7 or higher";
				case OsTypes.Win8OrHigher:
					return SystemInformation.IsWin8OrHigher() ? String.Empty : "requires Windows 8 or higher";
				case OsTypes.Win10OrHigher:
					return SystemInformation.IsWin10OrHigher() ? String.Empty : "requires Windows 10 or higher";
				// Only values outside the six listed members reach this branch.
				default:
					throw new Exception("Unknown os requirement: " + os.ToString());
			}
		}

		private enum OsTypes
		{
			XpOrHigher,
			Win2003OrHigher,
			VistaOrHigher,
			Win7OrHigher,
			Win8OrHigher,
			Win10OrHigher
		}
	}
}
