namespace QualeTec.Views
{
    /// <summary>
    /// What the worker is asked to do with an app.
    /// </summary>
    public enum InstallerAction
    {
        Install,
        Update,
        Uninstall
    }
}
