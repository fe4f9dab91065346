/*
 * Runs silent installs of downloaded files by building a command line and checking the exit code.
 * Both public entry points only gather a log file, an optional target folder and a wait mode, then
 * call one private dispatcher. A valid CustomInstaller takes precedence; otherwise the lowercased
 * extension picks msiexec for .msi, msiexec /p for .msp, or NSIS-style silent switches for .exe.
 * MSI exit codes map to text through GetMsiError, and 3010 becomes a restart request instead of a
 * failure. A custom installer's success is decided by the action list registered for its exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pribedex.Core;
using static Pribedex.Core.Execute;

namespace QualeTec.Logic
{
    /// <summary>
    /// The installer class makes it possible to install msi or exe installers.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Specifies if this installation is an upgrade or a standard installation
        /// </summary>
        public enum IsUpgrade
        {
            /// <summary>
            /// Only the .msi path reads this value; an upgrade adds REINSTALL=ALL and
            /// REINSTALLMODE=vomus to the msiexec arguments.
            /// </summary>
            ThisisAUpgrade,
            ThisIsAStandardInstall,
        }

        /// <summary>
        /// Installs the given installer silently.
        /// It handles both msi and exe installers.
        /// </summary>
        /// <param name="path">path to the installer</param>
        public static InstallResult InstallSilent(
            string path,
            WaitOrNot wait,
            IsUpgrade isUpgrade,
            RunAs runas,
            CustomInstaller customCommand)
        {
            // Called without a Version, so GetLogFile receives null; no custom folder is passed
            // either, so each installer kind runs without a target folder argument.
            string logfile = Version.GetLogFile(null, string.Empty);
            return InstallSilent(wait, path, null, logfile, isUpgrade, runas, customCommand);
        }

        internal static InstallResult InstallSilent(
            Settings settings,
            string path,
            Version version,
            IsUpgrade isUpgrade,
            RunAs runas,
            CustomInstaller customCommand)
        {
            // The version's folder under CustomInstallDirectory is used only when the user enabled
            // a custom directory; otherwise null means no target folder argument is added.
            string customfolder = settings.HasCustomInstallDirectory ?
                version.GetInstallFolder(settings.CustomInstallDirectory) :
                null;
            string logfile = Version.GetLogFile(version, string.Empty);
            // Always waits for the installer to finish; Backend deletes the installer file as soon
            // as this returns.
            return InstallSilent(WaitOrNot.Wait, path, customfolder, logfile, isUpgrade, runas, customCommand);
        }

        /// <summary>
        /// Lookup used when expanding placeholders in custom commands; any name other than PATH,
        /// LOGFILE or TARGET throws, naming the missing key.
        /// </summary>
        private static string GetEnvironmentValue(Dictionary<string, string> args, string name)
        {
            string val = null;
            if (args.TryGetValue(name, out val))
            {
                return val;
            }
            throw new Exception(string.Format("Unable to get the enviroment key {0}", name));
        }
        /// <summary>
        /// Maps an msiexec exit code to text; codes not listed, such as 1617, give "Unknown error".
        /// </summary>
        private static string GetMsiError(int r)
        {
            switch (r)
            {
                case 1601: return                            "The Windows Installer service could not be accessed. Contact your support personnel to verify that the Windows Installer service is properly registered.";
                case 1602: return                            "User cancel installation.";
                case 1603: return                            "Fatal error during installation.";
                case 1604: return                            "Installation suspended, incomplete.";
                case 1605: return                            "This action is only valid for products that are currently installed.";
                case 1606: return                            "Feature Id not registered.";
                case 1607: return                            "Component Id not registered.";
                case 1608: return                            "Unknown property.";
                case 1609: return                            "Handle is in an invalid state.";
                case 1610: return                            "The configuration data for this product is corrupt. Contact your support personnel.";
                case 1611: return                            "Component qualifier not present.";
                case 1612: return                            "The installation source for this product is not available. Verify that the source exists and that you can access it.";
                case 1613: return                            "This installation package cannot be installed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service.";
                case 1614: return                            "Product is uninstalled.";
                case 1615: return                            "SQL query syntax invalid or unsupported.";
                case 1616: return                            "Record field does not exist.";
                case 1618: return                            "Another installation is already in progress. Complete that installation before proceeding with this install.";
                case 1619: return                            "This installation package could not be opened. Verify that the package exists and that you can access it, or contact the application vendor to verify that this is a valid Windows Installer package.";
                case 1620: return                            "This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package.";
                case 1621: return                            "There was an error starting the Windows Installer service user interface. Contact your support personnel.";
                case 1622: return                            "Error opening installation log file. Verify that the specified log file location exists and is writable.";
                case 1623: return                            "This language of this installation package is not supported by your system.";
                case 1625: return                            "This installation is forbidden by system policy. Contact your system administrator.";
                case 1626: return                            "Function could not be executed.";
                case 1627: return                            "Function failed during execution.";
                case 1628: return                            "Invalid or unknown table specified.";
                case 1629: return                            "Group supplied is of wrong type.";
                case 1630: return                            "Group of this type is not supported.";
                case 1631: return                            "The Windows Installer service failed to start. Contact your support personnel.";
                case 1632: return                            "The temp folder is either full or inaccessible. Verify that the temp folder exists and that you can write to it.";
                case 1633: return                            "This installation package is not supported on this platform. Contact your application vendor.";
                case 1634: return                            "Component not used on this machine.";
                case 1624: return                            "Error applying transforms. Verify that the specified transform paths are valid.";
                case 1635: return                            "This patch package could not be opened. Verify that the patch package exists and that you can access it, or contact the application vendor to verify that this is a valid Windows Installer patch package.";
                case 1636: return                            "This patch package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer patch package.";
                case 1637: return                            "This patch package cannot be processed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service.";
                case 1638: return                            "Another version of this product is already installed. Installation of this version cannot continue. To configure or remove the existing version of this product, use Add/Remove Programs on the Control Panel.";
                case 1639: return                            "Invalid command line argument. Consult the Windows Installer SDK for detailed command line help.";
                // InstallMsi and InstallMsiPatch do not throw on 3010; they set
                // InstallResult.RequestRestart instead.
                case 3010: return                            "A restart is required to complete the install. This does not include installs where the ForceReboot action is run. Note that this error will not be available until future version of the installer.";

                default:
                    return "Unknown error";
            }
        }
        /// <summary>
        /// Builds the custom command and its arguments, choosing the variant for whether a target
        /// folder is set, and expands placeholders from the three keys. The exit code is then
        /// judged only through custom.Actions: FailAtStart starts the result as failed, and the
        /// action list registered for that code may clear or set the failure and ask for a restart.
        /// </summary>
        private static InstallResult InstallCustom(
            WaitOrNot wait,
            string path,
            string logFile,
            RunAs runas,
            CustomInstaller custom,
            string customFolder)
        {
            // TARGET holds null when no custom folder is set.
            var args = new Dictionary<string, string>
            {
                { "PATH", path }, 
                { "LOGFILE", logFile },
                { "TARGET", customFolder }
            };
            Func<string, string> getEnv = delegate(string name)
            {
                return GetEnvironmentValue(args, name);
            };

            bool hasCustom = !string.IsNullOrEmpty(customFolder);
            string cmd = custom.GetCommand(hasCustom);
            string cmdargs = custom.GetCommandArgs(hasCustom);
            cmd = Strings.ExpandEnvironment(cmd, getEnv);
            cmdargs = Strings.ExpandEnvironment(cmdargs, getEnv);

            int r = Execute.ExecWaitOrNot(wait, cmd, cmdargs, runas);
            ActionList actionList = null;
            // An exit code with no registered actions leaves actionList null.
            custom.Actions.TryGetValue(r, out actionList);
            string failed = string.Empty;
            InstallResult res = new InstallResult();

            if (custom.FailAtStart)
            {
                // Fail started by default
                failed = "Unknown error";
            }

            // Example: with FailAtStart set and no actions for exit code 5, failed stays "Unknown
            // error" and the method throws "5: Unknown error"; with FailAtStart clear and no
            // actions, any exit code counts as success.
            if (actionList != null)
            {
                var state = new InstallerState(failed);
                actionList.Run(state);
                failed = state.FailMessage;
                res.RequestRestart = state.RequestRestart;
            }
            
            if (!string.IsNullOrEmpty(failed))
            {
                throw new Exception(string.Format("{0}: {1}", r, failed));
            }
            return res;
        }

        /// <summary>
        /// Deletes any earlier log first, so the file holds only this run, then runs msiexec with
        /// basic UI, no automatic restart and full logging. Example: path C:\t\a.msi and log L give
        /// /qb /norestart /l* "L" /i "C:\t\a.msi", plus the reinstall properties for an upgrade and
        /// a quoted INSTALLDIR when a custom folder is given.
        /// </summary>
        private static InstallResult InstallMsi(string customfolder, string path, string log, WaitOrNot wait, IsUpgrade isUpgrade, RunAs runas)
        {
            if (File.Exists(log))
            {
                FileUtil.DeleteFile(log, true);
            }

            // From installer log documentation http://msdn.microsoft.com/en-us/library/aa368542%28v=vs.85%29.aspx
            // Reinstall all files regardless of version and recompute cached elements.
            // Defined in http://msdn.microsoft.com/en-us/library/aa368552%28v=vs.85%29.aspx
            string msiArgs = string.Format("/qb /norestart /l* \"{1}\" /i \"{0}\"", path, log);
            if (isUpgrade == IsUpgrade.ThisisAUpgrade)
                msiArgs += " REINSTALL=ALL REINSTALLMODE=vomus";

            if (!string.IsNullOrEmpty(customfolder))
                msiArgs += string.Format(" INSTALLDIR=\"{0}\"", customfolder);

            int r = Execute.ExecWaitOrNot(wait, "msiexec", msiArgs, runas);
            // 3010 (installed, restart needed) succeeds with a restart request; any other
            // non-zero code is reported as an MsiException.
            if (r == 3010)
            {
                return new InstallResult { RequestRestart = true };
            }
            if (r != 0)
            {
                string error = GetMsiError(r);
                throw new MsiException(r, error);
            }
            return new InstallResult();
        }

        /// <summary>
        /// Applies a patch with msiexec /p; no log, target folder or upgrade flag is passed.
        /// </summary>
        private static InstallResult InstallMsiPatch(string path, WaitOrNot wait, RunAs runas)
        {
            // The exit code is read as in InstallMsi: 3010 asks for a restart, any other non-zero
            // code is an MsiException.
            string msiArgs = string.Format("/p \"{0}\"", path);
            int r = Execute.ExecWaitOrNot(wait, "msiexec", msiArgs, runas);
            if (r != 0 && r != 3010)
            {
                throw new MsiException(r, GetMsiError(r));
            }
            return new InstallResult { RequestRestart = r == 3010 };
        }

        /// <summary>
        /// Any .exe is run as an NSIS-style installer; no log file is used.
        /// </summary>
        private static InstallResult InstallNsis(string customfolder, string path, WaitOrNot wait, RunAs runas)
        {
            string src = string.Empty;
            if (!string.IsNullOrEmpty(customfolder))
            {
                // /D= is added last and unquoted, as the NSIS command line expects for the install
                // folder; e.g. C:\Apps\X gives "/S /SetShellVarContext=all /D=C:\Apps\X".
                src = string.Format(" /D={0}", customfolder);
            }
            // /S runs silently and SetShellVarContext=all installs for all users. A non-zero exit
            // code fails the install.
            int r = Execute.ExecWaitOrNot(wait, path, "/S /SetShellVarContext=all" + src, runas);
            if (r != 0)
            {
                throw new Exception(string.Format("{0}: Unknown error", r));
            }
            return new InstallResult();
        }

        /// <summary>
        /// Dispatch order matters: a valid custom installer wins even for .msi or .exe files, and
        /// only then does the extension decide. The extension is lowercased, so "SETUP.MSI" takes
        /// the MSI path. Any other extension, including none, throws "Unknown installation "
        /// followed by the extension.
        /// </summary>
        private static InstallResult InstallSilent(WaitOrNot wait, string path, string customFolder, string logFile, IsUpgrade isUpgrade, RunAs runas, CustomInstaller custom)
        {
            if (IsValid(custom))
            {
                return InstallCustom(wait, path, logFile, runas, custom, customFolder);
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".exe")
            {
                return InstallNsis(customFolder, path, wait, runas);
            }

            if (extension == ".msi")
            {
                return InstallMsi(customFolder, path, logFile , wait, isUpgrade, runas);
            }

            if (extension == ".msp")
            {
                return InstallMsiPatch(path, wait, runas);
            }
            throw new Exception("Unknown installation " + extension);
        }

        /// <summary>
        /// A null CustomInstaller counts as invalid, so callers may pass null.
        /// </summary>
        private static bool IsValid(CustomInstaller custom)
        {
            if (custom == null)
            {
                return false;
            }
            return custom.IsValid;
        }
    }
}
