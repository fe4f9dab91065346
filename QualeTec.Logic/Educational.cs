/*
 * Detects educational mode by checking whether a marker file exists two subdirectories below the
 * common application data folder; Url returns a fixed download location.
 */
namespace QualeTec.Logic
{
    using System.IO;
    using Pribedex.Core;

    public static class Educational
    {
        public static string Url
        {
            get
            {
                return "https://download.vendor.example/Installer/Educational/";
            }
        }

        public static bool IsEducational()
        {
            return File.Exists(new PathBuilder(System.Environment.SpecialFolder.CommonApplicationData).Directories(new string[] 
            {
                "PribeDex", 
                "Installer" 
            }).SimpleFile("ssin.edu"));
        }
    }
}
