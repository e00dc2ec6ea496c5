/*
 * Each test writes a config.ini under the temporary HOME naming the chosen folder and a server
 * root, starts the app with an optional link argument, waits for outlet lines such as
 * "DownloadButton: enabled", then feeds button titles or links and checks both the printed lines
 * and the files left under HOME. Start finds each build by mirroring the tests' own output path
 * under another project folder, and records every process so Dispose can kill those still running.
 * Output arrives on a background thread, so every read of a sink takes the same lock as the
 * handler that appends to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs the built program as its users do: in its own process with HOME set to a fresh folder, lines in
// and lines out, against the order server stand-in or an answer of the test's own on loopback.
public class JobTests : IDisposable
{
    /// <summary>
    /// Four levels above the test output, the folder holding tests, src and stubs; Start builds
    /// every program path from it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly string config;
    readonly string chosen;
    readonly List<Process> processes = new List<Process>();
    readonly StringBuilder output = new StringBuilder();

    public JobTests()
    {
        // The app shows HOME/Desktop when no saved folder exists or the saved one is gone, as the
        // first two tests expect.
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        config = Path.Combine(home, ".rtudownloader", "config.ini");
        chosen = Directory.CreateDirectory(Path.Combine(home, "chosen")).FullName;
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes, so an app or server left hanging by a failed
        // assertion does not outlive the test.
        processes.Where(p => !p.HasExited).ToList().ForEach(p => p.Kill(true));
    }

    Process Start(StringBuilder sink, string folder, string program, params string[] args)
    {
        // If the tests run from Root/tests/bin/Debug/net8.0/, the relative part is
        // bin/Debug/net8.0/, so "src/osx" resolves to Root/src/osx/bin/Debug/net8.0/; the other
        // project must be built with the same configuration and framework.
        string built = Path.Combine(Root, folder, Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
        var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(built, program) }.Concat(args))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The app's config file and Desktop then resolve inside this test's temporary folder.
        info.Environment["HOME"] = home;
        var process = Process.Start(info);
        // The handler runs on another thread, and the lock matches the one in Text.
        process.OutputDataReceived += (sender, e) => { lock (sink) sink.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        processes.Add(process);
        return process;
    }

    Process App(params string[] args)
    {
        // Tests that start the app twice share this sink, so clearing it keeps WaitFor and Run
        // from matching lines of the earlier run.
        output.Clear();
        return Start(output, "src/osx", "WelteDex.dll", args);
    }

    string WaitFor(string text, StringBuilder sink = null)
    {
        sink ??= output;
        // At most 300 polls of 100 ms, about 30 seconds; after that, the assertion fails and
        // reports the output so far.
        for (int i = 0; i < 300 && !Text(sink).Contains(text); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Contains(text, Text(sink));
        return Text(sink);
    }

    static string Text(StringBuilder sink) { lock (sink) return sink.ToString(); }

    // Sends the lines, then ends the input, which closes the window: the program must quit.
    string Run(Process app, params string[] lines)
    {
        foreach (string line in lines)
        {
            app.StandardInput.WriteLine(line);
        }
        app.StandardInput.Close();
        Assert.True(app.WaitForExit(20000));
        // The call without a timeout also waits until the asynchronous reader has delivered the
        // last output line, which the timed call does not promise.
        app.WaitForExit();
        return Text(output);
    }

    string OpenAndDownload(string link)
    {
        var app = App(link);
        WaitFor("DownloadButton: enabled");
        app.StandardInput.WriteLine("Download");
        WaitFor("DownloadButton: DOWNLOADS COMPLETE");
        return Run(app);
    }

    static int FreePort()
    {
        // Port 0 lets the system pick an unused port; stopping the listener frees it for the
        // server that binds it next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    void SaveConfig(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // With a repeated key, the last value is the one the app shows, as the second test checks.
        File.WriteAllText(config, "defaultSavePath=" + chosen + "\ndownloadURL=" + root + "\n");
    }

    // The order server stand-in, serving the orders folder under HOME.
    string OrderServer(Dictionary<string, byte[]> files)
    {
        foreach (var file in files)
        {
            // The first path segment is the order hash, so "o1/A/B/two.jpg" becomes order o1 with
            // folder A holding folder B.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(home, "orders", file.Key)));
            File.WriteAllBytes(Path.Combine(home, "orders", file.Key), file.Value);
        }
        int port = FreePort();
        var served = new StringBuilder();
        Start(served, "stubs/OrderServer", "OrderServer.dll", port.ToString(), Path.Combine(home, "orders"));
        // The server prints its Serving line only after its listener has started, so the app's
        // first request cannot arrive before it listens.
        WaitFor("Serving", served);
        return "http://127.0.0.1:" + port + "/";
    }

    // The test's own answers, by path and query; anything else is 404.
    static string Answer(Dictionary<string, string> answers)
    {
        var listener = new HttpListener();
        string root = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(root);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                // Matching is exact on path and query, so "/xmloutput.php?q=good" answers while
                // any other hash gets a 404 with an empty body.
                if (answers.TryGetValue(context.Request.Url.PathAndQuery, out string body))
                {
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        return root;
    }

    [Fact]
    public void StartShowsVersionCopyrightAndTheDesktopWhenNoFolderIsSaved()
    {
        string shown = Run(App());
        Assert.Contains("VersionLabel: Version 4.0.0", shown);
        Assert.Contains("CopyrightLabel: © " + DateTime.Now.Year + " BelroRix", shown);
        Assert.Contains("DownloadFolderLocation: " + Path.Combine(home, "Desktop"), shown);
        Assert.False(File.Exists(config));
    }

    [Fact]
    public void StartShowsTheLastSavedFolderOfARepeatedKeyAndTheDesktopWhenItIsGone()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "defaultSavePath=" + home + "\ndefaultSavePath=" + chosen + "\n");
        // Because chosen lies inside home, the trailing newline makes the match end the line
        // instead of merely starting like it.
        Assert.Contains("DownloadFolderLocation: " + chosen + "\n", Run(App()));

        Directory.Delete(chosen);
        Assert.Contains("DownloadFolderLocation: " + Path.Combine(home, "Desktop"), Run(App()));
    }

    [Fact]
    public void BrowseShowsAndSavesTheFolderForTheNextStart()
    {
        // "Browse" clicks the button, and the next line, chosen, is what the open panel reads as
        // the picked folder.
        Assert.Contains("DownloadFolderLocation: " + chosen, Run(App(), "Browse", chosen));
        Assert.Contains("defaultSavePath=" + chosen, File.ReadAllLines(config));
        Assert.Contains("DownloadFolderLocation: " + chosen, Run(App()));
    }

    [Fact]
    public void BrowseCancelKeepsTheFolder()
    {
        // The empty line cancels the panel, so the label is printed only once, at start, and
        // nothing is saved.
        string shown = Run(App(), "Browse", "");
        Assert.Single(shown.Split('\n'), line => line.StartsWith("DownloadFolderLocation: "));
        Assert.False(File.Exists(config));
    }

    [Fact]
    public void OpenAnOrderFromTheStartLink()
    {
        SaveConfig(OrderServer(new Dictionary<string, byte[]> { ["o1/A/one.jpg"] = new byte[1], ["o1/A/B/two.jpg"] = new byte[2] }));
        // "--other" comes first, so the app must find the link among its arguments instead of
        // taking the first one.
        var app = App("--other", "rtudownload:o1");
        string shown = WaitFor("DownloadButton: enabled");
        Assert.Contains("LogWindow: Order Info Received\nLogWindow: Reading Order Info...\nLogWindow: Done.\n", shown);
        Assert.Contains("TotalProgressLabel: 0 /  2 Downloaded", shown);
        Run(app);
    }

    [Fact]
    public void OpenAnOrderFromALinkWhileRunningReplacesTheCurrentOne()
    {
        SaveConfig(OrderServer(new Dictionary<string, byte[]> { ["o1/A/one.jpg"] = new byte[1], ["o2/C/three.jpg"] = new byte[3], ["o2/C/four.jpg"] = new byte[4] }));
        var app = App("rtudownload:o1");
        WaitFor("0 /  1 Downloaded");
        app.StandardInput.WriteLine("rtudownload:o2");
        WaitFor("TotalProgressLabel: 0 /  2 Downloaded");
        app.StandardInput.WriteLine("Download");
        WaitFor("DOWNLOADS COMPLETE");
        Assert.Equal(new byte[4], File.ReadAllBytes(Path.Combine(chosen, "C", "four.jpg")));
        // Only the replacing order's files are fetched; o1's folder A never appears.
        Assert.False(Directory.Exists(Path.Combine(chosen, "A")));
        Run(app);
    }

    [Fact]
    public void DownloadStreamsEachFileToItsNestedPathWithItsNameUnescaped()
    {
        // One MiB of bytes i*7 modulo 256 (i = 37 gives 259, stored as 3), so a reordered, dropped
        // or truncated chunk changes the file.
        byte[] photo = Enumerable.Range(0, 1 << 20).Select(i => (byte)(i * 7)).ToArray();
        SaveConfig(OrderServer(new Dictionary<string, byte[]> { ["o1/Wedding/Ceremony/first kiss.jpg"] = photo, ["o1/Wedding/cover.jpg"] = new byte[] { 1, 2 } }));
        string shown = OpenAndDownload("rtudownload:o1");
        Assert.Contains("DownloadButton: DOWNLOADING...", shown);
        Assert.Contains("CurrFileLabel: first kiss.jpg", shown);
        Assert.Contains("CurrFileProgressBarLabel: 100%", shown);
        Assert.Contains("TotalProgressLabel: 2 /  2 Downloaded", shown);
        Assert.Equal(photo, File.ReadAllBytes(Path.Combine(chosen, "Wedding", "Ceremony", "first kiss.jpg")));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(chosen, "Wedding", "cover.jpg")));
    }

    [Fact]
    public void AnUnknownOrderOrABadAnswerIsLoggedAndLeavesTheButtonDisabled()
    {
        SaveConfig(Answer(new Dictionary<string, string>
        {
            ["/xmloutput.php?q=bad"] = "<html/>",
            ["/xmloutput.php?q=good"] = "<download><folder name=\"A\"><file name=\"one.jpg\"><url>f/one</url></file></folder></download>",
        }));
        foreach (var (hash, message) in new[] { ("unknown", "Root element is missing."), ("bad", "XML improperly formatted") })
        {
            // Each round first loads a good order so the button starts enabled, and the bad link
            // must then disable it.
            var app = App("rtudownload:good");
            WaitFor("DownloadButton: enabled");
            app.StandardInput.WriteLine("rtudownload:" + hash);
            // The unknown hash gets an empty 404 body, which gives the XML parser's message, while
            // the HTML root gives the app's own.
            Assert.Contains("LogWindow: Could not load Order Info - " + message, WaitFor("DownloadButton: disabled"));
            Assert.DoesNotContain("DOWNLOADING", Run(app, "Download"));
        }
    }

    [Fact]
    public void AFailedOrEscapingEntryIsLoggedWhileTheRestDownload()
    {
        SaveConfig(Answer(new Dictionary<string, string>
        {
            ["/xmloutput.php?q=o1"] = "<download><folder name=\"B\"><file name=\"b.jpg\"><url>f/ok</url></file></folder><folder name=\"..\"><file name=\"up.jpg\"><url>f/up</url></file></folder>" +
                "<folder name=\"A\"><file name=\"..%2F..%2Fout.jpg\"><url>f/out</url></file><file name=\"gone.jpg\"><url>f/gone</url></file>" +
                "<file name=\"ok.jpg\"><url>f/ok</url></file></folder></download>",
            ["/f/up"] = "up", ["/f/out"] = "out", ["/f/ok"] = "ok",
        }));
        // A plain file named B blocks creating folder B, so b.jpg fails while the rest continue.
        File.WriteAllText(Path.Combine(chosen, "B"), "not a folder");
        string shown = OpenAndDownload("rtudownload:o1");
        Assert.Contains("Error Downloading: b.jpg\nLogWindow: The file '" + Path.Combine(chosen, "B") + "' already exists.\n", shown);
        Assert.Contains("Error Downloading: up.jpg\nLogWindow: Folder lies outside the download location: ..\n", shown);
        Assert.Contains("Error Downloading: ../../out.jpg\nLogWindow: File lies outside the download location: ../../out.jpg\n", shown);
        Assert.Contains("Error Downloading: gone.jpg\nLogWindow: Response status code does not indicate success: 404 (Not Found).\n", shown);
        Assert.Equal("ok", File.ReadAllText(Path.Combine(chosen, "A", "ok.jpg")));
        // The escaping names would resolve to home/up.jpg and home/out.jpg
        // (chosen/A/../../out.jpg), so searching all of HOME proves neither was written.
        Assert.Equal(new[] { Path.Combine(chosen, "A", "ok.jpg") }, Directory.GetFiles(home, "*.jpg", SearchOption.AllDirectories));
    }
}
