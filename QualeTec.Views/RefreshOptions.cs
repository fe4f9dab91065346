namespace QualeTec.Views
{
    /// <summary>
    /// What one background refresh of the catalogue is started with.
    /// </summary>
    public class RefreshOptions
    {
        public RefreshOptions(DisplayHtmlError htmlError, Logic.Settings settings)
        {
            HtmlError = htmlError;
            Settings = settings;
        }

        public DisplayHtmlError HtmlError { get; private set; }

        public Logic.Settings Settings { get; private set; }
    }
}
