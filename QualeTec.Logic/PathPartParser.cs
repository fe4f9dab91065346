/*
 * Builds path pieces from XML that append themselves to a SmartPathBuilder, either as literal text
 * or as a value read from the registry. Create chooses the class by element name, and unknown
 * names are reported as non-fatal and return null. A registry piece whose value is missing sets an
 * error on the builder instead of appending.
 */
namespace QualeTec.Logic
{
	using System.Xml;
	using Pribedex.Core;

	public abstract class PathPart
	{
		public abstract void Append(SmartPathBuilder builder);

		public static PathPart Create(XmlElement elem)
		{
			switch(elem.Name)
			{
				case "regvalue":
				{
					return new PathPartRegValue(elem);
				}

				case "text":
				{
					return new PathPartText(elem);
				}

				default:
				{
					Logger.ReportNonfatalError("Not a known PathPath: " + elem.Name);
					return null;
				}
			}
		}
	}

	public class PathPartRegValue : PathPart
	{
		private readonly Microsoft.Win32.RegistryHive hive;

		private readonly string name;

		private readonly string path;

		public PathPartRegValue(XmlElement e)
		{
			this.hive = WindowsRegistry.GetHive(Xml.GetAttributeString(e, "hive"));
			this.path = Xml.GetAttributeString(e, "path");
			this.name = Xml.GetAttributeString(e, "name");
		}

		public override void Append(SmartPathBuilder builder)
		{
			// A null result means the value is absent; the error message then names the hive, path
			// and value name.
			string data = WindowsRegistry.GetRegistry(this.hive, this.path, this.name);
			if(data != null)
			{
				builder.Append(data);
			}
			else
			{
				builder.SetError(string.Format("Missing registry {0} {1} {2}", this.hive, this.path, this.name));
			}
		}

		public override string ToString()
		{
			return string.Format("<regval {0} {1} {2}>", this.hive, this.path, this.name);
		}
	}

	public class PathPartText : PathPart
	{
		/// <summary>
		/// Takes text from an XML text node, while the element form reads its text attribute.
		/// </summary>
		public PathPartText(XmlText text)
		{
			this.Text = text.Data;
		}

		public PathPartText(XmlElement data)
		{
			this.Text = Xml.GetAttributeString(data, "text");
		}

		protected string Text
		{
			get; set;
		}

		public override void Append(SmartPathBuilder builder)
		{
			builder.Append(this.Text);
		}

		public override string ToString()
		{
			return this.Text;
		}
	}
}
