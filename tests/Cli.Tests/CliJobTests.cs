/*
 * Runs the built AutocamCLI as a child process, the way a user would, and checks its exit codes,
 * its output text and, through ffprobe, the media it writes. Clips is a class fixture: its
 * constructor renders two 2 s clips with audio and one 620 s clip once for all tests, and Dispose
 * deletes the folder. Temp places each test's files inside that folder. Cli merges stdout and
 * stderr into one buffer, tagging their lines "1>" and "2>", and WaitFor polls that buffer. The
 * exit codes checked are 0 for success, 1 for the refused activation, 2 for usage errors, 3 for
 * cancellation and 5 for the licence limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Core.Runtime;

namespace Cli.Tests;

/// <summary>Clips made once with ffmpeg: two short ones with audio (run joined) and one past the 10-minute
/// limit.</summary>
public sealed class Clips : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("cli-tests-").FullName;
    public string A => Path.Combine(Dir, "a.mp4");
    public string B => Path.Combine(Dir, "b.mp4");
    public string Long => Path.Combine(Dir, "long.mp4");

    public Clips()
    {
        // Each WaitForExit makes sure the clip file is complete before any test reads it, and
        // -shortest stops at the shorter of the two 2 s streams.
        CliJobTests.Ffmpeg($"-f lavfi -i testsrc2=size=320x180:rate=10:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest {A}").WaitForExit();
        CliJobTests.Ffmpeg($"-f lavfi -i testsrc=size=320x180:rate=10:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest {B}").WaitForExit();
        // Tiny frames at 1 fps keep a clip past the limit cheap.
        CliJobTests.Ffmpeg($"-f lavfi -i color=c=green:size=64x36:rate=1:duration=620 -c:v libx264 -pix_fmt yuv420p {Long}").WaitForExit();
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>Each job run as a user runs it: the built CLI in its own process.</summary>
public sealed class CliJobTests(Clips clips) : IClassFixture<Clips>
{
    private const string UpdateBaseUrl = "UPDATE_SIGNAL_BASE_URL";

    /// <summary>
    /// The -y flag overwrites existing outputs. Callers either wait for the returned process or
    /// kill it.
    /// </summary>
    internal static Process Ffmpeg(string args) =>
        Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + args) { RedirectStandardInput = true })!;

    private sealed class Cli
    {
        public readonly Process P;
        private readonly StringBuilder _out = new();
        /// <summary>
        /// The lock gives readers a consistent snapshot while the output handlers append lines from
        /// other threads.
        /// </summary>
        public string Out { get { lock (_out) return _out.ToString(); } }

        public Cli(string appDir, bool development, string updateUrl, params string[] args)
        {
            // env restores Ctrl+C for the CLI when the test runner started with it ignored, as background jobs do.
            var psi = new ProcessStartInfo("env") { ArgumentList = { "--default-signal=INT", Path.Combine(appDir, "AutocamCLI") }, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            args.ToList().ForEach(psi.ArgumentList.Add);
            // When not in development, the variable is set to an empty value instead of being left
            // inherited.
            psi.Environment["DOTNET_ENVIRONMENT"] = development ? "development" : "";
            psi.Environment[UpdateBaseUrl] = updateUrl;
            P = Process.Start(psi)!;
            // stdout lines are marked so worker tests can tell them from the log on stderr.
            P.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Append("1>").AppendLine(e.Data); };
            P.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Append("2>").AppendLine(e.Data); };
            // Asynchronous reading only starts here, after both handlers are attached, so no early
            // line is missed.
            P.BeginOutputReadLine();
            P.BeginErrorReadLine();
        }

        // A closed port keeps the update check off the network.
        public Cli(params string[] args) : this(AppContext.BaseDirectory, true, "http://127.0.0.1:9", args) { }

        // Where the text ends, at or after from.
        public int WaitFor(string text, int from = 0)
        {
            // Polls every 50 ms. It fails after 60 s, or as soon as the process has exited without
            // printing the text.
            var sw = Stopwatch.StartNew();
            int at;
            while ((at = Out.IndexOf(text, from, StringComparison.Ordinal)) < 0)
            {
                Assert.True(sw.Elapsed.TotalSeconds < 60 && !P.HasExited, $"no '{text}' in:\n{Out}");
                Thread.Sleep(50);
            }
            // Returns the index just past the match, so a later call can search after it. For
            // example, with "Running" in "1>status=Running", IndexOf gives 9 and the method
            // returns 16.
            return at + text.Length;
        }

        public int Exit(int seconds = 120)
        {
            // If the process runs past the timeout, the whole process tree is killed. The untimed
            // WaitForExit then also waits for the redirected output to drain, so Out is complete
            // afterwards.
            if (!P.WaitForExit(seconds * 1000)) P.Kill(true);
            P.WaitForExit();
            return P.ExitCode;
        }
    }

    /// <summary>
    /// An 8-character GUID prefix keeps names unique between tests, and placing files in the
    /// fixture folder lets Dispose remove them.
    /// </summary>
    private string Temp(string name) => Path.Combine(clips.Dir, Guid.NewGuid().ToString("N")[..8] + name);

    /// <summary>
    /// "csv=p=0" prints bare values, for example "1920,1080" for width and height.
    /// </summary>
    private static string Probe(string path, string entries) =>
        Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries {entries} -of csv=p=0 {path}") { RedirectStandardOutput = true })!
            .StandardOutput.ReadToEnd().Trim();

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port. The socket closes on return, so the port is
    /// free again but not reserved.
    /// </summary>
    private static int FreePort(SocketType type)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    [Theory]
    [InlineData("help", 0, "Processing:")]
    [InlineData("help-dev", 0, "Exit codes:")]
    [InlineData("--no-such-flag", 2, "Run 'help'")]
    public void HelpAndUsage(string arg, int exit, string text)
    {
        var cli = new Cli(arg);
        Assert.Equal(exit, cli.Exit());
        Assert.Contains(text, cli.Out);
        // Only help-dev may list the hidden options.
        Assert.Equal(arg == "help-dev", cli.Out.Contains("Hidden options:"));
    }

    [Theory]
    [InlineData("", "1920,1080", true)]
    [InlineData("--output-resolution 720p", "1280,720", true)]
    [InlineData("--disable-audio", "1920,1080", false)]
    [InlineData("--fixed-view 0.5,0.5", "1920,1080", true)]
    public void BasicRun(string flags, string size, bool audio)
    {
        var output = Temp(".mp4");
        // Inputs are joined with ";;". Splitting with RemoveEmptyEntries keeps an empty flags
        // value from adding an empty argument.
        var cli = new Cli([.. $"--mode basic --input {clips.A};;{clips.B} --output {output} {flags}".Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
        Assert.Equal(0, cli.Exit());
        Assert.Contains("status=Running processed=", cli.Out);
        // The default output size is 1920x1080. Only --output-resolution changes the size, and a
        // fixed view does not.
        Assert.Equal(size, Probe(output, "stream=width,height -select_streams v"));
        Assert.Equal(audio, Probe(output, "stream=codec_type -select_streams a") == "audio");
        // Both inputs, 2 s each, end to end.
        Assert.InRange(double.Parse(Probe(output, "format=duration")), 3.8, 4.3);
    }

    [Fact]
    public void UnlicensedRunStopsAtTenMinutes()
    {
        var output = Temp(".mp4");
        var cli = new Cli("--mode", "basic", "--input", clips.Long, "--output", output, "--output-resolution", "320x180");
        // The longer 300 s wait leaves room to encode ten minutes of the 620 s clip. Exit code 5
        // with a file of about 600 s shows the cut.
        Assert.Equal(5, cli.Exit(300));
        Assert.Contains("status: Limited", cli.Out);
        Assert.InRange(double.Parse(Probe(output, "format=duration")), 599, 601);
    }

    [Fact]
    public void LiveInputEndsAtEnd()
    {
        var url = $"udp://127.0.0.1:{FreePort(SocketType.Dgram)}";
        // The -re flag sends at real-time pace, -g 25 puts a keyframe every second at 25 fps, and
        // pkt_size=1316 fits seven 188-byte TS packets per datagram.
        var sender = Ffmpeg($"-re -f lavfi -i testsrc2=size=320x180:rate=25 -f lavfi -i sine -c:v libx264 -g 25 -pix_fmt yuv420p -c:a aac -f mpegts {url}?pkt_size=1316");
        try
        {
            var output = Temp(".mp4");
            var cli = new Cli("--mode", "basic", "--input", url, "--end", "3", "--output", output, "--output-resolution", "320x180");
            Assert.Equal(0, cli.Exit());
            // The --end 3 option must stop the live input after about three seconds of video.
            Assert.InRange(double.Parse(Probe(output, "stream=duration -select_streams v")), 2.9, 3.1);
            // Audio from before the first decodable frame must not shift the video's start.
            Assert.Equal(0, double.Parse(Probe(output, "stream=start_time -select_streams v")));
        }
        finally { sender.Kill(); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LiveOutputReachesRtmpListener(bool direct)
    {
        var port = FreePort(SocketType.Stream);
        var received = Temp(".flv");
        // The listening ffmpeg accepts one RTMP session and copies it into an FLV file. The wait
        // below looks for the port as four hex digits, the zero remote address and state 0A, which
        // marks a listening socket in /proc/net/tcp.
        using var listener = Ffmpeg($"-listen 1 -i rtmp://127.0.0.1:{port}/live/key -c copy {received}");
        // Waits for the listening socket; connecting to test it would use up the listener's one session.
        while (!File.ReadAllText("/proc/net/tcp").Contains($":{port:X4} 00000000:0000 0A")) Thread.Sleep(50);
        var cli = new Cli("--mode", "basic", "--input", $"{clips.A};;{clips.B}", "--output", $"rtmp://127.0.0.1:{port}/live/key", "--direct-streaming", direct ? "true" : "false", "--output-resolution", "320x180");
        Assert.Equal(0, cli.Exit());
        // The listener exits once the CLI closes its stream, and both streaming modes must deliver
        // a video stream.
        Assert.True(listener.WaitForExit(30_000));
        Assert.Equal("video", Probe(received, "stream=codec_type -select_streams v"));
    }

    [Fact]
    public void WorkerPausesResumesAndStops()
    {
        // Worker mode reads a run config that PipelineSettings saves from basic options. The long
        // clip keeps the run going while commands arrive as lines on stdin.
        var config = Temp(".json");
        var options = PipelineOptions.CreateBasic();
        options.Input = [clips.Long];
        options.OutputPath = Temp(".mp4");
        PipelineSettings.SaveRunConfig(config, options);
        var cli = new Cli("worker", "--config", config);
        var at = cli.WaitFor("\"status\":\"Running\"");
        cli.P.StandardInput.WriteLine("pause");
        // Nothing is decoded between two later snapshots taken while paused.
        at = cli.WaitFor("\"status\":\"Paused\"", cli.WaitFor("\"status\":\"Paused\"", cli.WaitFor("\"status\":\"Paused\"", at)));
        // Collects the processed counts of every paused snapshot. The last two must be equal.
        var paused = Regex.Matches(cli.Out, "\"status\":\"Paused\",\"processed\":(\\d+)");
        Assert.Equal(paused[^2].Groups[1].Value, paused[^1].Groups[1].Value);
        cli.P.StandardInput.WriteLine("resume");
        cli.WaitFor("\"status\":\"Running\"", at);
        cli.P.StandardInput.WriteLine("stop");
        // A stop command ends the run with exit code 3 and a final Canceled status.
        Assert.Equal(3, cli.Exit());
        var stdout = cli.Out.Split(Environment.NewLine).Where(l => l.StartsWith("1>")).ToList();
        // Every stdout line must be an "@acgui " JSON message, so any log text has to go to
        // stderr.
        Assert.All(stdout, l => Assert.StartsWith("1>@acgui {", l));
        Assert.Equal("1>@acgui {\"type\":\"status\",\"status\":\"Canceled\"}", stdout[^1]);
    }

    [Fact]
    public void CtrlCCancelsRun()
    {
        var cli = new Cli("--mode", "basic", "--input", clips.Long, "--output", Temp(".mp4"));
        cli.WaitFor("status=Running processed=");
        // SIGINT stands in for Ctrl+C and must lead to the same canceled exit as the worker's stop
        // command.
        Process.Start("kill", $"-INT {cli.P.Id}").WaitForExit();
        Assert.Equal(3, cli.Exit());
        Assert.Contains("status: Canceled", cli.Out);
    }

    [Fact]
    public void ActivateIsRefused()
    {
        // The licence service refuses this made-up key, and the CLI exits with code 1 and the
        // refusal text.
        var cli = new Cli("activate", "SOME-KEY");
        Assert.Equal(1, cli.Exit());
        Assert.Contains("License activation failed: licence service refused", cli.Out);
    }

    [Fact]
    public void WinMlDownloadFindsNone()
    {
        var cli = new Cli("--winml-download");
        Assert.Equal(0, cli.Exit());
        Assert.Contains("newly installed: none", cli.Out);
    }

    [Fact]
    public void UpdateInstallsNewerVersion()
    {
        // An installed copy outside the checkout, so it counts as a release that may update itself.
        var app = Temp("app");
        // The -a flag copies the build output with file modes intact, so the copied AutocamCLI
        // stays executable.
        Process.Start("cp", ["-a", AppContext.BaseDirectory, app]).WaitForExit();
        var newApp = Directory.CreateDirectory(Temp("new")).FullName;
        // Any executable stands in for the new version's GUI.
        File.Copy("/bin/true", Path.Combine(newApp, "AutocamGUI"));
        // The stub server offers version 99.0.0 with the new folder. The first line it prints is
        // its base URL, which the CLI receives through UPDATE_SIGNAL_BASE_URL.
        var server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(RepoRoot, "stubs", "update-server", "serve.py"), "99.0.0", newApp }, RedirectStandardOutput = true })!;
        try
        {
            // A non-development environment is used here, and the "y" written next answers the
            // update prompt.
            var cli = new Cli(app, false, server.StandardOutput.ReadLine()!, "update");
            cli.P.StandardInput.WriteLine("y");
            Assert.Equal(0, cli.Exit());
            Assert.Contains("Download complete", cli.Out);
            // The helper swaps the folders once the CLI has exited.
            var sw = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(app, "AutocamGUI")) && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(app, "AutocamGUI")), cli.Out);
            // The old AutocamCLI.dll being gone shows the folder was replaced, not merged.
            Assert.False(File.Exists(Path.Combine(app, "AutocamCLI.dll")));
        }
        finally { server.Kill(); }
    }

    private static string RepoRoot
    {
        get
        {
            // Walks up from the test binaries to the first ancestor folder that has a stubs
            // folder.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }
}
