/*
 * Tests the update mode: the updater gets --zip and --target, optionally --pid and --relaunch, and
 * replaces the target folder's files with the zip's contents. They check which files remain, that
 * the zip and the target_backup folder are gone, and that a bad zip leaves the original files in
 * place.
 */
using System.Diagnostics;

namespace OTBReviewer.Updater.Tests;

public class UpdateTests
{
    [Fact]
    public void GoodUpdateReplacesFilesKeepsLogsAndRelaunches()
    {
        using var box = new Sandbox();
        string target = Path.Combine(box.Root, "app");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "app.log"), "log");
        File.WriteAllText(Path.Combine(target, "old.txt"), "old");
        File.WriteAllText(Path.Combine(target, "OTBReviewer.exe"), "old build");
        string zip = box.Zip("update.zip", ("OTBReviewer.exe", Sandbox.AppScript), ("new.txt", "new"));
        // A short-lived process whose id is passed as --pid; the HasExited check below shows the
        // updater waited for it.
        using var app = Process.Start("sleep", "1");

        var (code, _, err) = box.Run(Sandbox.PublishedUpdater, "", null, "--pid", app.Id.ToString(),
            "--zip", zip, "--target", target, "--relaunch", Path.Combine(target, "OTBReviewer.exe"));

        Assert.True(app.HasExited);
        Assert.Equal(0, code);
        Assert.Equal("", err);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "new.txt")));
        // app.log surviving while old.txt is gone shows logs are kept but other old files are not.
        Assert.Equal("log", File.ReadAllText(Path.Combine(target, "app.log")));
        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.False(File.Exists(zip));
        Assert.False(Directory.Exists(target + "_backup"));
        Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(target, "started"))));
    }

    [Theory]
    [InlineData("--zip")]
    [InlineData("--target")]
    public void MissingZipOrTargetPrintsUsage(string given)
    {
        using var box = new Sandbox();

        // Only one of --zip and --target is given, with the sandbox root as its value, so the
        // required pair is incomplete.
        var (code, _, err) = box.Run(Sandbox.PublishedUpdater, "", null, given, box.Root);

        Assert.Equal(1, code);
        Assert.Contains("Usage: OTBReviewer.Updater --pid <PID> --zip <path> --target <dir> --relaunch <exe>", err);
    }

    [Fact]
    public void BrokenZipRestoresTheBackup()
    {
        using var box = new Sandbox();
        string target = Path.Combine(box.Root, "app");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "OTBReviewer.exe"), "current build");
        string zip = Path.Combine(box.Root, "update.zip");
        // A text file with a .zip name makes extraction fail after the backup has been taken.
        File.WriteAllText(zip, "not a zip");

        var (code, _, err) = box.Run(Sandbox.PublishedUpdater, "", null, "--zip", zip, "--target", target);

        Assert.Equal(1, code);
        Assert.Contains("Backup restored.", err);
        // The target must hold exactly the original file, so nothing partly extracted is left
        // behind.
        Assert.Equal(["OTBReviewer.exe"], Directory.GetFiles(target).Select(Path.GetFileName));
        Assert.Equal("current build", File.ReadAllText(Path.Combine(target, "OTBReviewer.exe")));
        Assert.False(Directory.Exists(target + "_backup"));
    }
}
