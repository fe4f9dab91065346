/*
 * Pairs a set of triggers with the programs to run when any of them fires. The constructor reads
 * triggers from the children of the "triggers" element, dropping the nulls that Trigger.Create
 * returns for unknown names, and builds one Run per "run" child. IsTriggered returns true as soon
 * as one trigger matches the given arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class RunConfig
	{
		public RunConfig(XmlElement root)
		{
			Runs = new List<Run>();
			Triggers = new List<Trigger>();

			var triggers =
				 root.FirstElement("triggers").Elements().Select(Trigger.Create).Where(trig => trig != null);
			foreach (var trig in triggers)
			{
				Triggers.Add(trig);
			}

			var rs = root.ElementsNamed("run").Select(run => new Run(run)).Where(r => r != null);
			foreach (var r in rs)
			{
				Runs.Add(r);
			}
		}

		public List<Run> Runs { get; private set; }

		protected List<Trigger> Triggers { get; private set; }

		public bool IsTriggered(TriggerArgs args)
		{
			foreach (var t in Triggers)
				if (t.IsTriggered(args))
					return true;
			return false;
		}

		public override string ToString()
		{
			var runString = StringListCombiner.Array.CombineFromEnumerable(Runs.Select(x => x.ToString()));
			var triggerString = StringListCombiner.Array.CombineFromEnumerable(Triggers.Select(x => x.ToString()));

			// The placeholders are in swapped order so the text reads triggers first, for example
			// "On <IsInstall> do ...".
			return string.Format("On {1} do {0}", runString, triggerString);
		}
	}
}
