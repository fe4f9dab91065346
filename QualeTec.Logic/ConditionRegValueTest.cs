/*
 * Checks a registry value against an expected value read from XML, acting as a condition that
 * returns an empty string when met and a message otherwise. The value is read through the 64-bit
 * registry view first and then the 32-bit view, and a match in either is enough. The type chooses
 * between plain string equality and integer comparison, and the method chooses between equality
 * and at-least.
 */
namespace QualeTec.Logic
{
	using System;
	using Microsoft.Win32;
	using Pribedex.Core;

	internal class ConditionRegValueTest : ICondition
	{
		private readonly RegistryHive hive;
		private readonly string message;
		private readonly ParseMethod method;
		private readonly string name;
		private readonly string path;
		private readonly ParseType type;
		private readonly string value;

		public ConditionRegValueTest(System.Xml.XmlElement e)
		{
			this.hive = WindowsRegistry.GetHive(Xml.GetAttributeString(e, "hive"));
			this.path = Xml.GetAttributeString(e, "path");
			this.name = Xml.GetAttributeString(e, "name");
			this.value = Xml.GetAttributeString(e, "value");
			// Falls back to a generic message when the element has none.
			this.message = Xml.GetAttributeStringOrNull(e, "message") ?? "Registry doesn't match up";
			this.method = ParseMethod.Equal;
			this.type = ParseType.String;
			try
			{
				// A bad method or type is reported without failing, keeping the Equal and String
				// defaults set above. The type comes first, so a bad method leaves it read.
				this.type = Util.EnumParse<ParseType>(Xml.GetAttributeString(e, "type", "string"), "reg value test type");
				this.method = Util.EnumParse<ParseMethod>(Xml.GetAttributeString(e, "method", "equal"), "reg value test method");
			}
			catch(Exception ex)
			{
				Logger.ReportNonfatalError(new Exception("while reading condition value " + this.path + ", " + this.name, ex));
			}
		}

		public string IsSatisfied()
		{
			// Short-circuits, so the 32-bit view is read only when the 64-bit check fails.
			if(this.IsSatisfied64() || this.IsSatisfied32())
			{
				return string.Empty;
			}

			return this.message;
		}

		public bool SubIsSatisfied(string registry)
		{
			switch(this.type)
			{
				case ParseType.String:
				{
					return this.IsSatisfied_String(registry);
				}

				case ParseType.Int:
				{
					return this.IsSatisfied_Int(registry);
				}

				default:
				{
					throw new Exception("Unknown registry type: " + this.type);
				}
			}
		}

		private bool IsSatisfied32()
		{
			return this.SubIsSatisfied(WindowsRegistry.GetRegKey32(this.hive, this.path, this.name));
		}

		private bool IsSatisfied_Int(string registry)
		{
			// The expected value must be numeric, since int.Parse throws otherwise; an unparsable
			// registry string just means not satisfied.
			int lhs = int.Parse(this.value);
			int rhs = 0;
			if(!int.TryParse(registry, out rhs))
			{
				return false;
			}

			switch(this.method)
			{
				case ParseMethod.Equal:
				{
					return lhs == rhs;
				}

				case ParseMethod.GreaterOrEqual:
				{
					// Satisfied when the registry number is at least the expected one: with
					// expected 5, registry 7 passes and registry 4 fails.
					return lhs <= rhs;
				}

				default:
				{
					throw new Exception("Unknown registry method: " + this.method);
				}
			}
		}

		private bool IsSatisfied_String(string registry)
		{
			// Exact, case-sensitive comparison.
			if(registry == this.value)
			{
				return true;
			}

			return false;
		}

		private bool IsSatisfied64()
		{
			return this.SubIsSatisfied(WindowsRegistry.GetRegKey64(this.hive, this.path, this.name));
		}

		private enum ParseMethod
		{
			Equal,
			GreaterOrEqual,
		}

		private enum ParseType
		{
			String,
			Int,
		}
	}
}
