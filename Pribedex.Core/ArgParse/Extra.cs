namespace Pribedex.Core.ArgParse
{
    /// <summary>
    /// What a switch tells about itself.
    /// </summary>
    public class Extra
    {
        /// <summary>
        /// Gets the help text.
        /// </summary>
        public string HelpText { get; private set; } = string.Empty;

        /// <summary>
        /// Sets the help text.
        /// </summary>
        public Extra Help(string text)
        {
            this.HelpText = text;
            return this;
        }
    }
}
