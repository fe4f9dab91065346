/*
 * Builds an application entry from an XML element: it reads the attributes, install types,
 * versions and misc group references, then exposes versions, release notes and install types.
 * Install types go into a dictionary before versions are built. The family later calls PostLoad to
 * finish each version once every app is known. Any error during reading is rewrapped with the app
 * name.
 */
namespace QualeTec.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using Pribedex.Core;

	public class App
	{
		/// <summary>
		/// Install types keyed by Id; a repeated Id makes Dictionary.Add throw during construction.
		/// </summary>
		private readonly Dictionary<string, InstallType> types = new Dictionary<string, InstallType>();

		public App(Family family, XmlElement root, Dictionary<string, MiscGroup> miscs)
		{
			this.Family = family;

			// Read outside the try, so a failure here is not wrapped with the app name.
			this.Name = Xml.GetAttributeString(root, "name");
			try
			{
				// Defaults chain: Id falls back to Name, and IconName falls back to Id.
				this.Id = Xml.GetAttributeString(root, "id", this.Name);
				this.IconName = Xml.GetAttributeString(root, "icon", this.Id);
				this.Versions = new List<Version>();
				this.Group = Xml.GetAttributeString(root, "group", string.Empty);
				this.Miscs = new List<MiscGroup>();
				this.VersionFormat = Xml.GetAttributeString(root, "versionformat", "{0}.{1}");
				this.CanInstallOlder = bool.Parse(Xml.GetAttributeString(root, "caninstallolder", "false"));
				// Types are filled before versions are read, so lookups through GetInstallType
				// during version reading can find them.
				foreach(XmlElement e in Xml.ElementsNamed(root, "installtype"))
				{
					InstallType installType = new InstallType(e);
					this.types.Add(installType.Id, installType);
				}

				foreach(XmlElement e in Xml.ElementsNamed(root, "version"))
				{
					this.Versions.Add(new Version(this, e));
				}

				foreach(XmlElement e in Xml.ElementsNamed(root, "miscref"))
				{
					string id = Xml.GetAttributeString(e, "id");
					if(miscs.ContainsKey(id))
					{
						MiscGroup miscgroup = miscs[id];
						this.Miscs.Add(miscgroup);
					}
					else
					{
						// An unknown reference fails the whole app, and the message lists every
						// valid id.
						string keystring = StringListCombiner.EnglishOr.CombineFromEnumerable(miscs.Keys);
						throw new Exception("miscref id is not valid " + id + " for " + this.Id + ", possible values are " + keystring);
					}
				}
			}
			catch(Exception ex)
			{
				throw new Exception("while reading " + this.Name, ex);
			}
		}

		public bool CanInstallOlder
		{
			get;
			private set;
		}

		public Family Family
		{
			get;
			private set;
		}

		public string Group
		{
			get;
			private set;
		}

		public string IconName
		{
			get;
			private set;
		}

		public string Id
		{
			get;
			private set;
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

		public string UniqueId
		{
			get
			{
				return this.Id;
			}
		}

		public IEnumerable<Version> PublishedVersions
		{
			get
			{
				return this.Versions.Where(version => version.Published);
			}
		}

		public IEnumerable<Version> AllVersions
		{
			get
			{
				return this.Versions;
			}
		}

		public string VersionFormat
		{
			get;
			private set;
		}

		private List<Version> Versions
		{
			get;
			set;
		}

		/// <summary>
		/// Positions come from the reversed full list, including unpublished versions. With
		/// AllVersions A, B, C and B installed, the reversal gives C, B, A, so C is marked
		/// Installed, B Current and A Future. If the installed version is not in the list, its
		/// index is -1 and every published version becomes Future.
		/// </summary>
		public IEnumerable<ReleaseNote> CreateReleaseNotes(Version installedVersion)
		{
			List<Version> versions = this.AllVersions.ToList();
			versions.Reverse();
			int installedIndex = versions.IndexOf(installedVersion);
			foreach(Version version in this.PublishedVersions)
			{
				int index = versions.IndexOf(version);
				if(index == installedIndex)
				{
					ReleaseNote note = new ReleaseNote()
					{
						Title = version.Id,
						ReleaseDate = version.ReleaseDate,
						TextNotes = version.ReleaseNotes,
						State = ReleaseNote.StateType.Current,
					};
					yield return note;
				}
				else if(installedIndex < index)
				{
					ReleaseNote note = new ReleaseNote()
					{
						Title = version.Id,
						ReleaseDate = version.ReleaseDate,
						TextNotes = version.ReleaseNotes,
						State = ReleaseNote.StateType.Future,
					};
					yield return note;
				}
				else
				{
					ReleaseNote note = new ReleaseNote()
					{
						Title = version.Id,
						ReleaseDate = version.ReleaseDate,
						TextNotes = version.ReleaseNotes,
						State = ReleaseNote.StateType.Installed,
					};
					yield return note;
				}
			}
		}

		public InstallType GetInstallType(string s)
		{
			try
			{
				return this.types[s];
			}
			catch(Exception ex)
			{
				throw new Exception("while getting install type for " + s, ex);
			}
		}

		public void PostLoad(PostLoader postLoader)
		{
			foreach(Version ver in this.Versions)
			{
				ver.PostLoad(postLoader);
			}
		}

		public override string ToString()
		{
			return this.Id;
		}

		/// <summary>
		/// Takes over the source's version list by reference, so both apps then share one list.
		/// </summary>
		public void UpdateDataBefore(App src)
        {
			this.Versions = src.Versions;
        }
	}
}
