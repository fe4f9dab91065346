namespace QualeTec.Views
{
    /// <summary>
    /// An app together with the version to install; a null version means the newest.
    /// </summary>
    public class AppAndVersion
    {
        public AppAndVersion(App application, Logic.Version version)
        {
            Application = application;
            Version = version;
        }

        public App Application { get; private set; }

        public Logic.Version Version { get; private set; }

        public override string ToString()
        {
            return Version == null ? Application.DisplayName : string.Format("{0} {1}", Application.DisplayName, Version.Id);
        }
    }
}
