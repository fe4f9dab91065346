/*
 * Builds a tree of conditions from an XML element and evaluates it with "and" or "or" logic. Each
 * condition's IsSatisfied returns an empty string when met and a reason message when not. The
 * constructor reads the combo attribute and turns each child element into a condition through
 * Create, recursing for nested list elements. A null root gives an empty "and" list, which counts
 * as satisfied.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{

	public class ConditionList : ICondition
	{
		private enum CombinationType
		{
			And,
			Or
		}

		private readonly CombinationType combinationType;
		private readonly List<ICondition> conditions = new List<ICondition>();

		public ConditionList(XmlNode root)
		{
			if (root != null)
			{
				// When the attribute is absent the list uses "and", and parsing ignores case, so
				// "OR" selects Or.
				var comboString = Xml.GetAttributeString(root, "combo", "and");
				if (!Enum.TryParse(comboString, true, out combinationType))
					throw new Exception("Unknown combination type in list " + comboString);

				// Create logs child elements it does not recognise and skips them, so the rest of
				// the list still loads.
				foreach (var xc in root.Elements())
				{
					var c = Create(xc);
					if (c != null)
						conditions.Add(c);
				}
			}
		}

		public bool IsEmpty
		{
			get { return conditions.Count == 0; }
		}

		public string IsSatisfied()
		{
			switch (combinationType)
			{
				case CombinationType.And:
					return IsSatisfiedAnd();
				case CombinationType.Or:
					return IsSatisfiedOr();
				default:
					throw new ArgumentOutOfRangeException("unhandled combination type " + combinationType.ToString());
			}
		}

		/// <summary>
		/// when zero conditions exist it will return a set value
		/// </summary>
		public bool IsSatisfied(bool? zeroValue)
		{
			// When zeroValue is null, an empty list falls through to the combined evaluation,
			// which returns an empty string and so counts as satisfied.
			if (IsEmpty && zeroValue.HasValue)
			{
				return zeroValue.Value;
			}
			return string.IsNullOrEmpty(IsSatisfied());
		}

		private static ICondition Create(XmlElement element)
		{
			var name = element.Name;
			if (name == "regexist")
				return new ConditionRegExist(element);
			if (name == "regvaluetest")
				return new ConditionRegValueTest(element);
			if (name == "os")
				return new ConditionOs(element);
			if (name == "xmlvaluetest")
				return new ConditionXmlValueTest(element);
			if (name == "list")
				return new ConditionList(element);

			Logger.ReportNonfatalError("Not a valid condition " + name);
			return null;
		}

		/// <summary>
		/// Stops at the first unmet condition and returns only its reason, so later conditions are
		/// not evaluated.
		/// </summary>
		private string IsSatisfiedAnd()
		{
			foreach (var c in conditions)
			{
				string results = c.IsSatisfied();
				if (!string.IsNullOrEmpty(results))
					return results;
			}
			return string.Empty;
		}

		/// <summary>
		/// Any one met condition satisfies the list at once; otherwise every reason is joined with
		/// "or", so two failing checks become one combined message.
		/// </summary>
		private string IsSatisfiedOr()
		{
			var reasons = new List<string>();
			foreach (var c in conditions)
			{
				string s = c.IsSatisfied();
				if (string.IsNullOrEmpty(s))
					return string.Empty;
				reasons.Add(s);
			}
			// An empty list reaches here with no reasons and counts as satisfied.
			return reasons.Count == 0 ? string.Empty : StringListCombiner.EnglishOr.Combine(reasons);
		}
	}
}
