using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pribedex.Core.ArgParse
{
    /// <summary>
    /// Called when its switch is met, with the arguments that follow it.
    /// </summary>
    public delegate void ArgumentFunction(ref Running running, ref ArgumentList arguments, string name);

    /// <summary>
    /// The command-line switches a program understands, parsed from this process's arguments.
    /// </summary>
    public class CmdLine
    {
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        /// <summary>
        /// Gets the parser every part of the program registers its switches with.
        /// </summary>
        public static CmdLine Global { get; } = new CmdLine();

        /// <summary>
        /// Adds a switch whose value follows it.
        /// </summary>
        /// <param name="name">
        /// The switch, such as -log.
        /// </param>
        /// <param name="setter">
        /// Takes the parsed value.
        /// </param>
        /// <param name="extra">
        /// The help text.
        /// </param>
        /// <param name="parse">
        /// Parses the value.
        /// </param>
        public void Add<T>(string name, Action<T> setter, Extra extra, Func<string, T> parse)
        {
            this.AddFunction(
                name,
                (ref Running running, ref ArgumentList arguments, string n) =>
                {
                    if (arguments.IsEmpty)
                    {
                        throw new Exception(n + " needs a value");
                    }

                    setter(parse(arguments.Next()));
                },
                extra);
        }

        /// <summary>
        /// Adds a switch handled by a function.
        /// </summary>
        public void AddFunction(string name, ArgumentFunction function, Extra extra)
        {
            this.entries[name] = new Entry { Function = function, Extra = extra };
        }

        /// <summary>
        /// Parses this process's arguments; -help shows the switches through info, and a bad
        /// argument is shown through error and ends the parsing.
        /// </summary>
        public void ParseArgs(Action<string> info, Action<string> error)
        {
            var arguments = new ArgumentList(Environment.GetCommandLineArgs().Skip(1));
            var running = Running.Continue;
            while (running == Running.Continue && !arguments.IsEmpty)
            {
                var name = arguments.Next();
                Entry entry;
                try
                {
                    if (name == "-help")
                    {
                        info(this.HelpText());
                    }
                    else if (this.entries.TryGetValue(name, out entry))
                    {
                        entry.Function(ref running, ref arguments, name);
                    }
                    else
                    {
                        throw new Exception("Unknown argument " + name + Environment.NewLine + this.HelpText());
                    }
                }
                catch (Exception e)
                {
                    error(e.Message);
                    running = Running.Stop;
                }
            }
        }

        private string HelpText()
        {
            var text = new StringBuilder();
            foreach (var entry in this.entries)
            {
                text.AppendLine(entry.Key + " " + entry.Value.Extra.HelpText);
            }

            return text.ToString();
        }

        private class Entry
        {
            public ArgumentFunction Function { get; set; }

            public Extra Extra { get; set; }
        }
    }
}
