/*
 * Creates misc entries from XML by their type attribute and groups them. MiscGroup reads its
 * title, optional description, id and icon, then turns every child element into a misc, skipping
 * types that Create does not know. A group without an id counts as global. Errors are wrapped at
 * each level, first with the misc type and then as a misc group failure.
 */
namespace QualeTec.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using Pribedex.Core;
	using QualeTec.Logic.Miscs;

	public abstract class Misc
	{
		public string Id
		{
			get;
			private set;
		}

		public static Misc Create(XmlElement root)
		{
			string type = Xml.GetAttributeString(root, "type");
			try
			{
				return Create(type, root);
			}
			catch(Exception e)
			{
				throw new Exception("while getting misc of type " + type, e);
			}
		}

		private static Misc Create(string type, XmlElement root)
		{
			// Known types are url, doc, install and sysreq; anything else is reported as non-fatal
			// and returns null instead of throwing.
			switch(type)
			{
				case "url":
				{
					return new QualeTec.Logic.Miscs.Url(root);
				}

				case "doc":
				{
					return new QualeTec.Logic.Miscs.Doc(root);
				}

				case "install":
				{
					return new QualeTec.Logic.Miscs.Install(root);
				}

				case "sysreq":
				{
					return new QualeTec.Logic.Miscs.SystemRequirements(root);
				}

				default:
				{
					Logger.ReportNonfatalError("Unknown misc type " + type);
					return null;
				}
			}
		}
	}

	public class MiscGroup
	{
		public MiscGroup(XmlElement root)
		{
			try
			{
				this.Miscs = new List<Misc>();
				// Title is the only required attribute; the others default to empty.
				this.Title = Xml.GetAttributeString(root, "title");
				this.Description = Xml.GetAttributeString(root, "description", string.Empty);
				this.Id = Xml.GetAttributeString(root, "id", string.Empty);
				this.Icon = Xml.GetAttributeString(root, "icon", string.Empty);
				foreach(XmlElement e in Xml.Elements(root))
				{
					Misc misc = Misc.Create(e);
					if(misc != null)
					{
						this.Miscs.Add(misc);
					}
				}
			}
			catch(Exception e)
			{
				throw new Exception("While getting a misc group", e);
			}
		}

		public string Description
		{
			get;
			private set;
		}

		public string Icon
		{
			get;
			private set;
		}

		public string Id
		{
			get;
			private set;
		}

		public bool IsGlobal
		{
			get
			{
				return string.IsNullOrEmpty(this.Id);
			}
		}

		public List<Misc> Miscs
		{
			get;
			private set;
		}

		public string Title
		{
			get;
			private set;
		}
	}
}
