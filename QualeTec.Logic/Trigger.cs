/*
 * Base for conditions that decide when a run configuration fires, built from XML by element name.
 * "oninstall" and "update" map to the two subclasses; any other name is logged and yields null.
 * Create also reads the "type" attribute, and when that cannot be parsed the error is logged and
 * Type stays NotTriggered.
 */
using System;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public abstract class Trigger
	{
		public enum TriggerType
		{
			NotTriggered,
			Required,
			Suggested
		}

		public abstract bool IsTriggered(TriggerArgs args);

		protected Trigger()
		{
			Type = TriggerType.NotTriggered;
		}

		public TriggerType Type { get; private set; }

		public static Trigger Create(XmlElement x)
		{
			var ret = SubCreate(x);
			try
			{
				ret.Type = Util.EnumParse<TriggerType>(Xml.GetAttributeString(x, "type"), "trigger type");
			}
			catch (Exception e)
			{
				Logger.ReportNonfatalError(new Exception("Unable to parse type", e));
			}
			return ret;
		}

		private static Trigger SubCreate(XmlElement x)
		{
			var id = x.Name;
			if (id == "oninstall")
				return new TriggerOnInstall();
			if (id == "update")
				return new TriggerOnUpdate();
			Logger.ReportNonfatalError(id + " is not a valid trigger");
			return null;
		}
	}
}
