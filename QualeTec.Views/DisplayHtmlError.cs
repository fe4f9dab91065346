namespace QualeTec.Views
{
    /// <summary>
    /// Whether a refresh that got an HTML page instead of the catalogue opens that page for the
    /// user.
    /// </summary>
    public enum DisplayHtmlError
    {
        DontDisplay,
        PleaseDisplay,
        NoWhenConnectingSucceeded
    }
}
