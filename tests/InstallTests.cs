/*
 * Tests for first-time installs run the published updater against a local FileServer that hands
 * out a version manifest and its zip packages. Each package holds a shell-script OTBReviewer.exe
 * and a package.txt naming its manifest entry, so a test can read package.txt from the install
 * folder to see which entry was chosen. Results are checked through the Sandbox paths: the install
 * folder, the Desktop shortcut file and the per-value files under the registry key folder.
 */
using System.Runtime.InteropServices;

namespace OTBReviewer.Updater.Tests;

public class InstallTests
{
    /// <summary>
    /// Any OS architecture other than Arm64, x86 included, maps to "X64", which is also the
    /// manifest key prefix the tests expect.
    /// </summary>
    private static readonly string Arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "Arm64" : "X64";

    // Serves a manifest naming one package per entry; each package says in package.txt which it is.
    private static FileServer ServeRelease(Sandbox box, params string[] entries)
    {
        var server = new FileServer();
        var manifest = new Dictionary<string, string> { ["Version"] = "2.5.0" };
        foreach (string entry in entries)
        {
            // Each manifest key maps to its own zip URL, e.g. entry "X64_SC" gives server.Url +
            // "X64_SC.zip".
            manifest[entry] = server.Url + entry + ".zip";
            string zip = box.Zip(entry + ".zip", ("OTBReviewer.exe", Sandbox.AppScript), ("package.txt", entry));
            server.Add(entry + ".zip", File.ReadAllBytes(zip));
        }
        server.Add("version.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest));
        return server;
    }

    [Fact]
    public void InstallsShortcutRegistryAndStartsTheApp()
    {
        using var box = new Sandbox();
        using var server = ServeRelease(box, Arch + "_SC");

        // The single newline on stdin answers whatever the updater reads from the console, so the
        // run never waits for input.
        var (code, output, err) = box.Run(Sandbox.PublishedUpdater, "\n", server.Url + "version.json");

        Assert.Equal(0, code);
        Assert.DoesNotContain("Failed", output + err);
        Assert.Equal(Arch + "_SC", File.ReadAllText(Path.Combine(box.InstallDir, "package.txt")));
        // AppScript touches "started" beside itself, so the file appearing shows the installed app
        // was launched; it is polled because the launch can finish after the updater exits.
        Assert.True(Sandbox.WaitFor(() => File.Exists(Path.Combine(box.InstallDir, "started"))));
        Assert.Contains($"TargetPath={Path.Combine(box.InstallDir, "OTBReviewer.exe")}", File.ReadAllLines(box.Shortcut));
        Assert.Equal("2.5.0", File.ReadAllText(Path.Combine(box.RegistryKey, "DisplayVersion")));
        Assert.Equal($"\"{Path.Combine(box.InstallDir, "OTBReviewer.Updater.exe")}\" --uninstall",
            File.ReadAllText(Path.Combine(box.RegistryKey, "UninstallString")));
    }

    [Theory]
    [InlineData(true, "_FD")]
    [InlineData(false, "_SC")]
    [InlineData(true, "")]
    public void PicksThePackageForArchitectureAndRuntime(bool desktopRuntime, string expected)
    {
        using var box = new Sandbox();
        if (desktopRuntime)
        {
            // An empty versioned WindowsDesktop.App folder under the sandbox ProgramFiles is what
            // marks a desktop runtime as present here.
            Directory.CreateDirectory(Path.Combine(box.ProgramFiles, "dotnet", "shared", "Microsoft.WindowsDesktop.App", "10.0.3"));
        }
        // With expected == "" only bare architecture entries are served, so the test checks the
        // fallback; e.g. on X64 with the runtime folder, the other rows expect "X64_FD", or
        // "X64_SC" without it.
        using var server = expected == ""
            ? ServeRelease(box, "X64", "Arm64")
            : ServeRelease(box, "X64", "Arm64", "X64_FD", "X64_SC", "Arm64_FD", "Arm64_SC");

        var (code, _, _) = box.Run(Sandbox.PublishedUpdater, "\n", server.Url + "version.json");

        Assert.Equal(0, code);
        Assert.Equal(Arch + expected, File.ReadAllText(Path.Combine(box.InstallDir, "package.txt")));
    }

    [Fact]
    public void FailsWithoutManifestOrPackageForThisArchitecture()
    {
        using var box = new Sandbox();
        // FreePort returns a port that nothing listens on any longer, so fetching the manifest
        // fails outright.
        var (code, _, err) = box.Run(Sandbox.PublishedUpdater, "\n", $"http://127.0.0.1:{FileServer.FreePort()}/version.json");
        Assert.Equal(1, code);
        Assert.Contains("Failed to fetch version info", err);

        // Only the other architecture's package is served, so the manifest has no entry this
        // machine can use.
        using var server = ServeRelease(box, Arch == "X64" ? "Arm64_SC" : "X64_SC");
        (code, _, err) = box.Run(Sandbox.PublishedUpdater, "\n", server.Url + "version.json");
        Assert.Equal(1, code);
        Assert.Contains("No download URL found", err);
        Assert.False(Directory.Exists(box.InstallDir));
    }

    [Fact]
    public void PackagedBuildInstallsIntoItsOwnFolder()
    {
        using var box = new Sandbox();
        string folder = Path.Combine(box.Root, "packaged");
        Directory.CreateDirectory(folder);
        // The updater copied into a folder beside OTBReviewer.exe is expected to install there and
        // leave the default InstallDir uncreated.
        File.Copy(Sandbox.PublishedUpdater, Path.Combine(folder, "OTBReviewer.Updater"));
        Sandbox.WriteFile(Path.Combine(folder, "OTBReviewer.exe"), Sandbox.AppScript);
        using var server = ServeRelease(box, Arch + "_SC");

        var (code, _, _) = box.Run(Path.Combine(folder, "OTBReviewer.Updater"), "\n", server.Url + "version.json");

        Assert.Equal(0, code);
        Assert.Equal(Arch + "_SC", File.ReadAllText(Path.Combine(folder, "package.txt")));
        Assert.False(Directory.Exists(box.InstallDir));
    }
}
