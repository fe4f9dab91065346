/*
 * Reads a custom install command from an XML node, with optional custom-folder variants that fall
 * back to the plain command and arguments. It also maps installer exit codes to action lists built
 * from installerror/on elements, and records whether the default outcome is failure.
 */
namespace QualeTec.Logic
{
	using System.Collections.Generic;
	using System.IO;
	using Pribedex.Core;
	using XmlNode = System.Xml.XmlNode;

	public class CustomInstaller
	{
		public CustomInstaller(XmlNode node)
		{
			this.Command = Xml.GetAttributeStringOrNull(node, "customcmd");
			this.CommandArgs = Xml.GetAttributeStringOrNull(node, "customarg");
			// Fallback example: with customcmd set and customcmdwf absent, GetCommand(true)
			// returns the customcmd value.
			this.CommandWithFolder = Xml.GetAttributeStringOrNull(node, "customcmdwf") ?? this.Command;
			this.CommandArgsWithFolder = Xml.GetAttributeStringOrNull(node, "customargwf") ?? this.CommandArgs;

			this.Actions = new Dictionary<int, ActionList>();

			// Only the exact text fail sets this; a missing default attribute leaves it false.
			this.FailAtStart = Xml.GetAttributeString(node, "default", string.Empty) == "fail";
            foreach ( System.Xml.XmlElement element in Xml.ElementsNamed( node, "installerror" ) ) {
                foreach ( System.Xml.XmlElement onElement in Xml.ElementsNamed( element, "on" ) ) {
                    var code = Xml.GetAttributeInt( onElement, "code" );

                    var actions = new List<InstallerAction>();
                    // Every child element of on is one action; unknown names come back null from
                    // Create and are skipped.
                    foreach ( System.Xml.XmlElement actionElement in Xml.Elements( onElement ) ) {
                        var action = InstallerAction.Create( actionElement );
                        if ( action != null ) {
                            actions.Add( action );
                        }
                    }

                    var list = new ActionList( actions );
                    // A code repeated anywhere in the node makes Dictionary.Add throw.
                    this.Actions.Add( code, list );
                }
            }
        }

		public Dictionary<int, ActionList> Actions
		{
			get; private set;
		}

		public string Command
		{
			get; private set;
		}

		public string CommandArgs
		{
			get; private set;
		}

		public bool FailAtStart
		{
			get; private set;
		}

		public bool IsValid
		{
			get
			{
				return !string.IsNullOrEmpty(this.Command);
			}
		}

		protected string CommandArgsWithFolder
		{
			get; private set;
		}

		protected string CommandWithFolder
		{
			get; private set;
		}

		public string GetCommand(bool hasCustomFolder)
		{
			if(hasCustomFolder)
			{
				return this.CommandWithFolder;
			}

			return this.Command;
		}

		public string GetCommandArgs(bool hasCustomFolder)
		{
			if(hasCustomFolder)
			{
				return this.CommandArgsWithFolder;
			}

			return this.CommandArgs;
		}
	}
}
