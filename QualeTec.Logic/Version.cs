/*
 * Describes one version of an application read from XML: its id parsed into major, minor and
 * revision numbers, its install entries, release notes and run configurations, and condition lists
 * that tell whether it is installed and whether its requirements are met. Install entries that
 * fail to load are logged and skipped, while any other failure during reading is rethrown tagged
 * with the version id. Dependencies are resolved in a later step through PostLoad, using a
 * PostLoader that holds the registered apps. The query methods filter install entries by platform
 * and install type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class Version
	{
		private readonly ConditionList installed;
		private readonly XmlElement root;

		public Version(App app, XmlElement root)
		{
			Application = app;
			Id = root.GetAttributeString("id");

			try
			{
				// When the date attribute is absent, the release date is an empty string.
				ReleaseDate = root.GetAttributeString("date", string.Empty);
				ToInstall = new List<InstallationEntry>();
				foreach (var cmd in root.ElementsNamed("install"))
				{
					InstallationEntry entry = null;
					try
					{
						// A broken install element does not reject the whole version; the error is
						// logged with the version id and the app name.
						entry = new InstallationEntry(app, cmd);
					}
					catch (Exception e)
					{
						Logger.ReportNonfatalError(new Exception("While getting " + Id + " for " + app.Name, e));
					}
					if (entry != null)
						ToInstall.Add(entry);
				}

				// The root is kept because ResolveDependencies reads dependency data from it
				// later.
				this.root = root;
				Dependencies = new DependencyList();
				// A missing "installed" element gives an empty condition list, which IsInstalled
				// reports as not installed.
				installed = new ConditionList(root.FirstElementOrNull("installed"));

				var releaseNotes = new List<string>();
				// Every "x" element under any "notes" element becomes one trimmed note, and blank
				// ones are dropped.
				foreach (var notes in root.ElementsNamed("notes"))
				{
					foreach (var x in notes.ElementsNamed("x"))
					{
						var note = x.GetFirstTextOrNull();
						if (!string.IsNullOrWhiteSpace(note))
							releaseNotes.Add(note.Trim());
					}
				}
				ReleaseNotes = releaseNotes;
				// A version counts as published unless the attribute says otherwise.
				Published = root.GetAttributeBool("published", true);

				RunConfigs = new List<RunConfig>();
				foreach (var xRunConfig in root.ElementsNamed("runconfig"))
				{
					var runConfig = new RunConfig(xRunConfig);
					RunConfigs.Add(runConfig);
				}
				// A missing "requirements" element gives an empty list, for which
				// NoRequirementsSatisfiedMessage returns null.
				Requirements = new ConditionList(root.FirstElementOrNull("requirements"));

				int major, minor, revision;
				// For example, the id "2.10.3" gives major 2, minor 10 and revision 3.
				SmartParse(Id, out major, out minor, out revision);
				Major = major;
				Minor = minor;
				Revision = revision;
			}
			catch (Exception e)
			{
				throw new Exception("while reading version " + Id, e);
			}
		}

		public App Application { get; private set; }

		public DependencyList Dependencies { get; private set; }

		public string Id { get; private set; }

		public bool IsInstalled
		{
			// Passing false makes an empty installed list mean not installed, instead of the
			// default success that an empty list would give.
			get { return installed.IsSatisfied(false); }
		}

		public int Major { get; private set; }

		public int Minor { get; private set; }

		public string NoRequirementsSatisfiedMessage
		{
			get
			{
				// Returns null when there are no requirements, an empty string when all are met,
				// and the reason text otherwise.
				if (Requirements.IsEmpty)
					return null;
				else return Requirements.IsSatisfied();
			}
		}

		public bool Published { get; set; }

		public string ReleaseDate { get; private set; }

		public List<string> ReleaseNotes { get; set; }

		public int Revision { get; private set; }

		public override string ToString() =>
			string.Format("{0}: {1}.{2}.{3}", Id, Major, Minor, Revision);

		protected List<RunConfig> RunConfigs { get; set; }

		private ConditionList Requirements { get; set; }

		private List<InstallationEntry> ToInstall { get; set; }

		/// <summary>
		/// Accepts two to four dot-separated parts; a fourth part is counted but never parsed.
		/// "1.2" gives revision -1, while "1" and "1.2.3.4.5" throw.
		/// </summary>
		public static void SmartParse(string data, out int major, out int minor, out int revision)
		{
			var bits = data.Split(".".ToCharArray());
			if (bits.Length < 2)
				throw new Exception("Too few, Unable to parse version " + data);
			if (bits.Length > 4)
				throw new Exception("Too many, Unable to parse version " + data);
			major = Parse(bits[0], "major from " + data);
			minor = Parse(bits[1], "minor from " + data);
			revision = bits.Length < 3 ? -1 : Parse(bits[2], "revision from " + data);
		}

		/// <summary>
		/// Lazily yields the version's own dependencies first, then those of each install entry
		/// that matches the platform and type; duplicates are not removed.
		/// </summary>
		public IEnumerable<App> ListAllDependencies(InstallType type, SystemInformation.Platform p)
		{
			foreach (var d in Dependencies.Dependencies)
			{
				yield return d;
			}
			var commands = GetInstallsForTypeAndPlatform(p, type);
			foreach (var commandDependencies in commands)
			{
				foreach (var installDependency in commandDependencies.Dependencies.Dependencies)
				{
					yield return installDependency;
				}
			}
		}

		/// <summary>
		/// True when at least one install entry matches both the platform and the install type.
		/// </summary>
		public bool CanBeInstalled(SystemInformation.Platform platform, InstallType type)
		{
			return GetInstallCommandsForTypeAndPlatform(platform, type).IsEmpty() == false;
		}

		/// <summary>
		/// Gathers the runs of every configuration whose triggers match, and returns null when the
		/// resulting group is empty, so callers must check for null.
		/// </summary>
		public ConfigRunGroup CreateConfigRun(TriggerArgs args)
		{
			var group = new ConfigRunGroup(Application);
			foreach (var conf in RunConfigs)
			{
				if (conf.IsTriggered(args))
				{
					group.AddConfig(conf.Runs);
				}
			}
			if (group.IsEmpty)
				return null;
			return group;
		}

		public IEnumerable<InstallCommand> GetInstallCommandsForTypeAndPlatform(SystemInformation.Platform p, InstallType type)
		{
			return GetInstallsForTypeAndPlatform(p, type).Select(x => x.Source);
		}

		public IEnumerable<InstallationEntry> GetInstallsForTypeAndPlatform(SystemInformation.Platform p, InstallType type)
		{
			// Install types are matched by their Id rather than by reference.
			return GetInstallsForPlatform(p).Where(s => s.Type.Id == type.Id);
		}

		public IEnumerable<InstallType> ListInstallTypes(SystemInformation.Platform p)
		{
			return GetInstallsForPlatform(p).Select(s => s.Type).Distinct();
		}

		public void PostLoad(PostLoader postLoader)
		{
			ResolveDependencies(postLoader);
		}

		public void ResolveDependencies(PostLoader loader)
		{
			Dependencies.ResolveDependencies(root, loader);
			ToInstall.ForEach(x => x.ResolveDependencies(loader));
		}

		public PathBuilder SuggestDownloadOnlyFileName(Settings settings, bool testPath)
		{
			return SuggestDownloadOnlyFileName(settings.DownloadDirectory, testPath);
		}

		public PathBuilder SuggestDownloadOnlyFileName(string path, bool testPath)
		{
			// The directory is only checked when testPath is true; otherwise it is used as given.
			// With major 1, minor 2 and revision 3, the result is the family folder, then the
			// folder "Name 1.2.3", under the given path.
			var permitted = Path.IsPathRooted(path) && Directory.Exists(path);
			if (testPath && !permitted)
				throw new Exception("\"Download only\" directory \"" + path + "\" doesn't exist.");
			return new PathBuilder(path).Directories(
				 Application.Family.Name,
				 $"{Application.Name} {Major}.{Minor}.{Revision}");
		}

		public IEnumerable<InstallationEntry> GetInstallsForPlatform(SystemInformation.Platform p)
		{
			foreach (var s in ToInstall)
			{
				// Platform None matches every entry. Otherwise Indifferent entries always match,
				// Win32 entries match only X86, and Win64 entries match only X64.
				if (p == SystemInformation.Platform.None)
				{
					if (s != null)
						yield return s;
				}
				else if (s.Platform == Platform.Indifferent)
				{
					yield return s;
				}
				else if (s.Platform == Platform.Win32 && p == SystemInformation.Platform.X86)
				{
					yield return s;
				}
				else if (s.Platform == Platform.Win64 && p == SystemInformation.Platform.X64)
				{
					yield return s;
				}
			}
		}

		/// <summary>
		/// Without a version, the file is named log.log and goes in a folder named by
		/// defaultFamName under the log folder.
		/// </summary>
		internal static string GetLogFile(Version version, string defaultFamName = "")
		{
			var logDir = Settings.LogFolder;
			var famName = version == null ? defaultFamName : version.Application.Family.Name;
			var appName = version == null ? "log" : version.Application.Name;
			return logDir.Directories(famName).Create().File(appName + ".log", null);
		}

		/// <summary>
		/// Picks the first free folder under "Family Major.Minor": first the app name, then "Name
		/// (Copy 1)", "Name (Copy 2)" and so on for as long as each one exists.
		/// </summary>
		internal string GetInstallFolder(string root)
		{
			var subRoot = $"{Application.Family.Name} {Major}.{Minor}";
			var subroot = new PathBuilder(root).Directories(subRoot);
			var path = subroot.Directories(Application.Name);
			var i = 0;
			while (path.DirectoryExist)
			{
				path = subroot.Directories($"{Application.Name} (Copy {(i + 1)})");
				i++;
			}

			return path.Directory;
		}

		/// <summary>
		/// The part first passes through Strings.RemoveLeadingZeros; an empty result is read as 0,
		/// and anything int.TryParse rejects throws with the given context.
		/// </summary>
		private static int Parse(string anum, string mess)
		{
			var r = 0;
			var s = Strings.RemoveLeadingZeros(anum, false);
			if (s == string.Empty)
				s = "0";
			if (!int.TryParse(s, out r))
				throw new Exception(s + " is nvalid " + mess);
			return r;
		}
	}
}
