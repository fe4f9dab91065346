/*
 * Describes one installable package of an app from XML: its platform, source path and optional
 * hash, custom installer settings and install type. Construction errors are rewrapped with the
 * app's name and id. The XML node is kept so dependencies can be resolved later, once every app is
 * registered.
 */
namespace QualeTec.Logic
{
	using System;
	using Pribedex.Core;
	using XmlNode = System.Xml.XmlNode;

	public class InstallationEntry
	{
		private XmlNode xml;

		public InstallationEntry(App app, XmlNode i)
		{
			try
			{
				this.Platform = ParsePlatform(Xml.GetAttributeString(i, "system"));
				this.Source = new InstallCommand();
				this.Source.Path = Xml.GetAttributeString(i, "src");
				this.Source.Hash = Xml.GetAttributeStringOrNull(i, "hash");
				this.Source.Custom = new CustomInstaller(i);
				string typestring = Xml.GetAttributeStringOrNull(i, "type");
				// An absent or empty type attribute selects the generic NullType; any other value
				// must be a known install type of the app.
				this.Type = string.IsNullOrEmpty(typestring) ? InstallType.NullType : app.GetInstallType(typestring);
			}
			catch(Exception ex)
			{
				throw new Exception("when creating installation entry for " + app.Name + " (" + app.Id + ")", ex);
			}

			this.Dependencies = new DependencyList();
			this.xml = i;
		}

		public DependencyList Dependencies
		{
			get; set;
		}

		public Platform Platform
		{
			get; private set;
		}

		public InstallCommand Source
		{
			get; private set;
		}

		public InstallType Type
		{
			get; private set;
		}

		public void ResolveDependencies(PostLoader loader)
		{
			this.Dependencies.ResolveDependencies(this.xml, loader);
		}

		private static Platform ParsePlatform(string p)
		{
			var str = p.ToLower();
			// Matching is case-insensitive: Win64 maps to Win64, and both empty and win32/win64
			// mean Indifferent.
			if(str == string.Empty)
			{
				return Platform.Indifferent;
			}
			else if(str == "win32")
			{
				return Platform.Win32;
			}
			else if(str == "win64")
			{
				return Platform.Win64;
			}
			else if(str == "win32/win64")
			{
				return Platform.Indifferent;
			}
			else
			{
				throw new Exception(str + " is not a known platform");
			}
		}
	}

	public class InstallCommand
	{
		public CustomInstaller Custom
		{
			get; set;
		}

		public string Hash
		{
			get; set;
		}

		public string Path
		{
			get; set;
		}
	}
}
