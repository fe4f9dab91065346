/*
 * Names an install option read from XML, with Id defaulting to Name. NullType builds a new Full
 * entry with an empty Id on every access, and is used when an entry names no type.
 */
namespace QualeTec.Logic
{
	using System.Xml;
	using Pribedex.Core;

	public class InstallType
	{
		public InstallType(XmlNode node)
		{
			this.Name = Xml.GetAttributeString(node, "name");
			this.Description = Xml.GetAttributeString(node, "description");
			this.Id = Xml.GetAttributeString(node, "id", this.Name);
		}

		private InstallType()
		{
		}

		public static InstallType NullType
		{
			get
			{
				var type = new InstallType();
				type.Name = "Full";
				type.Description = "Everything";
				type.Id = string.Empty;
				return type;
			}
		}

		public string Description
		{
			get;
			private set;
		}

		public string Id
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}
	}
}
