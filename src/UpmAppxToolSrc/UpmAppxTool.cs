/*
 * Reads manifest paths stored as values under a per-user registry key and registers each one with
 * the Windows PackageManager, logging progress to a file in the user's temp folder. Main drives
 * the flow. InitLog must run first so that AppendLogLine has a path. GetAppxFromReg then collects
 * the paths, and RegisterPackageByUri handles each one synchronously. When a registration fails
 * and its path contains the MSTEAMS marker, Main looks up a replacement manifest in the
 * machine-wide AppxAllUserStore and registers that instead. The static tempLogPath is the only
 * shared state, and failures are logged and swallowed, so the process returns 0.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Windows.Management.Deployment;

internal class UpmAppxTool
{
    /*
     * The application registers provisioned apps for the current user
     */

    private static int processID = System.Diagnostics.Process.GetCurrentProcess().Id;
    private const string APP_NAME = "UpmAppxTool";
    private const string LOG_FILE_NAME = "UpmAppxTool.log";
    /// <summary>
    /// Matched case-insensitively against both manifest paths and AppxAllUserStore subkey names to
    /// decide when the fallback applies.
    /// </summary>
    private const string MSTEAMS = "MSTeams";

    /// <summary>
    /// Assigned by InitLog; while it is null or empty, AppendLogLine writes nothing.
    /// </summary>
    private static string tempLogPath;

    public static int Main(string[] args)
    {
        InitLog();
        AppendLogLine("Start...");

        List<String> manifestPathList = GetAppxFromReg();
        foreach (String path in manifestPathList)
        {
            // rc is 1 on error, unknown status or exception, and 0 on success or cancellation, so
            // a canceled registration never triggers the fallback.
            int rc = RegisterPackageByUri(path);
            if ((rc != 0) && (path.IndexOf(MSTEAMS, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // For the MSTeams store appxmanifest.xml could be updated (property /Package/Applications/Application/Extensions/TeamImmersiveCoexistence/Version)
                // but the original file can still be registered
                // So try to recover from ´0x80263002 - APPX_E_PACKAGE_NOT_REGISTERED´ by using a updated appxmanifest.xml if found
                String updatedPath = GetNewTeamsManifestFromAppxAllUserStore();
                if(updatedPath != null)
                {
                    // The fallback's return code is not checked, so its outcome appears only in
                    // the log.
                    RegisterPackageByUri(updatedPath);
                }
            }
        }


        AppendLogLine("End");

        return 0;
    }

    private static void InitLog()
    {
        try
        {
            // Log to User's Temp folder
            tempLogPath = Path.Combine(Path.GetTempPath(), LOG_FILE_NAME);
            // Caps growth by deleting the log once it exceeds 10 * 1024 * 1024 = 10,485,760 bytes;
            // the next append creates a fresh file.
            if (File.Exists(tempLogPath) && (new FileInfo(tempLogPath).Length > (10 * 1024 * 1024)))
            {
                File.Delete(tempLogPath);
            }
        }
        catch (Exception)
        {

        }
    }

    private static void AppendLogLine(string logMessage)
    {
        // Covers InitLog failing before it assigned the path, for example if the temp path lookup
        // threw.
        if (string.IsNullOrEmpty(tempLogPath))
        {
            return;
        }

        try
        {
            string currentTimestamp = DateTimeOffset.Now.ToString(@"yyyy-MM-dd HH:mm:ss.fff");
            // Each line is the timestamp, APP_NAME, process id and message joined by colons and
            // ending in CRLF; the file is opened and closed on every call.
            string logLine = $"{currentTimestamp}:{APP_NAME}:{processID}:{logMessage}\r\n";
            File.AppendAllText(tempLogPath, logLine);
        }
        catch (Exception)
        {

        }
    }

    private static List<string> GetAppxFromReg()
    {
        List<string> resultAppxPaths = new List<string>();

        // Opened read-only under HKEY_CURRENT_USER; if the key is missing, OpenSubKey gives null
        // and the method returns an empty list.
        string regKeyAppMgr = @"Software\Obrotro\UserProfileManager\RegUwpApps";

        /*
         * Registry keys are saved in the current user user's registry.
         * Key values are:
         * key name as number,
         * key value is path to manifest file
         */
        try
        {
            using (RegistryKey regKeyUwpApps = Registry.CurrentUser.OpenSubKey(regKeyAppMgr, false))
            {
                if (regKeyUwpApps != null)
                {
                    foreach (String keyname in regKeyUwpApps.GetValueNames())
                    {
                        try
                        {
                            // The as cast turns non-string values, such as DWORD entries, into
                            // null, so they are skipped along with empty strings.
                            string appxpath = regKeyUwpApps.GetValue(keyname) as string;
                            if (string.IsNullOrEmpty(appxpath) == false)
                            {
                                resultAppxPaths.Add(appxpath);
                            }
                        }
                        catch (Exception)
                        {
                            // Swallow and keep going
                        }
                    }

                }
            }
        }
        catch (Exception ex)
        {
            AppendLogLine(string.Format("GetAppxFromReg failed, error message: {0}", ex.Message));
            AppendLogLine(string.Format("Full Stacktrace: {0}", ex.ToString()));
            // swallow and keep going
        }
        // Also runs after an exception, reporting whatever paths were collected before it
        // occurred.
        AppendLogLine(string.Format("Found {0} appx", resultAppxPaths.Count));
        return resultAppxPaths;
    }

    private static int RegisterPackageByUri(string inputPackageUri)
    {
        AppendLogLine(string.Format("RegisterPackageByUri {0}", inputPackageUri));
        int rc = 0;
        try
        {
            // The Uri constructor throws on a malformed or relative path, and the outer catch
            // turns that into rc 1.
            Uri packageUri = new Uri(inputPackageUri);
            PackageManager packageManager = new PackageManager();
            RegisterPackageOptions registerPackageOptions = new RegisterPackageOptions();
            registerPackageOptions.DeveloperMode = false;
            var deploymentOperation = packageManager.RegisterPackageByUriAsync(packageUri, registerPackageOptions);
            

            ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
            // The Completed handler only signals the event, and WaitOne blocks the thread until it
            // fires, which makes the method synchronous.
            deploymentOperation.Completed = (depProgress, status) => opCompletedEvent.Set();

            AppendLogLine(string.Format("Installing package {0}", inputPackageUri));

            AppendLogLine(string.Format($"Waiting for installation to complete..."));
            opCompletedEvent.WaitOne();
            if (deploymentOperation.Status == Windows.Foundation.AsyncStatus.Error)
            {
                // If GetResults throws here, the outer catch still yields rc 1.
                var deploymentResult = deploymentOperation.GetResults();
                AppendLogLine(string.Format("Installation Error: {0}", deploymentOperation.ErrorCode));
                AppendLogLine(string.Format("Detailed Error Text: {0}", deploymentResult.ErrorText));
                rc = 1;
            }
            else if (deploymentOperation.Status == Windows.Foundation.AsyncStatus.Canceled)
            {
                AppendLogLine(string.Format($"Installation Canceled"));
            }
            else if (deploymentOperation.Status == Windows.Foundation.AsyncStatus.Completed)
            {
                AppendLogLine(string.Format("Installation succeeded!"));
            }
            else
            {
                // Any other status reaching this point is treated as a failure.
                rc = 1;
                AppendLogLine(string.Format("Installation status unknown"));
            }
        }
        catch (Exception ex)
        {
            AppendLogLine(string.Format("RegisterPackageByUri failed, error message: {0}", ex.Message));
            AppendLogLine(string.Format("Full Stacktrace: {0}", ex.ToString()));
            rc = 1;
        }
        return rc;
    }

    private static String GetNewTeamsManifestFromAppxAllUserStore()
    {
        const string AppxAllUserStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";

        try
        {
            // Registry64 reads the 64-bit view of HKLM even from a 32-bit process, which would
            // otherwise be redirected to the WOW6432Node copy of SOFTWARE.
            using (RegistryKey regKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey regKeyAppxAllUserStore = regKeyLocalMachine.OpenSubKey(AppxAllUserStore, false))
                {
                    if (regKeyAppxAllUserStore != null)
                    {
                        // The first subkey, in registry enumeration order, whose name contains
                        // MSTEAMS and whose Path is a non-empty string is returned.
                        foreach (String keyname in regKeyAppxAllUserStore.GetSubKeyNames())
                        {
                            if (keyname.IndexOf(MSTEAMS, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                string MSTeamsKeyPath = $"{AppxAllUserStore}\\{keyname}";
                                // If this subkey cannot be opened, calling GetValue on the null
                                // result throws, and the inner catch moves on to the next subkey.
                                using (RegistryKey regKeyPackage = regKeyLocalMachine.OpenSubKey(MSTeamsKeyPath, false))
                                {
                                    try
                                    {
                                        string appxpath = regKeyPackage.GetValue("Path") as string;
                                        if (string.IsNullOrEmpty(appxpath) == false)
                                        {
                                            return appxpath;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Swallow and keep going
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppendLogLine(string.Format("GetNewTeamsManifestFromAppxAllUserStore failed, error message: {0}", ex.Message));
            AppendLogLine(string.Format("Full Stacktrace: {0}", ex.ToString()));
            // swallow and keep going
        }
        // null means either no match or a failed lookup, and in both cases Main skips the fallback
        // registration.
        return null;
    }
}
