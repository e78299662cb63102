/*
 * Runs Updater.dll through dotnet as a separate process, with install, staged and temp folders
 * under a fresh temporary root, and checks the files left behind, the exit code and the log. Cases
 * cover copying and restarting, skipping files whose MD5 differs from the staged manifest, waiting
 * for a process to exit, refusing paths that leave the target, keeping the staged folder when a
 * copy fails, and missing arguments. xUnit builds a new instance per test, so each gets its own
 * root, which Dispose deletes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelsaNex.Client.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>Runs the built updater as the client starts it, in folders made for each test.</summary>
public class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelsanex-updater-").FullName;
    private string Target => Path.Combine(_root, "install");
    private string Source => Path.Combine(_root, "staged");
    private string Tmp => Path.Combine(_root, "tmp");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Target);
        Directory.CreateDirectory(Source);
        Directory.CreateDirectory(Tmp);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private (int ExitCode, string Log) RunUpdater(params string[] args)
    {
        // The root as working directory makes relative --target and --source names resolve inside
        // it.
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _root };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // On Unix the temporary folder follows TMPDIR, so the updater's log lands under Tmp, where
        // it is read back.
        psi.Environment["TMPDIR"] = Tmp;
        using var proc = Process.Start(psi)!;
        // Draining stdout before waiting keeps the updater from blocking on a full pipe; after 60
        // seconds the test fails.
        proc.StandardOutput.ReadToEnd();
        Assert.True(proc.WaitForExit(60000));
        var logFile = Path.Combine(Tmp, "PelsaNex", "updater.log");
        return (proc.ExitCode, File.Exists(logFile) ? File.ReadAllText(logFile) : "");
    }

    private void WriteSource(string relative, string content)
    {
        var path = Path.Combine(Source, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void CopiesTheStagedFolderDeletesItAndRestartsTheProgramWithItsArguments()
    {
        WriteSource("PelsaNex.dll", "new main");
        WriteSource(Path.Combine("Assets", "plans", "extreme.pow"), "new plan");
        File.WriteAllText(Path.Combine(Target, "PelsaNex.dll"), "old main");
        var restart = Path.Combine(Target, "restart.sh");
        // Stands in for the program: it writes the arguments it gets into restarted.txt beside
        // itself and needs the execute bit to start.
        File.WriteAllText(restart, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/restarted.txt\"\n");
        File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Restart arguments travel as Base64 of UTF-16 text, which the updater must decode to the
        // plain string checked below.
        var args = Convert.ToBase64String(Encoding.Unicode.GetBytes("--skip-update --auto-nav"));

        // Relative folders, as the README runs it by hand.
        var (exit, log) = RunUpdater("--target", "install", "--source", "staged", "--exe", "restart.sh", "--restart-args", args);

        Assert.Equal(0, exit);
        Assert.Equal("new main", File.ReadAllText(Path.Combine(Target, "PelsaNex.dll")));
        Assert.Equal("new plan", File.ReadAllText(Path.Combine(Target, "Assets", "plans", "extreme.pow")));
        Assert.False(Directory.Exists(Source));
        Assert.Equal("--skip-update --auto-nav", File.ReadAllText(Path.Combine(Target, "restarted.txt")).Trim());
        Assert.Contains("重启主程序", log);
    }

    [Fact]
    public void SkipsAFileWhoseMd5DiffersFromTheClientsManifest()
    {
        WriteSource("good.dll", "good");
        WriteSource("bad.dll", "tampered");
        // The staged folder's manifest as the client writes it before it starts the updater.
        var manifest = new UpdateManifest
        {
            Version = "2.0.0.0",
            FileCount = 2,
            Files =
            {
                new ManifestFile { Path = "good.dll", Md5 = Md5("good"), IsCritical = true },
                new ManifestFile { Path = "bad.dll", Md5 = Md5("original"), IsCritical = true },
            },
        };
        File.WriteAllText(Path.Combine(Source, "update_manifest.json"), JsonSerializer.Serialize(manifest));

        var (exit, log) = RunUpdater("--target", Target, "--source", Source);

        Assert.Equal(0, exit);
        // bad.dll's content does not hash to the manifest's Md5 of "original", so only good.dll
        // arrives, and the skip still ends with exit code 0.
        Assert.True(File.Exists(Path.Combine(Target, "good.dll")));
        Assert.False(File.Exists(Path.Combine(Target, "bad.dll")));
        Assert.Contains("已加载清单: 2", log);
    }

    [Fact]
    public void CopiesNothingBeforeTheWaitedForProcessHasExited()
    {
        WriteSource("PelsaNex.dll", "new main");
        var copied = Path.Combine(Target, "PelsaNex.dll");
        var early = Path.Combine(_root, "copied-early");
        // The client stands in as a process that, just before it exits, notes whether the update is already there.
        var psi = new ProcessStartInfo("sh") { UseShellExecute = false };
        // With sh -c the arguments after the script become $0 and $1; after four seconds the
        // marker is touched only if the update was already copied.
        foreach (var a in new[] { "-c", "sleep 4; [ -e \"$0\" ] && touch \"$1\"; exit 0", copied, early }) psi.ArgumentList.Add(a);
        using var client = Process.Start(psi)!;

        var (exit, _) = RunUpdater("--target", Target, "--source", Source, "--wait-pid", client.Id.ToString());

        Assert.Equal(0, exit);
        Assert.True(client.HasExited);
        Assert.Equal("new main", File.ReadAllText(copied));
        Assert.False(File.Exists(early));
    }

    [Fact]
    public void SkipsAStagedFileWhosePathWouldLeaveTheTarget()
    {
        WriteSource("PelsaNex.dll", "new main");
        // The updater reads '\' as a separator, so this name climbs out of the target.
        WriteSource(@"..\evil.txt", "evil");

        var (exit, log) = RunUpdater("--target", Target, "--source", Source);

        Assert.Equal(0, exit);
        Assert.True(File.Exists(Path.Combine(Target, "PelsaNex.dll")));
        // Only PelsaNex.dll is in the target and nothing lands in the root, so the climbing file
        // was skipped rather than written anywhere.
        Assert.Equal(new[] { "PelsaNex.dll" }, Directory.GetFiles(Target).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        Assert.Contains("跳过非法路径", log);
    }

    [Fact]
    public void KeepsTheStagedFolderWhenAFileFailsToCopy()
    {
        WriteSource("PelsaNex.dll", "new main");
        WriteSource("good.dll", "good");
        // A folder where the file should go: the copy of that one file fails, as a locked file's does.
        Directory.CreateDirectory(Path.Combine(Target, "PelsaNex.dll", "in-use"));

        var (exit, log) = RunUpdater("--target", Target, "--source", Source);

        Assert.Equal(0, exit);
        // One failed copy still gives exit code 0, copies the other file and leaves the failed
        // file in the staged folder.
        Assert.Contains("失败 1 个", log);
        Assert.Equal("good", File.ReadAllText(Path.Combine(Target, "good.dll")));
        Assert.Equal("new main", File.ReadAllText(Path.Combine(Source, "PelsaNex.dll")));
    }

    [Fact]
    public void EndsWithExitCode1WithoutTargetOrSource()
    {
        Assert.Equal(1, RunUpdater("--source", Source).ExitCode);
        Assert.Equal(1, RunUpdater("--target", Target).ExitCode);
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, the form used for this test's manifest Md5 fields.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
