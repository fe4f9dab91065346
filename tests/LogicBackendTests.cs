/*
 * Runs Backend end to end on a Unix shell. Each test writes an apps.xml catalogue and shell-script
 * installers into a fresh temp folder with Catalogue, builds a Backend through Refresh, and
 * installs through the Install helper, whose progress callback records texts. Results are checked
 * in files the scripts write, in per-app logs under the core settings' LogFolder, in the temporary
 * folder, in exception text and in registry keys made for each test. FolderServer serves the
 * catalogue folder over HTTP for the download path, and one test puts scripts named msiexec first
 * on PATH. PATH, temp files, registry keys and marker files are restored or removed in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Pribedex.Core;
using QualeTec.Logic;
using Xunit;
using Settings = QualeTec.Logic.Settings;
using Version = QualeTec.Logic.Version;

namespace Pribedex.Tests
{
    /// <summary>
    /// The installer engine run through Backend as the views call it, on a catalogue and installers
    /// written by each test. One class, so the tests that share the cache, the temp folder, the
    /// registry and PATH run one after another.
    /// </summary>
    public class LogicBackendTests
    {
        [Fact]
        public void RefreshLoadsTheCatalogueReportsBrokenEntriesAndANewBackendStartsFromTheCache()
        {
            // The catalogue has a visible family with its own miscs and a referenced misc, an app
            // with a published and an unpublished version, a hidden family the app depends on, and
            // an app whose miscref names nothing.
            var cat = new Catalogue();
            var backend = cat.Refresh(
                "<family name='Main' visible='true' defgroup='Tools'>" +
                "  <miscs title='Links'><x type='url' href='http://127.0.0.1/' text='Home'/></miscs>" +
                "  <miscs id='docs' title='Docs'><x type='doc' src='a.pdf' title='Manual'/></miscs>" +
                "  <app name='Editor' id='editor'><installtype id='full' name='Full' description='All'/><miscref id='docs'/>" +
                "    <version id='2.0.1' date='2024-01-02'>" +
                "      <install system='' type='full' src='editor.sh' hash='00'/>" +
                "      <install system='amiga-" + cat.Id + "' src='bad.sh' hash='00'/>" +
                "      <dependencies><app name='Hidden/lib'/></dependencies>" +
                "      <installed><regexist hive='HKLM' path='SOFTWARE\\PribedexTests\\" + cat.Id + "'/></installed>" +
                "      <requirements><list combo='or'/></requirements>" +
                "      <notes><x> Faster </x><x> </x></notes>" +
                "      <runconfig><triggers><oninstall type='Required'/></triggers><run><path>/bin/true</path></run></runconfig>" +
                "    </version>" +
                "    <version id='1.0' published='false'><install system='win32' src='old.sh' hash='00'/></version>" +
                "  </app>" +
                "  <app name='Broken' id='broken'><miscref id='nosuch-" + cat.Id + "'/></app>" +
                "</family>" +
                "<family name='Hidden' visible='false'><app name='Lib' id='lib'><version id='1.0'/></app></family>");

            // Both families load in file order, but only apps of visible families are listed, and
            // the app with the bad miscref is left out and logged, as checked below.
            Assert.Equal(new[] { "Main", "Hidden" }, backend.Families.Select(f => f.Name));
            Assert.Equal(new[] { "editor" }, backend.VisibleApplications.Select(a => a.Id));
            // The family's defgroup attribute supplies the default group.
            Assert.Equal("Tools", backend.GetFamilyDefaultGroup("Main", "-"));
            var editor = backend["Main"].Single();
            // Miscs declared in the family stay on the family, while those reached by miscref
            // attach to the app.
            Assert.Equal(new[] { "Links" }, editor.Family.Miscs.Select(m => m.Title));
            Assert.Equal(new[] { "Docs" }, editor.Miscs.Select(m => m.Title));
            // AllVersions keeps both ids in file order; PublishedVersions drops the one with
            // published='false'.
            Assert.Equal(new[] { "2.0.1", "1.0" }, editor.AllVersions.Select(v => v.Id));
            var v2 = editor.PublishedVersions.Single();
            // The install with an empty system attribute matches both X64 and Platform.None here,
            // and the install for the unknown platform was dropped at load.
            Assert.Equal(new[] { "Full" }, v2.ListInstallTypes(SystemInformation.Platform.X64).Select(t => t.Name));
            Assert.Single(v2.GetInstallsForPlatform(SystemInformation.Platform.None));
            // Dependencies resolve across families, here to the app in the hidden family.
            Assert.Equal("Hidden/lib", v2.ListAllDependencies(editor.GetInstallType("full"), SystemInformation.Platform.X64).Select(a => a.Family.Name + "/" + a.Id).Single());
            // The registry key named in <installed> is never created, so the version reads as not
            // installed.
            Assert.False(v2.IsInstalled);
            // An or-list with no members gives an empty message, not the null that a version
            // without requirements gives.
            Assert.Equal(string.Empty, v2.NoRequirementsSatisfiedMessage);
            // Release notes are trimmed and blank entries are dropped.
            Assert.Equal(new[] { "Faster" }, v2.ReleaseNotes);
            // The oninstall trigger matches an install but not an update, so the second call
            // returns null.
            Assert.NotNull(v2.CreateConfigRun(new TriggerArgs { IsInstall = true }));
            Assert.Null(v2.CreateConfigRun(new TriggerArgs { IsUpdate = true }));

            // Entries that cannot be used are written to the shared log rather than failing the
            // refresh.
            var log = File.ReadAllText(Pribedex.Core.Settings.LogFolder.File("log.txt"));
            Assert.Contains("amiga-" + cat.Id + " is not a known platform", log);
            Assert.Contains("miscref id is not valid nosuch-" + cat.Id + " for broken", log);

            // A truncated apps.xml makes Refresh throw, and a family without a name throws with
            // the message checked below.
            File.WriteAllText(Path.Combine(cat.Root, "apps.xml"), "<apps><family");
            Assert.ThrowsAny<Exception>(() => backend.Refresh(cat.Settings));
            File.WriteAllText(Path.Combine(cat.Root, "apps.xml"), "<apps><family visible='true'/></apps>");
            Assert.Equal("Missing attribute name in family", Assert.ThrowsAny<Exception>(() => backend.Refresh(cat.Settings)).Message);
            // A new Backend that never refreshed still lists the app from the last good refresh,
            // so failed refreshes left the earlier cached catalogue in place.
            var restarted = new Backend();
            Assert.Equal(new[] { "editor" }, restarted.VisibleApplications.Select(a => a.Id));
        }

        [Fact]
        public void RefreshAndInstallOverHttp()
        {
            var cat = new Catalogue();
            // The script writes into the path passed as $1; customarg below fills that with
            // ${LOGFILE}, so the log ends up holding the echoed text.
            var hash = cat.Installer("Main", "Web 1.0.0", "web-" + cat.Id + ".sh", "echo \"fetched over http\" > \"$1\"");
            using (var server = new FolderServer(cat.Root))
            {
                // Both URLs point at the local server, so the catalogue and installers are fetched
                // over HTTP instead of from the folder.
                var settings = new Settings { RootUrl = server.Url, DownloadUrl = server.Url };
                var backend = cat.Refresh(
                    "<family name='Main' visible='true'><app name='Web' id='web'><version id='1.0.0'>" +
                    "<install system='' src='Web 1.0.0/web-" + cat.Id + ".sh' hash='" + hash + "' customcmd='/bin/sh' customarg='\"${PATH}\" \"${LOGFILE}\"'/>" +
                    "</version></app><app name='Gone' id='gone'><version id='1.0'><install system='' src='gone-" + cat.Id + ".exe' hash='00'/>" +
                    "</version></app></family>",
                    settings);

                // The first app's only version installs over HTTP and reports a Downloading
                // progress text.
                var progress = Install(backend, settings, backend["Main"].First().PublishedVersions.Single());

                Assert.Contains("Downloading", progress);
                Assert.Equal("fetched over http", File.ReadAllText(LogFile("Main", "Web")).Trim());
                // No file for 'Gone' was written, so the server answers with its 404 page; the
                // error two inner exceptions down points at web_exception.html in the temporary
                // folder.
                var ex = Assert.ThrowsAny<Exception>(() => Install(backend, settings, backend["Main"].Last().PublishedVersions.Single()));
                Assert.Contains("Full error message saved at " + Settings.GetTemporaryFolder().SimpleFile("web_exception.html"), ex.InnerException.InnerException.Message);
            }
        }

        [Fact]
        public void InstallRunsExeAndCustomCommandIntoTheFirstFreeFolderAndReturnsTheConfigRuns()
        {
            var cat = new Catalogue();
            var outDir = cat.Dir("out");
            var exe = "setup-" + cat.Id + ".exe";
            // The .exe is a shell script that records its own arguments, so the assertion can read
            // the flags Backend passed to it.
            var exeHash = cat.Installer("Fam" + cat.Id, "Tool 1.2.3", exe, "echo \"$@\" > '" + outDir + "/exe-args.txt'");
            var sh = "custom-" + cat.Id + ".sh";
            // The script writes its first two arguments into the first, the log file. The log
            // later shows target=..., so the customargwf form with ${TARGET} is the one that ran
            // here.
            var shHash = cat.Installer("Fam" + cat.Id, "Tool 1.2.3", sh, "echo \"log=$1 target=$2\" > \"$1\"");
            var backend = cat.Refresh(
                "<family name='Fam" + cat.Id + "' visible='true'><app name='Tool' id='tool'><version id='1.2.3'>" +
                "<install system='' src='" + exe + "' hash='" + exeHash + "'/>" +
                "<install system='' src='" + sh + "' hash='" + shHash + "' customcmd='/bin/sh' customarg='\"${PATH}\" \"${LOGFILE}\"'" +
                " customargwf='\"${PATH}\" \"${LOGFILE}\" \"${TARGET}\"'/>" +
                "<runconfig><triggers><oninstall type='Required'/></triggers><run><path>/bin/true</path></run></runconfig>" +
                "</version></app></family>");
            var programs = cat.Dir("programs");
            // Creating "Fam<id> 1.2/Tool" in advance makes that folder taken, so the install goes
            // to "Tool (Copy 1)". The family folder carries major.minor of 1.2.3.
            Directory.CreateDirectory(Path.Combine(programs, "Fam" + cat.Id + " 1.2", "Tool"));
            var settings = cat.Settings;
            settings.HasCustomInstallDirectory = true;
            settings.CustomInstallDirectory = programs;

            InstallResult result = null;
            Install(backend, settings, backend.VisibleApplications.Single().PublishedVersions.Single(), r => result = r);

            var target = Path.Combine(programs, "Fam" + cat.Id + " 1.2", "Tool (Copy 1)");
            // The exe received silent-install flags and /D= with the chosen target folder.
            Assert.Equal("/S /SetShellVarContext=all /D=" + target, File.ReadAllText(Path.Combine(outDir, "exe-args.txt")).Trim());
            var log = LogFile("Fam" + cat.Id, "Tool");
            Assert.Equal("log=" + log + " target=" + target, File.ReadAllText(log).Trim());
            // The oninstall trigger yields one config-run group, and nothing asked for a restart.
            Assert.Single(result.ConfigRunGroups);
            Assert.False(result.RequestRestart);
            // Downloaded installers are removed from the temporary folder after a successful
            // install.
            Assert.False(File.Exists(Settings.GetTemporaryFolder().SimpleFile(exe)));
            Assert.False(File.Exists(Settings.GetTemporaryFolder().SimpleFile(sh)));
        }

        [Fact]
        public void MsiAndMspInstallThroughMsiexecAndANonZeroCodeIsAnMsiException()
        {
            var cat = new Catalogue();
            var msi = "pack-" + cat.Id + ".msi";
            // The content only has to match its hash, because the msiexec scripts on PATH never
            // read the files.
            var hash = cat.Installer("Fam", "Pack 3.1.0", msi, "not really an msi");
            var msp = "patch " + cat.Id + ".msp";
            var mspHash = cat.Installer("Fam", "Pack 3.1.0", msp, "not really an msp");
            var backend = cat.Refresh(
                "<family name='Fam' visible='true'><app name='Pack' id='pack'><version id='3.1.0'>" +
                "<install system='' src='" + msp + "' hash='" + mspHash + "'/>" +
                "<install system='' src='" + msi + "' hash='" + hash + "'/></version></app></family>");
            var version = backend.VisibleApplications.Single().PublishedVersions.Single();
            var failing = cat.Dir("failing");
            // This msiexec script appends each argument on its own line to args.txt and exits with
            // 2.
            File.WriteAllText(Path.Combine(failing, "msiexec"), "#!/bin/sh\nprintf '%s\\n' \"$@\" >> '" + failing + "/args.txt'\nexit 2\n");
            Chmod(Path.Combine(failing, "msiexec"));
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // With the stubs folder first on PATH the install succeeds, and the log shows the
                // .msi passed after /i.
                Environment.SetEnvironmentVariable("PATH", StubsFolder() + ":" + path);
                Install(backend, cat.Settings, version);
                Assert.Contains("/i " + Settings.GetTemporaryFolder().SimpleFile(msi), File.ReadAllText(LogFile("Fam", "Pack")));

                // Now the failing script is found first. args.txt holds the .msp and no /i, so the
                // .msp, listed first, failed with code 2 and the .msi was never run; that code
                // surfaces as an MsiException.
                Environment.SetEnvironmentVariable("PATH", failing + ":" + path);
                var ex = Assert.ThrowsAny<Exception>(() => Install(backend, cat.Settings, version));
                var msiEx = ex.GetException<MsiException>();
                Assert.Equal("Failed to install msi, error #2: Unknown error", msiEx.Message);
                var args = File.ReadAllLines(Path.Combine(failing, "args.txt"));
                Assert.Contains(Settings.GetTemporaryFolder().SimpleFile(msp), args);
                Assert.DoesNotContain("/i", args);
            }
            finally
            {
                // PATH and the downloaded files are restored and removed even when an assertion
                // fails, since the other tests share them.
                Environment.SetEnvironmentVariable("PATH", path);
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(msi), false);
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(msp), false);
            }
        }

        [Fact]
        public void DownloadOnlyBringsDownThisMachinesPlatformIntoFamilyAndVersionFoldersAndRefusesAMissingDirectory()
        {
            var cat = new Catalogue();
            // Version '1.2' has no third part, so its folder name shows -1 there, both in the
            // source layout and in the download folder checked below.
            var hash = cat.Installer("Fam", "Tool 1.2.-1", "tool.sh", "exit 0");
            var backend = cat.Refresh(
                "<family name='Fam' visible='true'><app name='Tool' id='tool'><version id='1.2'>" +
                "<install system='win64' src='tool.sh' hash='" + hash + "'/></version></app></family>");
            var version = backend.VisibleApplications.Single().PublishedVersions.Single();
            var settings = cat.Settings;
            // DownloadOnly fetches the file into DownloadDirectory/family/folder instead of
            // running it.
            settings.DownloadOnly = true;
            settings.DownloadDirectory = cat.Dir("downloads");

            Install(backend, settings, version);

            Assert.True(File.Exists(Path.Combine(settings.DownloadDirectory, "Fam", "Tool 1.2.-1", "tool.sh")));
            // A download directory that doesn't exist is refused with the quoted message rather
            // than created.
            settings.DownloadDirectory = Path.Combine(cat.Root, "missing");
            var ex = Assert.ThrowsAny<Exception>(() => Install(backend, settings, version));
            Assert.Contains("\"Download only\" directory \"" + settings.DownloadDirectory + "\" doesn't exist.", ExceptionUtil.GenerateString(ex));
        }

        [Fact]
        public void ConfigRunStartsItsProgramWithPathAndArgsFromTextAndRegistry()
        {
            var cat = new Catalogue();
            var outDir = cat.Dir("out");
            // Two registry values supply the program's folder and the output folder, which
            // <regvalue> elements read when the run is built.
            cat.WithRegistryKey(key =>
            {
                key.SetValue("Bin", "/bin");
                key.SetValue("Out", outDir);
                var regvalue = "<regvalue hive='HKLM' path='" + cat.KeyPath + "' name='{0}'/>";
                // Path and args are built from literal text, regvalue results and <text> elements,
                // giving /bin/sh for the path. &gt; becomes a shell redirect once the XML is
                // parsed, so sh writes "ran" into Out/ran.txt.
                var backend = cat.Refresh(
                    "<family name='Fam' visible='true'><app name='Tool' id='tool'><version id='1.0'>" +
                    "<runconfig><triggers><update type='Suggested'/></triggers><run>" +
                    "<path>" + string.Format(regvalue, "Bin") + "/sh</path>" +
                    "<args>-c \"echo ran &gt; '" + string.Format(regvalue, "Out") + "<text text='/ran.txt'/>'\"</args>" +
                    "</run></runconfig></version></app></family>");
                var version = backend.VisibleApplications.Single().AllVersions.Single();

                // The update trigger matches IsUpdate, so CreateConfigRun returns a run, and Run
                // starts the program.
                version.CreateConfigRun(new TriggerArgs { IsUpdate = true }).Run();

                Assert.Equal("ran", File.ReadAllText(Path.Combine(outDir, "ran.txt")).Trim());
            });
        }

        [Fact]
        public void InstalledConditionsReadTheRegistryAndXmlFiles()
        {
            var cat = new Catalogue();
            // The XML file sits under the local application data folder, at the root and
            // relative_paths named in the condition.
            var xmlDir = new PathBuilder(Environment.SpecialFolder.LocalApplicationData).Directories("PribedexTests", cat.Id);
            var backend = cat.Refresh(
                "<family name='Fam' visible='true'><app name='Tool' id='tool'><version id='1.0'><installed>" +
                "<regexist hive='HKLM' path='" + cat.KeyPath + "'/>" +
                "<regvaluetest hive='HKLM' path='" + cat.KeyPath + "' name='Version' value='1.2'/>" +
                "<regvaluetest hive='HKLM' path='" + cat.KeyPath + "' name='Build' type='int' method='greaterorequal' value='5'/>" +
                "<xmlvaluetest root='LocalApplicationData' relative_paths='PribedexTests/" + cat.Id + "' filename='state.xml' x_path='@version' value='1.2'/>" +
                "<list combo='or'><os value='Win10OrHigher'/><regexist hive='HKLM' path='" + cat.KeyPath + "'/></list>" +
                "</installed></version></app></family>");
            var version = backend.VisibleApplications.Single().AllVersions.Single();
            // Nothing is written yet, so the version is not installed.
            Assert.False(version.IsInstalled);
            try
            {
                cat.WithRegistryKey(key =>
                {
                    // With the key, Version "1.2", Build 7 and the XML file present, the version
                    // counts as installed. Dropping Build to 4 fails the greaterorequal test
                    // against 5, and it no longer does.
                    key.SetValue("Version", "1.2");
                    key.SetValue("Build", 7, RegistryValueKind.DWord);
                    // The attribute is " 1.2 " with spaces around it and is still accepted as
                    // "1.2".
                    File.WriteAllText(xmlDir.Create().SimpleFile("state.xml"), "<state version=' 1.2 '/>");
                    Assert.True(version.IsInstalled);

                    key.SetValue("Build", 4, RegistryValueKind.DWord);
                    Assert.False(version.IsInstalled);
                });
            }
            finally
            {
                // The XML folder is removed even on failure; WithRegistryKey removes the key.
                Directory.Delete(xmlDir.Directory, true);
            }
        }

        [Fact]
        public void EducationalMarkerFixesTheRootUrl()
        {
            // The marker lives in the common application data folder, and whether it already
            // existed is remembered so that an existing marker is left in place.
            var marker = new PathBuilder(Environment.SpecialFolder.CommonApplicationData).Directories("PribeDex", "Installer").Create().SimpleFile("ssin.edu");
            var existed = File.Exists(marker);
            // Without the marker, RootUrl keeps the value assigned.
            Assert.Equal("http://127.0.0.1:1/", new Settings { RootUrl = "http://127.0.0.1:1/" }.RootUrl);
            try
            {
                File.WriteAllText(marker, string.Empty);
                // With the marker present, a Settings object created afterwards reports
                // Educational.Url as its RootUrl whatever was assigned.
                var settings = new Settings { RootUrl = "http://127.0.0.1:1/" };
                Assert.True(Educational.IsEducational());
                Assert.Equal(Educational.Url, settings.RootUrl);
            }
            finally
            {
                if (!existed)
                {
                    File.Delete(marker);
                }
            }
        }

        [Fact]
        public void DownloadRefusesAHashMismatchAfterFourTriesAndAnHtmlPageAndReusesAMatchingFile()
        {
            var cat = new Catalogue();
            var wrong = "wrong-" + cat.Id + ".sh";
            cat.Installer("Fam", "Tool 1.0.-1", wrong, "exit 0");
            var page = "page-" + cat.Id + ".sh";
            // This content starts like an HTML page and is written without the script header. Its
            // hash is correct, so only the content check can reject it.
            var pageHash = cat.Installer("Fam", "Tool 1.0.-1", page, "<!DOCTYPE html><html>blocked</html>", false);
            var kept = "kept-" + cat.Id + ".sh";
            // A file already in the temporary folder with the expected hash is used as it is,
            // without copying.
            File.WriteAllText(Settings.GetTemporaryFolder().Create().SimpleFile(kept), "kept");
            var keptHash = Checksum.Sha256FromFile(Settings.GetTemporaryFolder().SimpleFile(kept));
            // The 'wrong' entry carries a hash the file does not have, so every copy attempt fails
            // the hash check.
            var backend = cat.Refresh(
                "<family name='Fam' visible='true'><app name='Tool' id='tool'>" +
                "<installtype id='wrong' name='w' description='d'/><installtype id='page' name='p' description='d'/><installtype id='kept' name='k' description='d'/>" +
                "<version id='1.0'>" +
                "<install system='' type='wrong' src='" + wrong + "' hash='" + new string('0', 64) + "' customcmd='/bin/true'/>" +
                "<install system='' type='page' src='" + page + "' hash='" + pageHash + "' customcmd='/bin/true'/>" +
                "<install system='' type='kept' src='" + kept + "' hash='" + keptHash + "' customcmd='/bin/true'/>" +
                "</version></app></family>");
            var app = backend.VisibleApplications.Single();
            var version = app.AllVersions.Single();
            try
            {
                var progress = new List<string>();
                var ex = Assert.ThrowsAny<Exception>(() => Install(backend, cat.Settings, version, null, app.GetInstallType("wrong"), progress));
                // Four Copying texts show four attempts, after which the error names the hash
                // failure.
                Assert.Equal(4, progress.Count(p => p == "Copying"));
                Assert.Contains("Failed to download file, tried four times\nHash check failed for " + wrong, ExceptionUtil.GenerateString(ex).Replace("\r", string.Empty));

                ex = Assert.ThrowsAny<Exception>(() => Install(backend, cat.Settings, version, null, app.GetInstallType("page")));
                Assert.Contains("Download file looks like a HTML file", ExceptionUtil.GenerateString(ex));

                // The kept file matches its hash, so no Copying step appears.
                Assert.DoesNotContain("Copying", Install(backend, cat.Settings, version, null, app.GetInstallType("kept")));
            }
            finally
            {
                // The failed downloads are removed so later tests start without them.
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(wrong), false);
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(page), false);
            }
        }

        [Fact]
        public void CustomCommandExitCodesMapToOkRestartFailAndTheDefaultFailAndAFailingExeFails()
        {
            var cat = new Catalogue();
            var script = "codes-" + cat.Id + ".sh";
            // The script exits with its first argument, which customarg fills with the
            // install-type id, so each install type tests one exit code.
            var hash = cat.Installer("Fam", "Codes 1.0.-1", script, "exit $1");
            var exe = "fails-" + cat.Id + ".exe";
            var exeHash = cat.Installer("Fam", "Codes 1.0.-1", exe, "exit 2");
            // In this format string ${{PATH}} escapes the braces to give ${PATH}, and {0} becomes
            // the code. Code 0 maps to ok, 3 to restart plus ok, 5 to fail with a message, and
            // default='fail' covers any other code, such as 7.
            var install = "<install system='' type='{0}' src='" + script + "' hash='" + hash + "' customcmd='/bin/sh' customarg='\"${{PATH}}\" {0}' default='fail'>" +
                "<installerror><on code='0'><ok/></on><on code='3'><restart/><ok/></on><on code='5'><fail message='disk full'/></on></installerror></install>";
            var backend = cat.Refresh(
                "<family name='Fam' visible='true'><app name='Codes' id='codes'>" +
                string.Concat(new[] { 0, 3, 5, 7 }.Select(c => "<installtype id='" + c + "' name='c" + c + "' description='d'/>")) +
                "<installtype id='exe' name='exe' description='d'/><version id='1.0'>" + string.Concat(new[] { 0, 3, 5, 7 }.Select(c => string.Format(install, c))) +
                "<install system='' type='exe' src='" + exe + "' hash='" + exeHash + "'/></version></app></family>");
            var app = backend.VisibleApplications.Single();
            var version = app.AllVersions.Single();
            // Installs one install type and hands back the InstallResult that the helper captured.
            Func<string, InstallResult> run = code =>
            {
                InstallResult result = null;
                Install(backend, cat.Settings, version, r => result = r, app.GetInstallType(code));
                return result;
            };
            try
            {
                Assert.False(run("0").RequestRestart);
                Assert.True(run("3").RequestRestart);
                // Failure text ends with "<code>: <message>", using "Unknown error" where no
                // message is given. The .exe has no installerror table and fails on its exit code
                // 2 the same way.
                Assert.EndsWith("\n5: disk full", ExceptionUtil.GenerateString(Assert.ThrowsAny<Exception>(() => run("5"))).Replace("\r", string.Empty));
                Assert.EndsWith("\n7: Unknown error", ExceptionUtil.GenerateString(Assert.ThrowsAny<Exception>(() => run("7"))).Replace("\r", string.Empty));
                Assert.EndsWith("\n2: Unknown error", ExceptionUtil.GenerateString(Assert.ThrowsAny<Exception>(() => run("exe"))).Replace("\r", string.Empty));
            }
            finally
            {
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(script), false);
                FileUtil.DeleteFile(Settings.GetTemporaryFolder().SimpleFile(exe), false);
            }
        }

        [Fact]
        public void RequirementMessagesCombineWithOrAndStopAtTheFirstWithAnd()
        {
            // A fresh GUID in the path means the key doesn't exist, so this requirement stays
            // unmet and its message is used.
            var missing = "<regexist hive='HKLM' path='SOFTWARE\\PribedexTests\\none-" + Guid.NewGuid().ToString("N") + "' message='needs the tool'/>";
            var backend = new Catalogue().Refresh(
                "<family name='Fam' visible='true'><app name='Tool' id='tool'>" +
                "<version id='3.0'><requirements combo='or'><os value='Win10OrHigher'/>" + missing + "</requirements></version>" +
                "<version id='2.0'><requirements combo='AND'><os value='Win10OrHigher'/>" + missing + "</requirements></version>" +
                "<version id='1.0'/></app></family>");
            var messages = backend.VisibleApplications.Single().AllVersions.Select(v => v.NoRequirementsSatisfiedMessage).ToList();

            // With or, both unmet messages are joined by " or "; with AND, written in capitals,
            // only the first failing one is reported; a version without requirements gives null.
            Assert.Equal(new[] { "requires Windows 10 or higher or needs the tool", "requires Windows 10 or higher", null }, messages);
        }

        [Fact]
        public void SmartParseRejectsTooFewAndTooManyParts()
        {
            int major, minor, revision;
            // Leading zeros are dropped and the fourth part is ignored, giving 1, 2, 3; one part
            // or five parts throw.
            Version.SmartParse("01.002.3.4", out major, out minor, out revision);
            Assert.Equal(new[] { 1, 2, 3 }, new[] { major, minor, revision });
            Assert.StartsWith("Too few", Assert.ThrowsAny<Exception>(() => Version.SmartParse("1", out major, out minor, out revision)).Message);
            Assert.StartsWith("Too many", Assert.ThrowsAny<Exception>(() => Version.SmartParse("1.2.3.4.5", out major, out minor, out revision)).Message);
        }

        [Fact]
        public void ReleaseNotesAreInstalledCurrentOrFutureAroundTheInstalledVersion()
        {
            var backend = new Catalogue().Refresh(
                "<family name='Fam' visible='true'><app name='Tool' id='tool'>" +
                "<version id='3.0'/><version id='2.0'/><version id='1.5' published='false'/><version id='1.0'/></app></family>");
            var app = backend.VisibleApplications.Single();
            var installed = app.AllVersions.Single(v => v.Id == "2.0");

            // Relative to installed 2.0, the newer 3.0 is Future, 2.0 itself is Current and the
            // older 1.0 is Installed, while the unpublished 1.5 is left out. With no installed
            // version every note is Future.
            Assert.Equal(
                new[] { "3.0 Future", "2.0 Current", "1.0 Installed" },
                app.CreateReleaseNotes(installed).Select(n => n.Title + " " + n.State));
            Assert.All(app.CreateReleaseNotes(null), n => Assert.Equal(ReleaseNote.StateType.Future, n.State));
        }

        [Fact]
        public void StopRunsTheTasksQueuedBeforeIt()
        {
            var ran = new List<string>();
            var runner = new QueueTaskRunner();
            runner.Start();
            foreach (var name in new[] { "a", "b", "c" })
            {
                // Each task sleeps 50 ms before recording its name, so finding all three names in
                // order after Stop shows that Stop waited for the queued tasks, run one at a time
                // in queue order.
                runner.EnqueueTask(new QueueTaskRunner.Task(name, () => { Thread.Sleep(50); ran.Add(name); }));
            }

            runner.Stop();

            Assert.Equal(new[] { "a", "b", "c" }, ran);
        }

        /// <summary>
        /// Installs the first install type (or the given one) the way the views do, and returns the
        /// progress texts.
        /// </summary>
        private static List<string> Install(Backend backend, Settings settings, Version version, Action<InstallResult> result = null, InstallType type = null, List<string> progress = null)
        {
            // A list from the caller collects the texts, so a test can still read them when
            // Install throws.
            progress = progress ?? new List<string>();
            var texts = progress;
            // The fraction and version arguments of the callback are ignored. Without a type, the
            // first install type for the settings' platform is used, and the call always runs as
            // an install trigger.
            var r = backend.Install(
                settings,
                version,
                (text, fraction, v) => texts.Add(text),
                type ?? version.ListInstallTypes(settings.Platform).First(),
                new TriggerArgs { IsInstall = true });
            // The result goes out through a callback because the return value carries the progress
            // texts.
            result?.Invoke(r);
            return progress;
        }

        private static string LogFile(string family, string app)
        {
            // Per-app logs sit in a folder named after the family, as LogFolder/family/app.log.
            return Pribedex.Core.Settings.LogFolder.Directories(family).File(app + ".log");
        }

        private static void Chmod(string path)
        {
            // Files written with File.WriteAllText are not executable, so chmod +x is run and
            // awaited before the file is used.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
        }

        private static string StubsFolder()
        {
            // Walks up parent folders from the base directory until one holds stubs/msiexec.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "msiexec")))
            {
                dir = dir.Parent;
            }

            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>
        /// A catalogue folder: apps.xml and installers laid out as Backend copies them from a folder
        /// (family/"App major.minor.revision"/file), which is also the URL layout for a src that
        /// names that folder.
        /// </summary>
        private sealed class Catalogue
        {
            /// <summary>
            /// Twelve hex characters of a GUID keep the file, folder, key and family names of each
            /// test apart.
            /// </summary>
            public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 12);

            /// <summary>
            /// Root is the folder of the path TempFile.Path returns for apps.xml, with a trailing
            /// slash so it works as both a URL prefix and a folder prefix.
            /// </summary>
            public readonly string Root = Path.GetDirectoryName(TempFile.Path("apps.xml")) + "/";

            public string KeyPath => "SOFTWARE\\PribedexTests\\" + this.Id;

            /// <summary>
            /// Each read builds a new Settings, so a test can change its copy without affecting
            /// others.
            /// </summary>
            public Settings Settings => new Settings { RootUrl = this.Root, DownloadUrl = this.Root };

            public string Dir(string name)
            {
                return Directory.CreateDirectory(Path.Combine(this.Root, name)).FullName;
            }

            /// <summary>
            /// Writes an executable shell script, or a file of the given content, and returns its
            /// SHA-256.
            /// </summary>
            public string Installer(string family, string folder, string name, string body, bool script = true)
            {
                // The installer goes into family/folder under Root, which is created on demand.
                var path = Path.Combine(this.Dir(Path.Combine(family, folder)), name);
                // Plain files are made executable too, and the hash covers the exact bytes
                // written, script header included.
                File.WriteAllText(path, script ? "#!/bin/sh\n" + body + "\n" : body);
                Chmod(path);
                return Checksum.Sha256FromFile(path);
            }

            public Backend Refresh(string families, Settings settings = null)
            {
                // The families are wrapped in <apps>, and a new Backend refreshes from them, using
                // the catalogue's own settings unless others are given.
                File.WriteAllText(Path.Combine(this.Root, "apps.xml"), "<apps>" + families + "</apps>");
                var backend = new Backend();
                backend.Refresh(settings ?? this.Settings);
                return backend;
            }

            /// <summary>
            /// Hands a fresh HKLM key (Mono's registry; root only) to use and deletes it afterwards.
            /// </summary>
            public void WithRegistryKey(Action<RegistryKey> use)
            {
                try
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(this.KeyPath))
                    {
                        use(key);
                    }
                }
                finally
                {
                    // The key is deleted in finally; false means no exception if the key is
                    // already gone.
                    Registry.LocalMachine.DeleteSubKeyTree(this.KeyPath, false);
                }
            }
        }

        /// <summary>
        /// Serves a folder over HTTP on 127.0.0.1 until disposed.
        /// </summary>
        private sealed class FolderServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public FolderServer(string root)
            {
                // A TcpListener on port 0 finds a free port, which is released again before
                // HttpListener binds it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                this.Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                this.listener.Prefixes.Add(this.Url);
                this.listener.Start();
                // Requests are served on a background thread, so that thread does not keep the
                // process alive.
                new Thread(() => this.Serve(root)) { IsBackground = true }.Start();
            }

            public string Url { get; }

            public void Dispose()
            {
                // Closing the listener makes GetContext throw, which ends the Serve loop.
                this.listener.Close();
            }

            private void Serve(string root)
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // The URL path is unescaped, so "Web%201.0.0" maps back to "Web 1.0.0", before
                    // it is joined to the root.
                    var file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        // A missing file gets status 404 with a small HTML body.
                        var page = System.Text.Encoding.UTF8.GetBytes("<html><body>404 Not Found</body></html>");
                        context.Response.StatusCode = 404;
                        context.Response.OutputStream.Write(page, 0, page.Length);
                    }

                    // Closing the response sends it before the next request is accepted.
                    context.Response.Close();
                }
            }
        }
    }
}
