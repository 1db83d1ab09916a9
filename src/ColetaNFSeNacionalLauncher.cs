using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class ColetaNFSeNacionalLauncher
{
    /// <summary>
    /// Falls back to the domain base directory when the executable path gives no directory; the
    /// Python interpreters, the server script and the icon are all resolved from here.
    /// </summary>
    private static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory;
    private const string RootDir = @"C:\API NFSe Nacional";
    private const string Url = "http://127.0.0.1:8765";
    /// <summary>
    /// A health response must contain this exact text for the running server to be treated as
    /// current; any other ok server is stopped and replaced.
    /// </summary>
    private const string AppBuild = "2026.06.07.1310";
    private static readonly string LogDir = Path.Combine(RootDir, "Logs");
    private static readonly string LauncherLog = Path.Combine(LogDir, "launcher.log");

    /// <summary>
    /// WinForms and WebView2 need the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Server startup runs before the message loop, so the process can block with no window for
        // about a minute; any exception from it lands in the catch below, and the app exits with
        // 1.
        try
        {
            WriteLog("Abrindo Coleta NFS-e em janela WebView2. AppDir=" + AppDir);
            StartServerIfNeeded();
            Application.Run(new MainForm());
            // This is 0 unless InitializeWebViewAsync sets it to 1 after a WebView2 failure.
            return Environment.ExitCode;
        }
        catch (Exception ex)
        {
            WriteLog("ERRO: " + ex);
            MessageBox.Show("Nao consegui abrir o Coleta NFS-e Nacional.\n\n" + ex.Message, "Coleta NFS-e Nacional", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Creates the log folder on every call, so logging works on a first run; an IO exception here
    /// is not caught and reaches the caller.
    /// </summary>
    private static void WriteLog(string message)
    {
        Directory.CreateDirectory(LogDir);
        File.AppendAllText(LauncherLog, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine);
    }

    /// <summary>
    /// Returns the raw body of the health endpoint, or an empty string on any failure such as a
    /// refused connection or an HTTP error, so callers see "not running" instead of an exception.
    /// </summary>
    private static string AppStatusJson()
    {
        try
        {
            using (var webClient = new WebClient())
            {
                webClient.Headers.Add("User-Agent", "ColetaNfseLauncher/1.0");
                return webClient.DownloadString(Url + "/api/health");
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static bool IsExpectedServerRunning()
    {
        var status = AppStatusJson();
        // Plain text search accepts the ok flag with or without a space after the colon; an empty
        // string from a failed request fails both checks.
        if (!status.Contains("\"ok\": true") && !status.Contains("\"ok\":true"))
        {
            return false;
        }
        // A healthy server whose body lacks the build text does not count as expected, and this
        // drives the restart branch in StartServerIfNeeded.
        return status.Contains(AppBuild);
    }

    private static bool IsAnyServerRunning()
    {
        var status = AppStatusJson();
        return status.Contains("\"ok\": true") || status.Contains("\"ok\":true");
    }

    private static void StartServerIfNeeded()
    {
        if (IsExpectedServerRunning())
        {
            WriteLog("Servidor local ja estava respondendo. Build=" + AppBuild);
            return;
        }

        // Reaching here with an ok server means a different build is answering, so it is stopped
        // before a new one starts.
        if (IsAnyServerRunning())
        {
            WriteLog("Servidor local em build antigo. Reiniciando para build " + AppBuild + ".");
            StopServerOnPort(8765);
        }

        // Checked again after stopping, so the launch is skipped if the expected build is
        // answering by now.
        if (IsExpectedServerRunning())
        {
            return;
        }

        // Four interpreters are tried in order: virtualenv pythonw, virtualenv python, Python312
        // pythonw, then Python312 python, so the windowless pythonw variants come first; if none
        // exists, the exception reports the last path tried.
        var python = Path.Combine(AppDir, ".venv", "Scripts", "pythonw.exe");
        if (!File.Exists(python))
        {
            python = Path.Combine(AppDir, ".venv", "Scripts", "python.exe");
        }
        if (!File.Exists(python))
        {
            python = Path.Combine(AppDir, "Python312", "pythonw.exe");
        }
        if (!File.Exists(python))
        {
            python = Path.Combine(AppDir, "Python312", "python.exe");
        }
        if (!File.Exists(python))
        {
            throw new FileNotFoundException("Python local nao encontrado. Reinstale o aplicativo.", python);
        }

        var server = Path.Combine(AppDir, "nfse_app_server.py");
        if (!File.Exists(server))
        {
            throw new FileNotFoundException("Servidor local nao encontrado. Reinstale o aplicativo.", server);
        }

        WriteLog("Iniciando servidor local: " + server);
        // Both outputs are redirected so they can be pumped into log files; each pipe needs a
        // reader, or a chatty server could block once its buffer fills.
        var startInfo = new ProcessStartInfo
        {
            FileName = python,
            Arguments = Quote(server),
            WorkingDirectory = AppDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var process = Process.Start(startInfo);
        if (process == null)
        {
            throw new InvalidOperationException("Nao consegui iniciar o servidor local.");
        }
        // One background task per stream drains it until the server closes it; the launcher never
        // waits on these tasks.
        System.Threading.Tasks.Task.Run(() => PumpStream(process.StandardOutput, Path.Combine(LogDir, "server.out.log")));
        System.Threading.Tasks.Task.Run(() => PumpStream(process.StandardError, Path.Combine(LogDir, "server.err.log")));

        // Polls once a second for up to 60 attempts; only a response carrying the expected build
        // ends the wait early.
        for (int i = 0; i < 60; i++)
        {
            Thread.Sleep(1000);
            if (IsExpectedServerRunning())
            {
                WriteLog("Servidor local iniciado. Build=" + AppBuild + ".");
                return;
            }
        }

        throw new TimeoutException("Servidor local nao iniciou em 60 segundos. Veja a pasta de logs.");
    }

    /// <summary>
    /// Appends and flushes each line at once, so the logs can be read while the server runs;
    /// FileShare.ReadWrite lets other programs open the file meanwhile. Reading stops at end of
    /// stream, and any error ends the pumping without a message.
    /// </summary>
    private static void PumpStream(StreamReader reader, string target)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? LogDir);
            using (var writer = new StreamWriter(new FileStream(target, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    writer.WriteLine(line);
                    writer.Flush();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Force-kills every PID listening on the port together with its child processes, waiting up to
    /// 5 seconds for each; it then polls health every 500 ms for up to 10 seconds until nothing
    /// answers ok, and returns after that even if a server still answers.
    /// </summary>
    private static void StopServerOnPort(int port)
    {
        foreach (var pid in PidsListeningOnPort(port))
        {
            try
            {
                WriteLog("Encerrando servidor antigo na porta " + port + ". PID=" + pid);
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "taskkill.exe",
                    Arguments = "/PID " + pid + " /F /T",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (process != null)
                {
                    process.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
            }
        }

        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(500);
            if (!IsAnyServerRunning())
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns an empty array when netstat cannot start or anything throws.
    /// </summary>
    private static int[] PidsListeningOnPort(int port)
    {
        var pids = new System.Collections.Generic.List<int>();
        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netstat.exe",
                Arguments = "-ano -p tcp",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (process == null)
            {
                return pids.ToArray();
            }
            // Output is read to the end before waiting, so netstat cannot stall on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(8000);

            // Matches only TCP listening rows whose local port is exactly the given one; IPv4 and
            // bracketed IPv6 addresses both end in ":port". A listening row is told by its remote
            // port 0, as netstat translates the state word into the display language. Duplicate
            // PIDs from several rows are removed.
            foreach (Match match in Regex.Matches(output, "^\\s*TCP\\s+\\S+:" + port + "\\s+\\S+:0\\s+.*?(\\d+)\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                int pid;
                if (int.TryParse(match.Groups[1].Value, out pid) && !pids.Contains(pid))
                {
                    pids.Add(pid);
                }
            }
        }
        catch (Exception)
        {
        }
        return pids.ToArray();
    }

    /// <summary>
    /// Inner quotes are escaped with a backslash so that a path containing spaces reaches Python as
    /// one argument; for example C:\A B\s.py becomes "C:\A B\s.py".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Shows a centered loading label until WebView2 is ready, then swaps the label for the web
    /// view.
    /// </summary>
    private sealed class MainForm : Form
    {
        private readonly WebView2 webView;
        private readonly Label loadingLabel;

        public MainForm()
        {
            webView = new WebView2();
            loadingLabel = new Label();

            Text = "Coleta NFS-e Nacional";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1040, 680);
            Size = new Size(1360, 820);
            var icon = Path.Combine(AppDir, "nfse_app", "icons", "nfse-nacional.ico");
            if (File.Exists(icon))
            {
                Icon = new Icon(icon);
            }

            loadingLabel.Text = "Abrindo Coleta NFS-e Nacional...";
            loadingLabel.Dock = DockStyle.Fill;
            loadingLabel.TextAlign = ContentAlignment.MiddleCenter;
            loadingLabel.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
            Controls.Add(loadingLabel);

            webView.Dock = DockStyle.Fill;
            webView.Visible = false;
            Controls.Add(webView);
            // Setup waits for Shown so the window and label are already on screen during the slow
            // async WebView2 start; InitializeWebViewAsync catches its own exceptions.
            Shown += async (_, __) => await InitializeWebViewAsync();
        }

        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            try
            {
                // A fixed user-data folder under the root directory keeps cookies and storage
                // across runs.
                string profileDir = Path.Combine(RootDir, "WebViewProfile");
                Directory.CreateDirectory(profileDir);
                var environment = await CoreWebView2Environment.CreateAsync(null, profileDir);
                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // Every new-window request is cancelled; http and https targets open in the
                // default browser through the shell, and other schemes are only logged.
                webView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    args.Handled = true;
                    try
                    {
                        Uri target;
                        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out target)
                            && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                        }
                        else
                        {
                            WriteLog("Link externo ignorado: " + args.Uri);
                        }
                    }
                    catch (Exception)
                    {
                    }
                };
                // The view is shown only once navigation is set, so the label covers the blank
                // control until then.
                webView.Source = new Uri(Url);
                webView.Visible = true;
                loadingLabel.Visible = false;
            }
            catch (Exception ex)
            {
                // A failure while creating the environment or the control is reported, and the
                // form closes with ExitCode 1, which Main then returns.
                WriteLog("ERRO WebView2: " + ex);
                MessageBox.Show("Nao consegui abrir a janela do aplicativo.\n\nVerifique se o Microsoft Edge WebView2 Runtime esta instalado.", "Coleta NFS-e Nacional", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
                Close();
            }
        }
    }
}
