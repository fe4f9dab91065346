namespace Pribedex.License.Data
{
    /// <summary>
    /// Describes where the licence server's option-file settings come from.
    /// </summary>
    public enum FlexeraOptFileStatus
    {
        /// <summary>
        /// Custom settings written from pribedex service, we can update this from pribedex
        /// </summary>
        CustomSettingsFromPribedex,

        /// <summary>
        /// There is no settings file
        /// </summary>
        NoSettings,

        /// <summary>
        /// The settings file is not written from pribedex, we can't read it and can't change it. A client must have edited this
        /// </summary>
        ManuallyWrittenFile
    }
}
