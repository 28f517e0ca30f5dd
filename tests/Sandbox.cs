/*
 * Builds a throwaway home for each test and runs the published updater in it as a child process,
 * with HOME, TMPDIR and ProgramFiles pointing into a temp Root and the repository's stubs folder
 * first on PATH. Run returns the exit code and the captured output once the process ends, while
 * WaitFor polls for files left by processes that outlive it. FileServer serves in-memory files
 * over HTTP on the loopback address. Disposing either type removes what it set up: the sandbox
 * deletes Root and the server stops listening.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace OTBReviewer.Updater.Tests;

// A temp HOME (with .local/share and Desktop), TMPDIR and ProgramFiles for one test, and the
// published updater run in it as a separate process with stubs/ on PATH.
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the test binary's folder, and shared by every
    /// sandbox.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string PublishedUpdater = Path.Combine(RepoRoot, "publish", "OTBReviewer.Updater");

    /// <summary>
    /// A shell script that creates "started" in its own folder, used wherever a test needs an app
    /// that shows it was run.
    /// </summary>
    public const string AppScript = "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n";

    /// <summary>
    /// A new uniquely named temp folder per Sandbox; all other paths are derived from it, so
    /// parallel tests do not collide.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("otbreviewer-test-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string Temp => Path.Combine(Root, "tmp");
    public string ProgramFiles => Path.Combine(Root, "programfiles");
    public string Desktop => Path.Combine(Home, "Desktop");
    public string InstallDir => Path.Combine(Home, ".local", "share", "Programs", "OTBReviewer");
    public string Shortcut => Path.Combine(Desktop, "OTB Reviewer.lnk");
    /// <summary>
    /// Matches the folder layout the registry stub builds under HOME, one file per value.
    /// </summary>
    public string RegistryKey => Path.Combine(Home, ".registry", "HKEY_CURRENT_USER",
        "Software", "Microsoft", "Windows", "CurrentVersion", "Uninstall", "OTBReviewer");

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(ProgramFiles);
    }

    public (int Code, string Out, string Err) Run(string exe, string input, string? versionUrl, params string[] args)
    {
        var startInfo = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["HOME"] = Home;
        startInfo.Environment["TMPDIR"] = Temp;
        startInfo.Environment["ProgramFiles"] = ProgramFiles;
        // Unix ':' separator; stubs comes first so its commands shadow same-named ones on the real
        // PATH.
        startInfo.Environment["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        if (versionUrl != null) startInfo.Environment["OTBREVIEWER_VERSION_URL"] = versionUrl;
        // Removing these makes paths derived from them fall back to HOME, so the child writes only
        // inside the sandbox.
        startInfo.Environment.Remove("XDG_DATA_HOME");
        startInfo.Environment.Remove("XDG_CONFIG_HOME");

        using var process = Process.Start(startInfo)!;
        // Both streams are drained asynchronously before stdin is written, so a child filling an
        // output pipe cannot block while the test is still writing.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing stdin gives the child end-of-file after the supplied input, so a further read
        // returns instead of hanging.
        process.StandardInput.Close();
        if (!process.WaitForExit(60_000))
        {
            // Kills the whole process tree, so children started by a hung updater do not outlive
            // the test.
            process.Kill(true);
            Assert.Fail($"{exe} did not exit within a minute");
        }
        Task.WaitAll([stdout, stderr], 30_000);
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    // Waits a bounded time for what a detached process leaves behind.
    public static bool WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Gives up after 20 seconds, checking every 100 ms.
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    // Writes a file; one whose name ends in .exe is made executable.
    public static void WriteFile(string path, string text)
    {
        File.WriteAllText(path, text);
        // Mode 0b111_101_101 is rwxr-xr-x, which lets the shell-script .exe files run directly.
        if (path.EndsWith(".exe")) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    // A zip of the given files, made as WriteFile makes them.
    public string Zip(string name, params (string Name, string Text)[] files)
    {
        // A fresh folder per call keeps files from different zips apart.
        string folder = Path.Combine(Root, "zip-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        foreach (var (fileName, text) in files)
        {
            WriteFile(Path.Combine(folder, fileName), text);
        }
        string zip = Path.Combine(Root, name);
        ZipFile.CreateFromDirectory(folder, zip);
        return zip;
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a leftover file does not fail a test that already
        // passed.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static string FindRepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "OTBReviewer.Updater.csproj")))
        {
            // GetDirectoryName returns null at the filesystem root, which ends the search with an
            // exception.
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("repository root not found");
        }
        return dir;
    }
}

// Serves files from memory on 127.0.0.1 at a free port until disposed.
internal sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public string Url { get; }

    public FileServer()
    {
        // The probed port is released before HttpListener binds it.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Serve);
    }

    public void Add(string name, byte[] content) => _files[name] = content;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which is how this loop stops.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The leading slash is trimmed so "/version.json" matches the key "version.json" given
            // to Add.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out byte[]? content))
            {
                context.Response.ContentLength64 = content.Length;
                await context.Response.OutputStream.WriteAsync(content);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
