/*
 * Builds families of applications from XML and finishes loading them in passes. Each Family splits
 * its misc groups into global ones and id-keyed ones that apps can reference, then builds its
 * apps, skipping any that fail. FamilyList creates every family first, registers every app with
 * one PostLoader, and only then runs post-load. That order lets lookups during post-load reach
 * apps from any family, including ones declared later.
 */
namespace QualeTec.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Xml;

	public class Family
	{
		public Family(FamilyList families, XmlElement root)
		{
			this.Applications = new List<App>();
			this.Families = families;
			this.Name = Pribedex.Core.Xml.GetAttributeString(root, "name");
			this.DefaultGroup = Pribedex.Core.Xml.GetAttributeString(root, "defgroup", string.Empty);
			this.Visible = Pribedex.Core.Xml.GetAttributeBool(root, "visible");
			this.Miscs = new List<MiscGroup>();
			var depmiscs = new Dictionary<string, MiscGroup>();
			foreach(XmlElement e in Pribedex.Core.Xml.ElementsNamed(root, "miscs"))
			{
				MiscGroup miscgroup = new MiscGroup(e);
				// Groups with no id are global; the rest can only be reached through miscref ids.
				if(miscgroup.IsGlobal)
				{
					this.Miscs.Add(miscgroup);
				}
				else
				{
					if(depmiscs.ContainsKey(miscgroup.Id))
					{
						// Not caught here, so a duplicate id aborts the whole family list build.
						throw new Exception(string.Format("{0} has already been added as a dependency in family {1}", miscgroup.Id, this.Name));
					}
					else
					{
						depmiscs.Add(miscgroup.Id, miscgroup);
					}
				}
			}

			foreach(XmlElement appElement in Pribedex.Core.Xml.ElementsNamed(root, "app"))
			{
				App app = null;
				try
				{
					app = new App(this, appElement, depmiscs);
				}
				catch(Exception e)
				{
					// A broken app is reported and dropped, and the rest of the family is kept.
					Pribedex.Core.Logger.ReportNonfatalError(e);
				}

				if(app != null)
				{
					this.Applications.Add(app);
				}
			}
		}

		public List<App> Applications
		{
			get; set;
		}

		public string DefaultGroup
		{
			get;
			private set;
		}

		public FamilyList Families
		{
			get; set;
		}

		public List<MiscGroup> Miscs
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}

		public bool Visible
		{
			get; set;
		}

		public void OnApplication(Action<App> callbackFunction)
		{
			foreach(App app in this.Applications)
			{
				callbackFunction(app);
			}
		}

		public void PostLoad(PostLoader postLoader)
		{
			foreach(App app in this.Applications)
			{
				app.PostLoad(postLoader);
			}
		}
	}

	public class FamilyList
	{
		public FamilyList()
		{
			this.Families = new List<Family>();
		}

		public FamilyList(XmlNode root)
		{
			this.Families = new List<Family>();
			foreach(XmlElement e in Pribedex.Core.Xml.ElementsNamed(root, "family"))
			{
				// Each family receives this list while it is still being filled.
				this.Families.Add(new Family(this, e));
			}

			PostLoader pl = new PostLoader();
			foreach(Family fam in this.Families)
			{
				fam.OnApplication(app => pl.Add(app));
			}

			foreach(Family fam in this.Families)
			{
				fam.PostLoad(pl);
			}
		}

		public List<Family> Families
		{
			get;
			private set;
		}
	}
}
