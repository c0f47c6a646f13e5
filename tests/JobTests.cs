/*
 * Runs the program's scan, restart, check and apply jobs as child processes, with PATH,
 * PSModulePath and SSL_CERT_FILE pointed into the Stubs directory so their commands, modules and
 * HTTPS certificate come from there. Run captures the exit code and the combined output, Script
 * starts a PowerShell script through pwsh with a -Mode, and Update adds the manifest and
 * current-program arguments. Publish has release-server serve a version file, and Dispose kills
 * every process started from Stubs/packages and stops that server after each test.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

// Each job runs through the program's start (stubs/run) or its scripts with the program's arguments, against the stand-ins.
public class JobTests : IDisposable
{
    record Row(string Key, string Name, string State, int ProcessCount);
    static readonly string Root = Path.GetFullPath(AppContext.BaseDirectory + "../../../.."), Stubs = Root + "/stubs";
    const string App = "ChatGPT_1.2025.1.0_x64__stubpublisher", Beta = "ChatGPT.Beta_1.2025.2.0_x64__stubpublisher";
    static (int, string) Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
        info.Environment["PSModulePath"] = Stubs;
        info.Environment["SSL_CERT_FILE"] = Stubs + "/www/cert.pem";
        using var p = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot block the child; the result is stdout followed by stderr, trimmed.
        var error = p.StandardError.ReadToEndAsync(); var output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return (p.ExitCode, (output + error.Result).Trim());
    }
    static (int, string) Script(string name, string mode, params string[] args) =>
        Run(Environment.GetEnvironmentVariable("HOME") + "/.dotnet/tools/pwsh", new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Root + "/src/" + name, "-Mode", mode }.Concat(args).ToArray());
    static (int, string) Update(string mode, string version, string exe = "", int pid = 0) =>
        Script("update.ps1", mode, "-ManifestUrl", "https://downloads.example/downloads/chatgpt-rescue/latest.json", "-CurrentVersion", version, "-CurrentExe", exe, "-AppPid", pid + "");
    /// <summary>
    /// The -Selected value is a JSON array holding the one key, sent as Base64 of its UTF-8 bytes.
    /// </summary>
    static string Selected(string key) => Convert.ToBase64String(Encoding.UTF8.GetBytes("[\"" + key + "\"]"));
    /// <summary>
    /// Processes whose main module cannot be read throw and count as no match; an empty package
    /// name matches every process under Stubs/packages.
    /// </summary>
    static Process[] Apps(string package) => Process.GetProcesses().Where(p => { try { return p.MainModule!.FileName.StartsWith(Stubs + "/packages/" + package); } catch { return false; } }).ToArray();
    static void StartApp()
    {
        // A scan runs first with its report sent to /dev/null, then the app is launched by its
        // AppsFolder id, and the sleep gives it time to appear.
        Run(Stubs + "/run", "--scan-check", "/dev/null");
        Run(Stubs + "/explorer.exe", @"shell:AppsFolder\ChatGPT_stubpublisher!App");
        Thread.Sleep(500);
    }
    static (string, string) Publish(string version)
    {
        // The temp file's content is the version, and release-server serves it under the same file
        // name; the second temp file holds "2.0.0" as the current exe.
        var file = Path.GetTempFileName(); File.WriteAllText(file, version);
        Run(Stubs + "/release-server", version, file); Thread.Sleep(1000);
        var exe = Path.GetTempFileName(); File.WriteAllText(exe, "2.0.0");
        return (Stubs + "/www/site/downloads/chatgpt-rescue/" + Path.GetFileName(file), exe);
    }
    public void Dispose()
    {
        foreach (var p in Apps("")) p.Kill();
        Run(Stubs + "/release-server", "stop");
    }

    [Fact]
    public void ScanCountsTheProcessesOfEachPackage()
    {
        StartApp();
        var file = Path.GetTempFileName();
        Assert.Equal(0, Run(Stubs + "/run", "--scan-check", file).Item1);
        var rows = JsonSerializer.Deserialize<Row[]>(File.ReadAllText(file))!;
        // Sorting by key length puts App before Beta, and record equality compares all four
        // fields.
        Assert.Equal(new[] { new Row(App, "ChatGPT 1.2025.1.0", "Running", 1), new Row(Beta, "ChatGPT.Beta 1.2025.2.0", "Not running", 0) }, rows.OrderBy(r => r.Key.Length));
    }

    [Fact]
    public void RestartStartsTheSelectedAppAgain()
    {
        StartApp();
        var before = Apps(App).Single().Id;
        Assert.Equal((0, "Restarted 1 installation(s)."), Script("worker.ps1", "Restart", "-Selected", Selected(App)));
        Thread.Sleep(500);
        // Single also asserts that exactly one instance runs after the restart, and its new id
        // shows it was started again.
        Assert.NotEqual(before, Apps(App).Single().Id);
        Assert.Equal((1, "No registered installation has the key Other_1_x64__none."), Script("worker.ps1", "Restart", "-Selected", Selected("Other_1_x64__none")));
    }

    [Fact]
    public void CheckComparesTheManifestVersion()
    {
        Publish("2.0.1");
        Assert.Equal((0, "An update 2.0.1 is available."), Update("Check", "2.0.0"));
        Assert.Equal((0, "2.0.1 is up to date."), Update("Check", "2.0.1"));
    }

    [Fact]
    public void ApplyReplacesTheExeOnceTheProgramEnds()
    {
        var (published, exe) = Publish("2.0.1");
        using var app = Process.Start("sleep", "60");
        Assert.StartsWith("Validated update 2.0.1", Update("Apply", "2.0.0", exe, app.Id).Item2);
        app.Kill();
        // Polls up to 100 times 200 ms, about 20 seconds, for the exe to change once the
        // waited-for process is killed.
        for (int i = 0; i < 100 && File.ReadAllText(exe) == "2.0.0"; i++) Thread.Sleep(200);
        Assert.Equal("2.0.1", File.ReadAllText(exe));
        // Overwriting the served file makes its SHA-256 differ, and this Apply passes no pid,
        // which becomes "0".
        File.WriteAllText(published, "tampered");
        Assert.Equal((1, "The download of 2.0.1 does not match its SHA-256; nothing was replaced."), Update("Apply", "2.0.0", exe));
        Assert.Equal("2.0.1", File.ReadAllText(exe));
    }
}
