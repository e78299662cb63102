/*
 * Copies every file from a source directory into a target directory and then relaunches the main
 * executable. Main reads command-line options and can wait for a given process to exit. It loads
 * an optional JSON manifest of expected MD5 hashes from the source directory. Each file is copied
 * only after its relative path, its hash and its resolved destination pass checks. The source
 * directory is removed only when no copy failed, the executable restarts with arguments that
 * arrive base64-encoded, and each step is reported through Log.
 */
using System.Diagnostics;

namespace PelsaNex.Updater;

/// <summary>
/// PelsaNex 更新器
/// 等待主程序退出后，复制更新文件覆盖旧文件
/// </summary>
class Program
{
    /// <summary>
    /// Returns 1 when --target or --source is missing, 2 when listing the source directory throws,
    /// and 0 otherwise, even if some files failed to copy or were skipped.
    /// </summary>
    static int Main(string[] args)
    {
        Log("=== PelsaNex 更新器 ===");
        Log($"启动时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        string? targetDir = null;
        string? sourceDir = null;
        string exeName = "PelsaNex.exe";
        int waitPid = 0;
        string? restartArgs = null;

        // Each option takes the next argument as its value. An option at the very end, or an
        // unknown token, is ignored, and a later repeat overrides an earlier one. A non-numeric
        // --wait-pid leaves waitPid at 0, which turns off waiting.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--target":
                    if (i + 1 < args.Length) targetDir = args[++i];
                    break;
                case "--source":
                    if (i + 1 < args.Length) sourceDir = args[++i];
                    break;
                case "--exe":
                    if (i + 1 < args.Length) exeName = args[++i];
                    break;
                case "--wait-pid":
                    if (i + 1 < args.Length) int.TryParse(args[++i], out waitPid);
                    break;
                case "--restart-args":
                    if (i + 1 < args.Length) restartArgs = args[++i];
                    break;
            }
        }

        if (!string.IsNullOrEmpty(restartArgs))
        {
            try
            {
                // The value is base64 of UTF-16LE text: "-x" is the bytes 2D 00 78 00, sent as
                // "LQB4AA==". Input that is not valid base64 lands in the catch.
                restartArgs = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(restartArgs));
                Log($"重启参数: {restartArgs}");
            }
            catch
            {
                // 不是有效的 base64 则不带参数重启
                restartArgs = null;
            }
        }

        if (string.IsNullOrEmpty(targetDir) || string.IsNullOrEmpty(sourceDir))
        {
            Log("错误: 缺少必要参数");
            Log("用法: PelsaNex.Updater.exe --target <目标目录> --source <更新源目录> [--exe <主程序名>] [--wait-pid <进程ID>]");
            return 1;
        }
        // 相对路径按当前目录解析：源文件的相对路径与重启时的程序路径都以绝对路径为准
        sourceDir = Path.GetFullPath(sourceDir);
        targetDir = Path.GetFullPath(targetDir);

        Log($"目标目录: {targetDir}");
        Log($"更新源: {sourceDir}");
        Log($"主程序: {exeName}");

        // 等待主进程退出
        if (waitPid > 0)
        {
            Log($"等待进程 {waitPid} 退出...");
            try
            {
                // Waits at most 30 seconds, then goes on whether or not the process has ended.
                // GetProcessById throws when no such process exists, which lands in the catch.
                var proc = Process.GetProcessById(waitPid);
                proc.WaitForExit(30000);
                Log("进程已退出");
            }
            catch
            {
                Log("进程不存在或已退出");
            }
        }

        // 短暂延时确保文件锁释放
        Thread.Sleep(2000);

        // 复制文件
        Log("开始复制更新文件...");
        int copied = 0;
        int failed = 0;
        int skipped = 0;

        // 规范化目标目录，用于路径逃逸校验
        var targetRootFull = Path.GetFullPath(targetDir);
        // The trailing separator stops the prefix check from accepting a sibling folder: root
        // C:\app\ does not match C:\app2\x.dll, while a bare C:\app would.
        if (!targetRootFull.EndsWith(Path.DirectorySeparatorChar))
            targetRootFull += Path.DirectorySeparatorChar;

        // 加载更新清单做 MD5 校验（如果存在）
        Dictionary<string, string>? expectedMd5 = null;
        var manifestPath = Path.Combine(sourceDir, "update_manifest.json");
        if (File.Exists(manifestPath))
        {
            try
            {
                var manifestJson = File.ReadAllText(manifestPath);
                var manifest = System.Text.Json.JsonSerializer.Deserialize<LocalManifest>(manifestJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (manifest?.Files != null)
                {
                    // Keys use forward slashes and ignore case, so they line up with normalizedRel
                    // in the copy loop. A later entry with the same path replaces an earlier one.
                    expectedMd5 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var mf in manifest.Files)
                    {
                        if (!string.IsNullOrEmpty(mf.Path))
                            expectedMd5[mf.Path.Replace('\\', '/')] = mf.Md5 ?? "";
                    }
                    // The count shown is the manifest's own FileCount field, not the number of
                    // entries loaded into the table.
                    Log($"已加载清单: {manifest.FileCount} 个文件用于MD5校验");
                }
            }
            catch (Exception ex)
            {
                Log($"警告: 读取清单失败，跳过MD5校验: {ex.Message}");
            }
        }
        else
        {
            Log("提示: 源目录未找到 update_manifest.json，跳过MD5校验");
        }

        try
        {
            var sourceInfo = new DirectoryInfo(sourceDir);
            // The manifest file itself is among the enumerated files and is copied like any other.
            var files = sourceInfo.GetFiles("*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                var relativePath = file.FullName[sourceDir.Length..].TrimStart('\\', '/');
                // normalizedRel serves both the traversal check and the manifest lookup. A leading
                // slash, a drive letter, or any segment that is exactly .. (as in a/../b) rejects
                // the file.
                var normalizedRel = relativePath.Replace('\\', '/');

                // 路径安全校验: 防止路径遍历
                if (normalizedRel.StartsWith('/') || normalizedRel.Length >= 2 && normalizedRel[1] == ':' ||
                    normalizedRel.Split('/').Contains(".."))
                {
                    Log($"  ✗ 跳过非法路径(路径遍历): {relativePath}");
                    skipped++;
                    continue;
                }

                // MD5 校验
                if (expectedMd5 != null && expectedMd5.TryGetValue(normalizedRel, out var expected) && !string.IsNullOrEmpty(expected))
                {
                    // Only files listed in the manifest with a non-empty hash are verified; any
                    // other file is copied unchecked. An unreadable file hashes to an empty
                    // string, which never equals a non-empty expected value, so it is skipped.
                    var actual = ComputeFileMd5(file.FullName);
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"  ✗ 跳过MD5不匹配文件: {relativePath} (期望 {expected} 实际 {actual})");
                        skipped++;
                        continue;
                    }
                }

                var targetPath = Path.Combine(targetDir, relativePath);

                // 路径逃逸校验: 确保最终目标在 targetDir 之内
                var targetFull = Path.GetFullPath(targetPath);
                // A second containment check on the resolved absolute path, compared
                // case-insensitively against targetRootFull.
                if (!targetFull.StartsWith(targetRootFull, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"  ✗ 跳过路径逃逸文件: {relativePath} -> {targetFull}");
                    skipped++;
                    continue;
                }

                try
                {
                    var targetDirPath = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(targetDirPath))
                        Directory.CreateDirectory(targetDirPath);

                    // 目标文件已存在时先尝试删除
                    if (File.Exists(targetPath))
                    {
                        try
                        {
                            // If deletion throws, the old file is renamed to name.old, replacing
                            // any earlier .old, so the copy can still create the new file. If that
                            // rename also throws, the outer catch counts the file as failed.
                            File.Delete(targetPath);
                        }
                        catch
                        {
                            // 无法删除则重命名
                            var backup = targetPath + ".old";
                            if (File.Exists(backup)) File.Delete(backup);
                            File.Move(targetPath, backup);
                        }
                    }

                    File.Copy(file.FullName, targetPath, overwrite: true);
                    Log($"  ✓ {relativePath} ({file.Length / 1024} KB)");
                    copied++;
                }
                catch (Exception ex)
                {
                    Log($"  ✗ {relativePath}: {ex.Message}");
                    failed++;
                }
            }
        }
        catch (Exception ex)
        {
            Log($"复制过程出错: {ex.Message}");
            return 2;
        }

        Log($"\n复制完成: 成功 {copied} 个, 失败 {failed} 个, 安全跳过 {skipped} 个");

        // 清理临时目录；有文件复制失败时保留，失败的文件不随之丢失
        try
        {
            // Skipped files do not count as failures, so they are deleted along with the source
            // directory. Any error during deletion is ignored.
            if (failed == 0) Directory.Delete(sourceDir, true);
            Log(failed == 0 ? "已清理临时目录" : $"有文件复制失败，保留更新源: {sourceDir}");
        }
        catch { }

        // 重启主程序
        var exePath = Path.Combine(targetDir, exeName);
        if (File.Exists(exePath))
        {
            Log($"\n重启主程序: {exePath}");
            try
            {
                // The working directory is set to the target, so relative paths used by the
                // restarted program resolve against the updated files.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = restartArgs ?? "",
                    WorkingDirectory = targetDir,
                    UseShellExecute = true,
                };
                Process.Start(psi);
                Log("主程序已启动");
            }
            catch (Exception ex)
            {
                Log($"启动主程序失败: {ex.Message}");
            }
        }
        else
        {
            Log($"警告: 主程序不存在 {exePath}");
        }

        Log("\n更新完成！");
        Thread.Sleep(2000);
        return 0;
    }

    /// <summary>
    /// Creates the log folder on every call and swallows any error, so a logging problem never
    /// stops the update.
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n");
        }
        catch { }
    }

    // 文件MD5计算（小写 hex）
    private static string ComputeFileMd5(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var hash = System.Security.Cryptography.MD5.HashData(fs);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch
        {
            // An empty result makes the hash comparison in Main fail, so the file is skipped.
            return "";
        }
    }

    /// <summary>
    /// As a static initializer, this is set before Main runs, so Log works from the first line.
    /// </summary>
    private static readonly string LogPath =
        Path.Combine(Path.GetTempPath(), "PelsaNex", "updater.log");
}

// 更新清单文件条目
internal class ManifestFileEntry
{
    /// <summary>
    /// A relative path that may use either separator. Main converts backslashes to forward slashes
    /// before using it as a lookup key.
    /// </summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// An empty value leaves the matching file unverified.
    /// </summary>
    public string Md5 { get; set; } = "";
    public long Size { get; set; }
    public bool IsCritical { get; set; }
}

// 更新清单
internal class LocalManifest
{
    public string Version { get; set; } = "";
    public string ReleaseTime { get; set; } = "";
    public int FileCount { get; set; }
    /// <summary>
    /// Entries with an empty Path are left out when Main builds its lookup table.
    /// </summary>
    public List<ManifestFileEntry> Files { get; set; } = new();
}
