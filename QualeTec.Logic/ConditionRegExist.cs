/*
 * Treats a registry path under a named hive as a condition, met when the registry lookup returns a
 * non-null value. When it does not, the result is the element's message attribute or the default
 * "Registry doesn't exist" text.
 */
using System.Xml;
using Microsoft.Win32;
using Pribedex.Core;

namespace QualeTec.Logic
{
	internal class ConditionRegExist : ICondition
	{
		private readonly RegistryHive hive;
		private readonly string message;
		private readonly string path;

		public ConditionRegExist(XmlNode e)
		{
			hive = WindowsRegistry.GetHive(Xml.GetAttributeString(e, "hive"));
			path = Xml.GetAttributeString(e, "path");
			message = Xml.GetAttributeStringOrNull(e, "message") ?? "Registry doesn't exist";
		}

		public string IsSatisfied()
		{
			var value = WindowsRegistry.GetRegistry(hive, path, null);
			return value == null ? message : string.Empty;
		}
	}
}
