/*
 * Checks that the installed updater run with --uninstall removes the install folder, the Desktop
 * shortcut and the registry key folder only when the answer on stdin is "y".
 */
namespace OTBReviewer.Updater.Tests;

public class UninstallTests
{
    [Theory]
    [InlineData("n\n", false)]
    [InlineData("y\n", true)]
    public void RemovesFolderShortcutAndKeyOnlyWhenConfirmed(string answer, bool removed)
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.InstallDir);
        string updater = Path.Combine(box.InstallDir, "OTBReviewer.Updater.exe");
        File.Copy(Sandbox.PublishedUpdater, updater);
        File.WriteAllText(Path.Combine(box.InstallDir, "OTBReviewer.exe"), Sandbox.AppScript);
        File.WriteAllText(box.Shortcut, "TargetPath=" + Path.Combine(box.InstallDir, "OTBReviewer.exe"));
        Directory.CreateDirectory(box.RegistryKey);
        File.WriteAllText(Path.Combine(box.RegistryKey, "DisplayName"), "OTB Reviewer");

        var (code, _, _) = box.Run(updater, answer, null, "--uninstall");

        Assert.Equal(0, code);
        // Polled with WaitFor because removal may finish after the updater process exits.
        bool AllGone() => !Directory.Exists(box.InstallDir) && !File.Exists(box.Shortcut) && !Directory.Exists(box.RegistryKey);
        if (removed)
        {
            Assert.True(Sandbox.WaitFor(AllGone));
        }
        else
        {
            // Waits two seconds before checking, so any late removal would show up.
            Thread.Sleep(2000);
            Assert.True(File.Exists(updater) && File.Exists(box.Shortcut) && Directory.Exists(box.RegistryKey));
        }
    }
}
