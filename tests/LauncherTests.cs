/*
 * End-to-end tests that start the built launcher under mono and judge it only from outside: its
 * log files, the health endpoint on port 8765, the process listening there, and clicks sent to its
 * window with xdotool. Every process a test starts goes through Start, which sets the working
 * folder, PATH and at most one extra environment variable. Each check is then polled with WaitFor,
 * because the launcher and server come up in the background.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Runs the built launcher as a user does: `mono ColetaNFSeNacionalLauncher.exe` from its AppDir, in a
// fresh working folder, with stubs/ on PATH, and reads what it leaves. Port 8765 is fixed, so the
// tests of this class run one at a time, and each ends the launcher and the server it left, by PID.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The build the launcher is expected to report, checked against both the health response and
    /// its log lines.
    /// </summary>
    private const string Build = "2026.06.07.1310";
    private static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels up from the test output folder is the repository root.
    /// </summary>
    private static readonly string RepoDir = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", ".."));
    // tests/bin/<Configuration>/net48 beside src/bin/<Configuration>/net48.
    private static readonly string LauncherDir = Path.Combine(RepoDir, "src", "bin", new DirectoryInfo(TestDir).Parent.Name, "net48");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string workDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private Process launcher;
    private Process oldServer;

    public void Dispose()
    {
        // The last entry catches a server the launcher started itself, which neither field holds;
        // entries may be null or already exited, hence the check.
        foreach (var process in new[] { launcher, oldServer, ProcessListeningOn8765() })
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        Directory.Delete(workDir, true);
    }

    [Fact]
    public void StartsTheServerAndShowsItsPageInTheWindow()
    {
        LaunchAndWaitForThePage();

        Assert.Contains(Build, Health());
        var log = Log("launcher.log");
        Assert.Contains("Servidor local iniciado. Build=" + Build + ".", log);
        // Every non-empty log line must begin with a bracketed timestamp; the pattern anchors only
        // the start, so a trailing '\r' does not matter.
        Assert.All(log.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), line => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] ", line));
    }

    [Fact]
    public void ReusesACurrentServer()
    {
        oldServer = StartServer(Build);

        Launch(LauncherDir);
        Assert.True(WaitFor(() => Log("launcher.log").Contains("Servidor local ja estava respondendo. Build=" + Build)));
        Assert.DoesNotContain("Iniciando servidor local", Log("launcher.log"));
        // The same PID still listening shows the launcher did not restart the server.
        Assert.Equal(oldServer.Id, ProcessListeningOn8765().Id);
    }

    [Fact]
    public void RestartsAnOutdatedServer()
    {
        oldServer = StartServer("2025.01.01.0000");

        // netstat names the listening state in the display language: ESCUTANDO in Portuguese.
        Launch(LauncherDir, "pt_BR.UTF-8");
        Assert.True(WaitFor(() => Log("launcher.log").Contains("Servidor local iniciado. Build=" + Build + ".")));
        // Ending on Environment.NewLine makes the whole PID match, so PID 12 cannot pass on a line
        // for 123.
        Assert.Contains("Encerrando servidor antigo na porta 8765. PID=" + oldServer.Id + Environment.NewLine, Log("launcher.log"));
        Assert.True(oldServer.HasExited);
        Assert.Contains(Build, Health());
    }

    [Fact]
    public void NewWindowLinksAreCancelledAndOtherSchemesLogged()
    {
        LaunchAndWaitForThePage();

        // The page's first link, mailto:, is on top of the stand-in's window.
        var window = Run("xdotool", "search --name \"^Coleta NFS-e Nacional$\"").Split('\n')[0];
        Assert.True(WaitFor(() =>
        {
            // Coordinates are relative to the window, near its top-left, where the first link
            // sits; the click repeats each second until the window is ready.
            Run("xdotool", "mousemove --window " + window + " 20 8 click 1");
            return Log("launcher.log").Contains("Link externo ignorado: mailto:");
        }));
    }

    [Fact]
    public void FailsWhenTheAppDirHoldsNoPython()
    {
        var appDir = Directory.CreateDirectory(Path.Combine(workDir, "app")).FullName;
        // Only these two files are copied, so the folder lacks the Python that the launcher looks
        // for.
        foreach (var file in new[] { "ColetaNFSeNacionalLauncher.exe", "WebView2.dll" })
        {
            File.Copy(Path.Combine(LauncherDir, file), Path.Combine(appDir, file));
        }

        Launch(appDir);
        // The message box is up then, and Dispose ends the process.
        Assert.True(WaitFor(() => Log("launcher.log").Contains("ERRO: System.IO.FileNotFoundException: Python local nao encontrado")));
    }

    private void LaunchAndWaitForThePage()
    {
        Launch(LauncherDir);
        // The server's error log records request lines, so a GET of / shows the window has fetched
        // the page.
        Assert.True(WaitFor(() => Log("server.err.log").Contains("\"GET / ")));
    }

    private void Launch(string appDir, string language = null)
    {
        // Quotes keep a path with spaces as one argument; a null language leaves LANG as
        // inherited.
        launcher = Start("mono", "\"" + Path.Combine(appDir, "ColetaNFSeNacionalLauncher.exe") + "\"", "LANG", language);
    }

    private Process StartServer(string build)
    {
        var server = Start("python3", "\"" + Path.Combine(RepoDir, "stubs", "nfse_app_server.py") + "\"", "NFSE_APP_BUILD", build);
        // The server is returned only once health reports the requested build.
        Assert.True(WaitFor(() => Health().Contains(build)));
        return server;
    }

    private Process Start(string fileName, string arguments, string variable, string value)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = workDir };
        // stubs comes first, so its commands are found before system ones with the same name.
        startInfo.EnvironmentVariables["PATH"] = Path.Combine(RepoDir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        if (value != null)
        {
            startInfo.EnvironmentVariables[variable] = value;
        }
        return Process.Start(startInfo);
    }

    private static string Run(string fileName, string arguments)
    {
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // Up to 90 tries one second apart, about 90 seconds, returning at the first true.
        for (var i = 0; i < 90; i++)
        {
            if (condition())
            {
                return true;
            }
            Thread.Sleep(1000);
        }
        return false;
    }

    private static string Health()
    {
        try
        {
            using (var webClient = new WebClient())
            {
                return webClient.DownloadString("http://127.0.0.1:8765/api/health");
            }
        }
        catch (WebException)
        {
            // With no server answering, the empty string makes every Contains check fail, so
            // WaitFor keeps polling.
            return "";
        }
    }

    private static Process ProcessListeningOn8765()
    {
        // ss lists listening TCP sockets with numeric ports, their processes and no header,
        // filtered to source port 8765; the first pid= found is used, and none gives null.
        var pid = Regex.Match(Run("ss", "-ltnpH sport = :8765"), @"pid=(\d+)");
        return pid.Success ? Process.GetProcessById(int.Parse(pid.Groups[1].Value)) : null;
    }

    private string Log(string name)
    {
        // On Linux a path beginning with C:\ is not rooted, so Combine keeps it as one folder name
        // inside workDir.
        var path = Path.Combine(workDir, @"C:\API NFSe Nacional", "Logs", name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
