/*
 * Routes the updater's command line to installer, uninstall or update mode, and in update mode
 * replaces an install folder's contents from a ZIP. Update mode first waits for the running app's
 * process to exit. It then moves the current non-log files into a folder named after the target
 * with _backup appended and extracts the archive over the target. Finally it deletes the archive,
 * optionally relaunches the app and removes the backup. An exception reaching Main's handler tries
 * to move backed-up files back into the target and yields exit code 1. Every flag value is read
 * through GetArg, which matches names case-insensitively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OTBReviewer.Updater;

internal partial class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // No arguments at all means the updater was started directly, as by a user, so it runs
            // as the installer.
            if (args.Length == 0)
            {
                return await RunInstallerMode();
            }

            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            {
                return RunUninstallMode();
            }

            // Missing --target or --pid values arrive as empty strings: an empty pid skips step
            // 2's wait and an empty target skips its folder delete.
            if (args.Contains("--uninstall-step2", StringComparer.OrdinalIgnoreCase))
            {
                string targetDirStep2 = GetArg(args, "--target");
                string pidStep2 = GetArg(args, "--pid");
                return RunUninstallStep2(targetDirStep2, pidStep2);
            }

            string pid = GetArg(args, "--pid");
            string zipPath = GetArg(args, "--zip");
            string targetDir = GetArg(args, "--target");
            string relaunch = GetArg(args, "--relaunch");

            // Only --zip and --target are required; --pid and --relaunch may be absent because
            // GetArg returns an empty string for them.
            if (string.IsNullOrEmpty(zipPath) || string.IsNullOrEmpty(targetDir))
            {
                Console.Error.WriteLine("Usage: OTBReviewer.Updater --pid <PID> --zip <path> --target <dir> --relaunch <exe>");
                return 1;
            }

            // 1. Wait for the main process to exit if PID is provided
            if (int.TryParse(pid, out int procId))
            {
                Console.WriteLine($"Waiting for process {procId} to exit...");
                try
                {
                    Process proc = Process.GetProcessById(procId);
                    // Waits at most 30 seconds and then proceeds even if the process is still
                    // running; GetProcessById throws ArgumentException when no process has that
                    // ID, for example because it already exited.
                    proc.WaitForExit(30000);
                }
                catch (ArgumentException) { }
                // The extra second gives the exited app time to release its file handles before
                // files are moved.
                Thread.Sleep(1000);
            }

            // 2. Perform backup and extraction
            Console.WriteLine($"Extracting update to {targetDir}...");
            string backupDir = targetDir + "_backup";
            // A backup left from an earlier run is removed so it cannot mix with this run's files.
            if (Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, true);
            }

            // Move current files to backup instead of deleting them immediately
            // This keeps the app functional if something goes wrong before extraction
            var filesToBackup = Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) // Keep logs
                .ToArray();

            if (filesToBackup.Length > 0)
            {
                Directory.CreateDirectory(backupDir);
                foreach (string file in filesToBackup)
                {
                    // Keeps each file's relative path, e.g. target\Assets\icon.ico goes to
                    // target_backup\Assets\icon.ico.
                    string backupFile = Path.Combine(backupDir, Path.GetRelativePath(targetDir, file));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
                        File.Move(file, backupFile);
                    }
                    catch
                    {
                        // File might be locked or in use - will overwrite in place during extraction
                    }
                }
            }

            // Extract ZIP
            ZipFile.ExtractToDirectory(zipPath, targetDir, true);
            Console.WriteLine("Update extracted successfully.");

            // Clean up ZIP
            try { File.Delete(zipPath); } catch { }

            // 3. Relaunch
            if (!string.IsNullOrEmpty(relaunch) && File.Exists(relaunch))
            {
                Console.WriteLine($"Relaunching {relaunch}...");
                // Runs only when a relaunch path was given and exists; the app is started through
                // the shell and the updater does not wait for it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = relaunch,
                    UseShellExecute = true
                });
            }

            // Clean up backup if everything succeeded
            try
            {
                // Reached only after extraction succeeded; a failure to delete the backup is
                // ignored and leaves the folder in place.
                if (Directory.Exists(backupDir))
                {
                    Directory.Delete(backupDir, true);
                }
            }
            catch { }

            Console.WriteLine("Update complete.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Update failed: {ex}");

            // Basic restore from backup on failure
            string targetDir = GetArg(args, "--target");
            string backupDir = targetDir + "_backup";
            // In installer or uninstall mode there is no --target, so targetDir is empty and no
            // restore is tried.
            if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(backupDir))
            {
                Console.Error.WriteLine("Attempting to restore from backup...");
                try
                {
                    var backupFiles = Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories);
                    foreach (string file in backupFiles)
                    {
                        string targetFile = Path.Combine(targetDir, Path.GetRelativePath(backupDir, file));
                        // Moving with overwrite puts each backed-up file back over whatever
                        // extraction wrote at the same relative path.
                        File.Move(file, targetFile, true);
                    }
                    Directory.Delete(backupDir, true);
                    Console.Error.WriteLine("Backup restored.");
                }
                catch (Exception restoreEx)
                {
                    Console.Error.WriteLine($"Restore failed: {restoreEx.Message}");
                }
            }

            return 1;
        }
    }

    private static string GetArg(string[] args, string name)
    {
        // Stops one short of the end so args[i + 1] is always in range, which means a flag given
        // as the last argument counts as absent: "--pid 42" gives "42", a trailing "--pid" gives
        // "".
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return "";
    }
}
