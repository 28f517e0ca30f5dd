/*
 * Removes the app in two processes. The first process, started from the install folder, asks the
 * user to confirm, copies its own executable to the temp folder and starts that copy with
 * --uninstall-step2, the folder and its own process ID. The copy waits for the first process to
 * exit so the install folder holds no running executable. It then deletes the folder, the desktop
 * shortcut and the registry uninstall entry the installer wrote.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;

namespace OTBReviewer.Updater;

internal partial class Program
{
    private static int RunUninstallMode()
    {
        // The running updater's own path; its folder is taken as the install folder to delete.
        string? updaterPath = Process.GetCurrentProcess().MainModule?.FileName;
        string? targetDirForUninstall = Path.GetDirectoryName(updaterPath);

        Console.WriteLine("========================================");
        Console.WriteLine("        OTB Reviewer Uninstaller          ");
        Console.WriteLine("========================================");
        Console.WriteLine();
        Console.Write("Are you sure you want to completely remove OTB Reviewer? (y/n): ");
        string? input = Console.ReadLine();
        // Only "y", in any case and with surrounding spaces, proceeds; anything else, including
        // end of input, cancels with exit code 0.
        if (input?.Trim().ToLower() != "y")
        {
            return 0;
        }

        // Copy updater to temp so we can delete the directory safely
        string tempUpdater = Path.Combine(Path.GetTempPath(), $"OTBReviewer_Uninstall_Temp_{Guid.NewGuid()}.exe");
        // If the executable path cannot be read, no copy is launched and nothing is removed.
        if (updaterPath != null)
        {
            File.Copy(updaterPath, tempUpdater, true);

            // Launch the temp updater in "uninstall step 2" mode
            Process.Start(new ProcessStartInfo
            {
                FileName = tempUpdater,
                Arguments = $"--uninstall-step2 --target \"{targetDirForUninstall}\" --pid {Process.GetCurrentProcess().Id}",
                UseShellExecute = true
            });
        }

        return 0;
    }

    private static int RunUninstallStep2(string targetDir, string pidStr)
    {
        // Wait for the launching uninstaller process to exit
        if (int.TryParse(pidStr, out int pid))
        {
            try
            {
                Process proc = Process.GetProcessById(pid);
                // Waits at most 10 seconds; ArgumentException means the process has already
                // exited.
                proc.WaitForExit(10000);
            }
            catch (ArgumentException) { }
        }

        Thread.Sleep(1000);

        // Remove directory
        try
        {
            if (Directory.Exists(targetDir))
            {
                Directory.Delete(targetDir, true);
            }
        }
        catch (Exception ex)
        {
            // Keep the shortcut and the uninstall entry of an install that is still partly there
            Console.Error.WriteLine($"Failed to remove {targetDir}: {ex.Message}");
            return 1;
        }

        // Remove Desktop Icon
        try
        {
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "OTB Reviewer.lnk");
            if (File.Exists(desktopShortcut))
            {
                File.Delete(desktopShortcut);
            }
        }
        catch { }

        // Remove Registry Keys
        try
        {
            string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OTBReviewer";
            // Passing false keeps a missing key from raising an error.
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
        }
        catch { }

        return 0;
    }
}
