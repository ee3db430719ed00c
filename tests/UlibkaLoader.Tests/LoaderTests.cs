/*
 * These tests check that the built loader installs, updates and starts an app from HTTP servers on
 * 127.0.0.1. xUnit makes a new instance for each test, so each test gets its own temporary home
 * folder and its own served folder holding three files. The loader runs as a child process, with
 * HOME and its list of base URLs set in its environment. A test judges a launch by a marker file
 * that the started program writes into its working folder. Servers are tracked in fields so that
 * Dispose can stop them before it deletes the temporary folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace UlibkaLoader.Tests;

// Runs the built loader under mono, as a user would, against the stand-in server in stubs/.
public sealed class LoaderTests : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries' folder until a folder holds the solution file.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string LoaderExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "UlibkaLoader.exe");
    readonly string _home = Directory.CreateTempSubdirectory().FullName;
    readonly string _served = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> _servers = new();
    HttpListener? _manifestServer;

    /// <summary>
    /// RunLoader removes XDG_DATA_HOME, so the tests expect the install under this path in the
    /// temporary HOME.
    /// </summary>
    string InstallDir => Path.Combine(_home, ".local", "share", "Ulibka");
    string AppDir => Path.Combine(InstallDir, "app");

    public LoaderTests()
    {
        // The launcher is served like any other file, so the loader must download it into AppDir
        // and start it from there.
        File.Copy(Path.Combine(Root, "stubs", "Launcher", "bin", "Debug", "net48", "DotaLauncher.exe"), Path.Combine(_served, "DotaLauncher.exe"));
        File.WriteAllText(Path.Combine(_served, "data.txt"), "one");
        Directory.CreateDirectory(Path.Combine(_served, "sub"));
        File.WriteAllBytes(Path.Combine(_served, "sub", "more.bin"), new byte[] { 1, 2, 3 });
    }

    [Fact]
    public void FreshInstallDownloadsEveryFileCopiesTheLoaderAndStartsTheLauncher()
    {
        RunLoader(StartServer());

        foreach (string file in new[] { "DotaLauncher.exe", "data.txt", "sub/more.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(_served, file)), File.ReadAllBytes(Path.Combine(AppDir, file)));
        // Besides the app files, the loader is expected to copy its own executable into the
        // install folder.
        Assert.Equal(File.ReadAllBytes(LoaderExe), File.ReadAllBytes(Path.Combine(InstallDir, "UlibkaLoader.exe")));
        AssertLaunched();
    }

    [Fact]
    public void UpdateReplacesOnlyTheChangedFileAndDeletesLeftoverParts()
    {
        string url = StartServer();
        RunLoader(url);
        AssertLaunched();
        // Removing the marker makes the second AssertLaunched prove a second launch, not find the
        // first run's file.
        File.Delete(Path.Combine(AppDir, "launched.txt"));
        string upToDate = Path.Combine(AppDir, "sub", "more.bin");
        // A rewrite would give this unchanged file a new time, so if this old stamp survives, the
        // loader skipped the file.
        var stamp = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(upToDate, stamp);
        File.WriteAllText(Path.Combine(AppDir, "data.txt.0badf00d.part"), "left over");
        File.WriteAllText(Path.Combine(_served, "data.txt"), "two");

        RunLoader(url);

        Assert.Equal("two", File.ReadAllText(Path.Combine(AppDir, "data.txt")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(upToDate));
        Assert.Empty(Directory.GetFiles(AppDir, "*.part", SearchOption.AllDirectories));
        AssertLaunched();
    }

    [Fact]
    public void MirrorServesTheUpdateWhenTheMainServerIsDown()
    {
        // The base URLs are separated by a space. Nothing listens on the first one, so the update
        // has to come from the second.
        RunLoader(ClosedUrl() + " " + StartServer());

        Assert.Equal("one", File.ReadAllText(Path.Combine(AppDir, "data.txt")));
        AssertLaunched();
    }

    [Fact]
    public void FailedUpdateStartsTheInstalledLauncherAndWritesNothingOutsideTheAppFolder()
    {
        Directory.CreateDirectory(AppDir);
        File.Copy(Path.Combine(_served, "DotaLauncher.exe"), Path.Combine(AppDir, "DotaLauncher.exe"));

        RunLoader(ClosedUrl());
        AssertLaunched();
        File.Delete(Path.Combine(AppDir, "launched.txt"));

        // The path climbs out of the app folder and the hash does not match the content. The
        // loader must still start the installed launcher.
        RunLoader(ServeManifest("{\"files\":[{\"path\":\"../outside.txt\",\"url\":\"/files/outside.txt\",\"sha256\":\"00\",\"size\":3}]}"));
        AssertLaunched();
        // The only entry allowed is the app folder: no outside.txt and no copy of the loader.
        Assert.Equal(new[] { AppDir }, Directory.GetFileSystemEntries(InstallDir));
    }

    void RunLoader(string baseUrls)
    {
        // UseShellExecute must be false for psi.Environment to reach the child process.
        var psi = new ProcessStartInfo("mono", LoaderExe) { UseShellExecute = false };
        psi.Environment["HOME"] = _home;
        psi.Environment["ULIBKA_BASE_URLS"] = baseUrls;
        psi.Environment.Remove("XDG_DATA_HOME");
        using var loader = Process.Start(psi)!;
        bool exited = loader.WaitForExit(60_000);
        // On timeout the whole process tree is killed before the assert fails, so a hung loader
        // does not outlive the test.
        if (!exited) loader.Kill(true);
        Assert.True(exited, "the loader did not close");
    }

    void AssertLaunched()
    {
        string marker = Path.Combine(AppDir, "launched.txt");
        // Polls at most 150 times with 200 ms between checks, about 30 s, until the file exists
        // and is non-empty. The launcher may still be starting or writing after the loader exits.
        // If the file never appears, ReadAllText throws and the test fails.
        for (int i = 0; i < 150 && !(File.Exists(marker) && new FileInfo(marker).Length > 0); i++) Thread.Sleep(200);
        // Trim drops the newline the launcher writes after its folder.
        Assert.Equal(AppDir, File.ReadAllText(marker).Trim());
    }

    string StartServer()
    {
        int port = FreePort();
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Root, "stubs", "UpdateServer", "bin", "Debug", "net10.0", "UpdateServer.dll"));
        psi.ArgumentList.Add(port.ToString());
        psi.ArgumentList.Add(_served);
        var server = Process.Start(psi)!;
        _servers.Add(server);
        // The server prints its first line after listener.Start, so reading that line here keeps
        // the loader from running before the port is open.
        server.StandardOutput.ReadLine();
        return "http://127.0.0.1:" + port;
    }

    string ServeManifest(string json)
    {
        string url = "http://127.0.0.1:" + FreePort();
        var listener = _manifestServer = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        // Every request gets the same JSON, whatever its path.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        return url;
    }

    /// <summary>
    /// Nothing listens on this port, so connections to it are refused.
    /// </summary>
    static string ClosedUrl() => "http://127.0.0.1:" + FreePort();

    static int FreePort()
    {
        // Port 0 lets the system choose a free port. The port is released at once and reused
        // later, so it is only free at the moment of this check.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "UlibkaLoader.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        // The server processes are stopped before the served folder they read from is deleted.
        foreach (var server in _servers) server.Kill(true);
        _manifestServer?.Stop();
        Directory.Delete(_home, true);
        Directory.Delete(_served, true);
    }
}
