/*
 * Exposes four global boolean switches parsed from the command line. A private instance, created
 * when the static class is initialized, registers each switch with the shared CmdLine.Global
 * parser. The parse callbacks store values into its fields, and the public properties only read
 * them back. Every switch stays false until the parser runs its callback.
 */
namespace QualeTec.Logic
{
    using Pribedex.Core;
    using Pribedex.Core.ArgParse;

    public static class CommandLine
    {
        /// <summary>
        /// Registration happens when this field is initialized, which comes before the first read
        /// of any property.
        /// </summary>
        private static readonly Internal Data = new Internal();

        public static bool Debug
        {
            get
            {
                return Data.Debug;
            }
        }

        public static bool DebugInfo
        {
            get
            {
                return Data.DebugInfo;
            }
        }

        public static bool DoNothing
        {
            get
            {
                return Data.DoNothing;
            }
        }

        public static bool FatalWarnings
        {
            get
            {
                return Data.FatalWarnings;
            }
        }

        /// <summary>
        /// Holds the parsed values; the parse callbacks write the fields directly rather than going
        /// through the properties.
        /// </summary>
        private class Internal
        {
            private bool debug;

            private bool debugInfo;

            private bool doNothing;

            private bool fatalWarnings;

            public Internal()
            {
                // Each value is converted with bool.Parse, so only true or false text, in any
                // casing, is accepted.
                var global = CmdLine.Global;
                // Note the mapping: -log feeds Debug, while -debug feeds DebugInfo.
                global.Add<bool>(
                    "-log",
                    (bool x) => this.debug = x,
                    new Extra().Help("Show log"),
                    bool.Parse);

                global.Add<bool>(
                    "-fatal",
                    (bool x) => this.fatalWarnings = x,
                    new Extra().Help("Consider warnings as fatal"),
                    bool.Parse);

                global.Add<bool>(
                    "-nop",
                    (bool x) => this.doNothing = x,
                    new Extra().Help("Don't install, do nothing"),
                    bool.Parse);

                global.Add<bool>(
                    "-debug",
                    (bool x) => this.debugInfo = x,
                    new Extra().Help("Write debug info"),
                    bool.Parse);
            }

            public bool Debug
            {
                get
                {
                    return this.debug;
                }

                set
                {
                    this.debug = value;
                }
            }

            public bool DebugInfo
            {
                get
                {
                    return this.debugInfo;
                }

                set
                {
                    this.debugInfo = value;
                }
            }

            public bool DoNothing
            {
                get
                {
                    return this.doNothing;
                }

                set
                {
                    this.doNothing = value;
                }
            }

            public bool FatalWarnings
            {
                get
                {
                    return this.fatalWarnings;
                }

                set
                {
                    this.fatalWarnings = value;
                }
            }
        }
    }
}
