/*
 * Installs the app for the current user by picking an install folder, reading a JSON version
 * manifest over HTTP and choosing a download for the OS architecture and for whether a .NET 10
 * desktop runtime is present. The chosen ZIP is streamed to the temp folder and extracted into the
 * install folder. Afterwards the installer adds a desktop shortcut through a generated PowerShell
 * script and an uninstall entry under the current user's registry hive, then starts the app.
 * Failures fetching the manifest, finding a URL, downloading or extracting stop with exit code 1
 * after waiting for Enter, while shortcut and registry failures are reported and skipped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;

namespace OTBReviewer.Updater;

internal partial class Program
{
    private static async Task<int> RunInstallerMode()
    {
        Console.WriteLine("========================================");
        Console.WriteLine("        OTB Reviewer Installer          ");
        Console.WriteLine("========================================");
        Console.WriteLine();

        // Determine target directory
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // If the app's executable sits beside the updater, the install happens in place; otherwise
        // it goes to Programs\OTBReviewer under local app data.
        bool isPackagedBuild = File.Exists(Path.Combine(baseDir, "OTBReviewer.exe"));

        string targetDir;
        if (isPackagedBuild)
        {
            targetDir = baseDir;
        }
        else
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            targetDir = Path.Combine(localAppData, "Programs", "OTBReviewer");
        }

        Console.WriteLine($"Install location: {targetDir}");
        Console.WriteLine();

        Console.Write("Press Enter to continue, or close this window to cancel...");
        // Pauses until Enter; the same pause precedes each error return so the window stays open
        // long enough to read the message.
        Console.ReadLine();

        Console.WriteLine("Fetching latest version info...");
        // The OTBREVIEWER_VERSION_URL environment variable, when set, replaces the built-in
        // manifest address.
        string versionUrl = Environment.GetEnvironmentVariable("OTBREVIEWER_VERSION_URL") ?? "https://updates.example/otbreviewer/version.json";

        using (var http = new HttpClient())
        {
            string versionJson;
            try
            {
                versionJson = await http.GetStringAsync(versionUrl);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"\nFailed to fetch version info: {ex.Message}");
                Console.ReadLine();
                return 1;
            }

            // Case-insensitive matching lets the JSON keys differ in case from the VersionManifest
            // properties; Deserialize returns null for a JSON null literal, and a malformed
            // document throws and reaches Main's handler.
            var manifest = JsonSerializer.Deserialize<VersionManifest>(versionJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (manifest == null)
            {
                Console.Error.WriteLine("\nInvalid version manifest received from server.");
                Console.ReadLine();
                return 1;
            }

            // Detect architecture
            bool isArm64 = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64;

            // Check if .NET 10 Desktop Runtime is installed
            bool hasDotNet = IsDotNet10DesktopRuntimeInstalled();

            // Framework-dependent (FD) URLs are taken when the runtime was found and
            // self-contained (SC) URLs otherwise; any OS architecture other than Arm64 is treated
            // as x64 in this choice.
            if (hasDotNet)
            {
                Console.WriteLine("Found .NET 10 Desktop Runtime. Will download the smaller, framework-dependent version.");
            }
            else
            {
                Console.WriteLine("Did not find .NET 10 Desktop Runtime. Will download the full, self-contained version.");
            }

            // Pick the correct ZIP URL from the manifest
            string? downloadUrl = isArm64
                ? (hasDotNet ? manifest.Arm64_FD : manifest.Arm64_SC)
                : (hasDotNet ? manifest.X64_FD : manifest.X64_SC);

            // Fallbacks for safety
            if (string.IsNullOrEmpty(downloadUrl))
            {
                // Used when the specific URL is empty, e.g. an Arm64 machine with the runtime
                // tries Arm64_FD first and then Arm64.
                downloadUrl = isArm64 ? manifest.Arm64 : manifest.X64;
            }

            if (string.IsNullOrEmpty(downloadUrl))
            {
                Console.Error.WriteLine("\nNo download URL found for your system architecture.");
                Console.ReadLine();
                return 1;
            }

            Console.WriteLine($"\nDownloading version {manifest.Version}...");
            // The version string becomes part of the temp file name, and FileMode.Create replaces
            // any existing file of that name.
            string tempZip = Path.Combine(Path.GetTempPath(), $"OTBReviewer-{manifest.Version}.zip");

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in 8192-byte chunks instead of being held in memory.
                using (var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    // Without a Content-Length header the total is -1 and no progress is shown.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1;
                    await using (var contentStream = await response.Content.ReadAsStreamAsync())
                    await using (var fileStream = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] buffer = new byte[8192];
                        long bytesRead = 0;
                        int read;
                        int lastReportedProgress = -1;

                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            bytesRead += read;

                            if (totalBytes > 0)
                            {
                                // Example: 4,915,200 of 12,288,000 bytes gives 40, which is
                                // printed once, while 41 to 49 are skipped; a multiple of ten
                                // passed over within a single read is never printed.
                                int progress = (int)((bytesRead * 100) / totalBytes);
                                if (progress != lastReportedProgress && progress % 10 == 0)
                                {
                                    // The carriage return moves back to the line start so each
                                    // report overwrites the last, and the trailing spaces clear
                                    // leftover characters.
                                    Console.Write($"\rProgress: {progress}%   ");
                                    lastReportedProgress = progress;
                                }
                            }
                        }
                        Console.WriteLine("\nDownload complete.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"\nDownload failed: {ex.Message}");
                Console.ReadLine();
                return 1;
            }

            // Extract
            Console.WriteLine("Extracting files...");
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Files at matching paths are overwritten; the temp ZIP is deleted only after
                // extraction succeeds, so a failed extraction leaves it in the temp folder.
                ZipFile.ExtractToDirectory(tempZip, targetDir, true);
                File.Delete(tempZip);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"\nExtraction failed: {ex.Message}");
                Console.ReadLine();
                return 1;
            }

            // Create Shortcuts
            Console.WriteLine("Creating desktop shortcut...");
            try
            {
                CreateDesktopShortcut(targetDir);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nFailed to create shortcut: {ex.Message} (Continuing anyway...)");
            }

            // Register Uninstaller
            Console.WriteLine("Registering uninstaller...");
            try
            {
                // The uninstall entry records the manifest's version string.
                CreateRegistryKeys(targetDir, manifest.Version);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nFailed to register uninstaller: {ex.Message} (Continuing anyway...)");
            }

            // Launch App
            string exePath = Path.Combine(targetDir, "OTBReviewer.exe");
            if (File.Exists(exePath))
            {
                Console.WriteLine("\nInstallation complete! Launching OTB Reviewer...");
                // The one-second pause leaves the completion message on screen before the app
                // starts.
                System.Threading.Thread.Sleep(1000);
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
            }
            else
            {
                Console.Error.WriteLine("\nInstallation complete, but OTBReviewer.exe was not found.");
                Console.ReadLine();
            }

            return 0;
        }
    }

    /// <summary>
    /// Writes a PowerShell script that uses the WScript.Shell COM object to save a desktop shortcut
    /// to the app's executable, then runs it without a window; the icon falls back to the
    /// executable when Assets\icon.ico is missing.
    /// </summary>
    private static void CreateDesktopShortcut(string targetDir)
    {
        string exePath = Path.Combine(targetDir, "OTBReviewer.exe");
        string iconPath = Path.Combine(targetDir, "Assets", "icon.ico");
        if (!File.Exists(iconPath)) iconPath = exePath;
        string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "OTB Reviewer.lnk");

        // Each path sits in a single-quoted PowerShell string, so only quotes need escaping and
        // characters such as $ stay literal.
        string powerShellScript = $@"
$WshShell = New-Object -comObject WScript.Shell
$Shortcut = $WshShell.CreateShortcut('{EscapeForPowerShell(shortcutPath)}')
$Shortcut.TargetPath = '{EscapeForPowerShell(exePath)}'
$Shortcut.WorkingDirectory = '{EscapeForPowerShell(targetDir)}'
$Shortcut.IconLocation = '{EscapeForPowerShell(iconPath)}'
$Shortcut.Save()
";
        // The script name is fixed, so each run overwrites any script an earlier run left behind.
        string scriptPath = Path.Combine(Path.GetTempPath(), "create_shortcut.ps1");
        File.WriteAllText(scriptPath, powerShellScript);

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-ExecutionPolicy Bypass -NoProfile -NonInteractive -File \"{scriptPath}\"",
            CreateNoWindow = true,
            UseShellExecute = false
        };
        // A shell still running after five seconds still has the script to read: leave it in temp
        if (Process.Start(startInfo)?.WaitForExit(5000) != false)
        {
            // Reached when the shell exited within five seconds, and also when Process.Start
            // returned null, since null != false holds.
            try { File.Delete(scriptPath); } catch { }
        }
    }

    private static string EscapeForPowerShell(string value)
    {
        // Single-quoted PowerShell strings escape a quote by doubling it
        return value.Replace("'", "''");
    }

    /// <summary>
    /// Writes an Add/Remove Programs entry under the current user's Uninstall key; CreateSubKey
    /// opens the key if it already exists, so reinstalling overwrites its values.
    /// </summary>
    private static void CreateRegistryKeys(string targetDir, string version)
    {
        string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OTBReviewer";
        using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            if (key == null) return;

            string exePath = Path.Combine(targetDir, "OTBReviewer.exe");
            string updaterPath = Path.Combine(targetDir, "OTBReviewer.Updater.exe");
            string iconPath = Path.Combine(targetDir, "Assets", "icon.ico");
            if (!File.Exists(iconPath)) iconPath = exePath;

            key.SetValue("DisplayName", "OTB Reviewer");
            key.SetValue("DisplayIcon", iconPath);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Maple Lane Studio");
            key.SetValue("InstallLocation", targetDir);
            // Runs the updater with --uninstall, which Main routes to RunUninstallMode; the quotes
            // keep a path with spaces as one program name.
            key.SetValue("UninstallString", $"\"{updaterPath}\" --uninstall");
            key.SetValue("HelpLink", "https://updates.example/otbreviewer/");
            // Setting NoModify and NoRepair to 1 hides the Modify and Repair options for this
            // entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Looks for a version folder starting with 10.0. under the desktop runtime's shared folder,
    /// e.g. 10.0.2 matches and 9.0.5 does not; any error while listing folders counts as not
    /// installed.
    /// </summary>
    private static bool IsDotNet10DesktopRuntimeInstalled()
    {
        string programFiles = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        string desktopRuntimeDir = Path.Combine(programFiles, "dotnet", "shared", "Microsoft.WindowsDesktop.App");

        if (!Directory.Exists(desktopRuntimeDir))
        {
            return false;
        }

        try
        {
            var versions = Directory.GetDirectories(desktopRuntimeDir);
            foreach (var dir in versions)
            {
                string dirName = Path.GetFileName(dir);
                if (dirName.StartsWith("10.0."))
                {
                    return true;
                }
            }
        }
        catch { }

        return false;
    }
}
