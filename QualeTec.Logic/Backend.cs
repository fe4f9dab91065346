/*
 * Holds the catalogue of application families and drives installs from it. The constructor loads
 * the catalogue from a cached apps XML under local application data. Refresh replaces the
 * catalogue from the server and rewrites that cache only after the new list has loaded. Install
 * asks a Version for its install commands and fetches each file through DownloadInstallFile, which
 * reuses or re-downloads the file until its SHA-256 hash matches, then passes it to
 * Installer.InstallSilent; in download-only mode the files are only fetched. Messages go to the
 * optional Notifier delegate, and progress goes to the caller's callback, where -1 means no
 * fraction is known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Pribedex.Core;
using static Pribedex.Core.Execute;

namespace QualeTec.Logic
{
    public class Backend
    {
        /// <summary>
        /// Never null: the constructor always assigns a list, and Refresh replaces it only after a
        /// new FamilyList has been built.
        /// </summary>
        private FamilyList families;

        public Backend()
        {
            families = CreateStartupFamilyList();
        }
        #region Public Events

        /// <summary>
        /// Callback for user-facing messages, taking a title and the message text.
        /// </summary>
        public delegate void NotifierType(string title, string message);

        #endregion

        #region Public Properties

        public IEnumerable<Family> Families
        {
            get { return families.Families; }
        }

        public NotifierType Notifier { get; set; }

        /// <summary>
        /// Yields lazily, so the family list is read when enumeration begins; hidden families
        /// contribute no applications.
        /// </summary>
        public IEnumerable<App> VisibleApplications
        {
            get
            {
                foreach (Family f in families.Families)
                {
                    if (f.Visible)
                    {
                        foreach (App a in f.Applications)
                        {
                            yield return a;
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// One path serves both the startup read in CreateStartupFamilyList and the cache write in
        /// Refresh; Create is called on the folder chain before the file name is added.
        /// </summary>
        private static string LocalAppsXml
        {
            get
            {
                return new PathBuilder(Environment.SpecialFolder.LocalApplicationData)
                    .Directories("PribeDex", "Installer")
                    .Create()
                    .SimpleFile("ssin-apps.xml");
            }
        }

        #region Public Indexers

        /// <summary>
        /// Matching is exact and case-sensitive, and every family with that name contributes its
        /// applications. An unknown name gives an empty sequence, not null or an exception, and
        /// visibility is not checked here.
        /// </summary>
        public IEnumerable<App> this[string famname]
        {
            get
            {
                foreach (Family f in families.Families)
                {
                    if (f.Name == famname)
                    {
                        foreach (App a in f.Applications)
                        {
                            yield return a;
                        }
                    }
                }
            }
        }

        #endregion Public Indexers

        #region Public Methods

        /// <summary>
        /// Only the first family with a matching name decides: if its DefaultGroup is null or
        /// empty, defaultReturn comes back even when a later family of the same name has a group.
        /// Example: name "Tools" with DefaultGroup "" and fallback "Main" returns "Main".
        /// </summary>
        public string GetFamilyDefaultGroup(string name, string defaultReturn)
        {
            foreach (Family f in families.Families)
            {
                if (f.Name == name)
                {
                    string defaultGroup = f.DefaultGroup;
                    if (String.IsNullOrEmpty(defaultGroup))
                    {
                        return defaultReturn;
                    }
                    return defaultGroup;
                }
            }
            return defaultReturn;
        }

        public InstallResult Install(
            Settings settings,
            Version version,
            Action<string, float, Version> progress,
            InstallType installType,
            TriggerArgs triggerArguments)
        {
            App app = version.Application;
            Family family = app.Family;
            InstallResult totalInstall = new InstallResult();
            // With the DoNothing switch nothing is downloaded or installed; after a ten-second
            // pause an empty result is returned.
            if (CommandLine.DoNothing)
            {
                progress("Ignoring", -1, version);
                Thread.Sleep(10000);
            }
            else
            {
                try
                {
                    // Download-only: each command's file is saved where
                    // SuggestDownloadOnlyFileName points, nothing is run and no config run is
                    // created. An empty command list passes silently here, unlike in the install
                    // branch.
                    if (settings.DownloadOnly)
                    {
                        foreach (var instc in version.GetInstallCommandsForTypeAndPlatform(settings.Platform, installType))
                        {
                            PathBuilder targetDownloadPath = version.SuggestDownloadOnlyFileName(settings, true);
                            DownloadInstallFile(settings, version, progress, family, instc, targetDownloadPath);
                        }
                    }
                    else
                    {
                        // Materialised as a list so an empty set can be rejected before any
                        // download starts.
                        List<InstallCommand> instcommands = version.GetInstallCommandsForTypeAndPlatform(settings.Platform, installType).ToList();
                        if(instcommands.Count == 0)
                        {
                            throw new Exception("No install commands found.");
                        }
                        foreach (InstallCommand instc in instcommands)
                        {
                            // Each command is fetched into the temporary folder, installed as
                            // administrator and then has its file deleted; its result is folded
                            // into the total before the next command starts.
                            string downloadedInstall = DownloadInstallFile(settings, version, progress, family, instc, settings.CreatedTemporaryFolder);
                            progress("Installing ", -1, version);
                            InstallResult install = Installer.InstallSilent(settings, downloadedInstall, version, Installer.IsUpgrade.ThisIsAStandardInstall, RunAs.Administrator, instc.Custom);
                            totalInstall.Combine(install);
                            FileUtil.DeleteFile(downloadedInstall, false);
                            Notify("Application installed", app.Name + " " + version.Id + " is installed");
                        }
                        // The config run is built once, after every command has installed, and
                        // only a non-null group is added.
                        var group = version.CreateConfigRun(triggerArguments);
                        if (group != null)
                        {
                            totalInstall.ConfigRunGroups.Add(group);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including a download failure, is rewrapped with the
                    // application name and version, keeping the original as the inner exception.
                    throw new Exception("During the installation of " + app.Name + " " + version.Id + ".", ex);
                }
            }
            return totalInstall;
        }

        public void Refresh(Settings s)
        {
            string url = s.RootUrl + "apps.xml";
            string appsxml = LocalAppsXml;

            XmlElement input = LoadXml(url, "apps");

            //do not replace if the above throws excpetion
            families = new FamilyList(input);
            // The cache is written only once the families have loaded, so a failed fetch or a
            // catalogue that can't be loaded keeps the last good copy for the next start.
            File.WriteAllText(appsxml, input.OwnerDocument.OuterXml);

            // Listeners are signalled with a null title and message once the new list and the
            // cache are in place.
            Notify(null, null);
        }

        #endregion Public Methods

        /// <summary>
        /// A missing cache file and any failure reading or parsing it both lead here: the backend
        /// then starts with an empty FamilyList until Refresh succeeds.
        /// </summary>
        private static FamilyList CreateStartupFamilyList()
        {
            try
            {
                string appsxml = LocalAppsXml;
                if (File.Exists(appsxml))
                {
                    string appsxmlContent = File.ReadAllText(appsxml);
                    return new FamilyList(Xml.FromSource(appsxmlContent).Open("apps"));
                }
            }
            catch (Exception)
            {
            }
            return new FamilyList();
        }

        /// <summary>
        /// Returns the local path of a file whose SHA-256 matches inst.Hash. The file name and
        /// extension come from inst.Path, and the source is a URL or a local path from
        /// GenerateDownloadUrl. Failures are wrapped with the source and destination, except a
        /// failed delete of a stale file, which is raised before the wrapping try.
        /// </summary>
        private static string DownloadInstallFile(Settings settings, Version version, Action<string, float, Version> progress, Family fam, InstallCommand inst, PathBuilder downloadDestination)
        {
            downloadDestination.Create();
            string filename = Path.GetFileName(inst.Path);
            string url = GenerateDownloadUrl(settings, version, fam, inst.Path, filename);
            string dest = downloadDestination.File(filename, Path.GetExtension(inst.Path));

            // An existing file with the right hash is reused without touching the source; one with
            // a wrong hash is deleted first, and if that fails the download is abandoned.
            if (File.Exists(dest))
            {
                string fileHash = Checksum.Sha256FromFile(dest);
                if (Checksum.HashesMatch(inst.Hash, fileHash))
                {
                    return dest;
                }
                try
                {
                    FileUtil.DeleteFile(dest, true);
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to delete damaged installer before downloading", e);
                }
            }

            // Set only once a freshly written file passes the hash check.
            bool success = false;

            try
            {
                // ex keeps only the first exception across attempts, while message keeps the
                // latest hash-mismatch text.
                Exception ex = null;
                string message = null;
                // Up to four attempts, stopping at the first success; a thrown error, an HTML file
                // or a hash mismatch each use up one attempt.
                for (int i = 0; i < 4 && !success; i++)
                {
                    try
                    {
                        if (Web.IsUrl(url))
                        {
                            // Progress is the fraction received, e.g. 512 of 2048 bytes reports
                            // 0.25; an unknown total (count 0 or less) reports -1.
                            Web.DownloadFile(url, dest, (current, count) => progress("Downloading", count > 0 ? (float)current / count : -1, version));
                        }
                        else
                        {
                            progress("Copying", -1, version);
                            // Non-URL sources are copied, overwriting any file at the destination.
                            File.Copy(url, dest, true);
                        }
                        progress("Verifying downloaded file for ", -1, version);
                        string hashOfRealFile = Checksum.Sha256FromFile(dest);
                        // An HTML page saved in place of the installer throws inside the attempt,
                        // so it is retried like a network error.
                        if (HtmlCheck.IsHtmlFile(dest))
                        {
                            throw new Exception("Download file looks like a HTML file, Is downloading some files blocked by an admin?");
                        }
                        if (Checksum.HashesMatch(inst.Hash, hashOfRealFile))
                        {
                            success = true;
                        }
                        else
                        {
                            string msg = string.Format("Hash check failed for {0}, was {1} but should be {2}", inst.Path, hashOfRealFile, inst.Hash);
                            Logger.Log(msg);
                            message = msg;
                        }
                    }
                    catch (Exception e)
                    {
                        if (ex == null)
                        {
                            ex = e;
                        }
                    }
                }
                if (!success)
                {
                    // A thrown exception takes precedence: the hash-mismatch text becomes the
                    // error only when no attempt threw.
                    if (ex == null && !string.IsNullOrEmpty(message))
                        ex = new Exception(message);

                    string problem = "Failed to download file, tried four times";
                    // Reached only when neither an exception nor a mismatch message was recorded.
                    if (ex == null)
                    {
                        throw new Exception(problem);
                    }
                    // Both types are searched for in the exception chain; only when both appear is
                    // the failure reported as an internet error, quoting the IO message.
                    SocketException conException = ExceptionUtil.GetException<SocketException>(ex);
                    IOException ioException = ExceptionUtil.GetException<IOException>(ex);
                    if (conException != null && ioException != null)
                    {
                        throw new Exception("Internet error!\n" + problem + "\nDetails: " + ioException.Message);
                    }
                    WebException webEx = ExceptionUtil.GetException<WebException>(ex);
                    // Only a web error that carries a response has a body to read; an empty or
                    // whitespace body adds nothing.
                    if (webEx != null && webEx.Response != null)
                    {
                        string content = Web.GetResponseFromServer(webEx.Response);
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            bool isHtml = HtmlCheck.IsHtml(content);
                            // Short plain-text server replies are added to the message. HTML or
                            // longer text is saved to a temp file, which Windows opens with the
                            // shell.
                            if (!isHtml && content.Length < 50)
                            {
                                problem = problem + ". " + content;
                            }
                            else
                            {
                                string extension = isHtml ? "html" : "txt";
                                string filenWithWebException = Settings.GetTemporaryFolder().SimpleFile("web_exception." + extension);
                                File.WriteAllText(filenWithWebException, content);
                                // Opening a document with the shell is Windows behaviour;
                                // elsewhere the message names the saved file.
                                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                                {
                                    Process.Start(filenWithWebException);
                                }
                                problem += string.Format(".\nFull error message saved at {0}", filenWithWebException);
                            }
                        }
                    }
                    
                    // The first recorded exception stays attached as the inner exception.
                    throw new Exception(problem, ex);
                }
            }
            catch (Exception e)
            {
                // This also wraps the exceptions thrown just above, so callers see the URL and
                // destination as context beneath the wrapper added by Install.
                throw new Exception("During the download of " + url + " to " + dest + ".", e);
            }
            return dest;
        }

        private static string GenerateDownloadUrl(Settings settings, Version version, Family family, string installationPath, string downloadFileName)
        {
            if (Web.IsUrl(settings.DownloadUrl))
            {
                return UrlFix(string.Format("{0}{1}/{2}", settings.DownloadUrl, family.Name, installationPath));
            }

            return version.SuggestDownloadOnlyFileName(settings.DownloadUrl, true).File(downloadFileName, Path.GetExtension(installationPath));
        }

        /// <summary>
        /// Only spaces are escaped; other characters that need URL encoding pass through unchanged.
        /// </summary>
        private static string UrlFix(string url)
        {
            return url.Replace(" ", "%20");
        }

        /// <summary>
        /// A non-URL is read as a file path, so a local or network folder can stand in for the
        /// server; the parsed text is then opened at the element named rootname.
        /// </summary>
        private XmlElement LoadXml(string url, string rootname)
        {
            string xml = Web.IsUrl(url) ? FetchString(url) : File.ReadAllText(url);
            return Xml.FromSource(xml).Open(rootname);
        }

        private string FetchString(string url)
        {
            // Errors are reported to the notifier rather than thrown here; whatever Text holds is
            // returned to LoadXml for parsing.
            Web.FetchStringResult r = Web.FetchStringAdvanced(url, null);
            if (r.Error != null)
            {
                Notify("Internet error", r.Error.Message);
            }
            return r.Text;
        }

        /// <summary>
        /// Does nothing when no Notifier is set, so the backend runs without a listener.
        /// </summary>
        private void Notify(string title, string message)
        {
            if (Notifier != null)
            {
                Notifier(title, message);
            }
        }
    }
}
