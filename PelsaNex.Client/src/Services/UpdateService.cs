/*
 * Updates the installed application in one of two ways, both rooted at the server address in
 * App.ApiBaseUrl. The incremental path fetches manifest.json, checks its RSA signature over a
 * rebuilt canonical JSON payload, and checks its relative paths. It then compares each listed
 * file's MD5 with the installed copy and downloads the files that differ into a temp folder,
 * verifying each one. Non-critical files are moved into the install directory, and critical ones
 * are left for Updater.exe, which gets the target, source, PID and Base64-encoded restart
 * arguments. The whole-package path asks ApiService for update info and compares versions. It
 * downloads and MD5-checks one file, extracts it if it is a ZIP, and hands off to a hidden
 * PowerShell script. Every download shares one static HttpClient with a 10-minute timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;

namespace PelsaNex.Client.Services;

/// <summary>
/// 独立更新服务 —— 不依赖 ApiService / SimpleHttpClient 的任何熔断/重试策略。
/// 更新是低频操作，放在后台静默进行，不应该被熔断器卡住。
/// </summary>
public static class UpdateService
{
    // ── 更新值得独立：下载超时 10 分钟，覆盖大文件下载 ──
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>RSA 公钥（PEM），用于验证 manifest 签名。</summary>
    /// <remarks>如果公钥为空或格式错误，签名验证将失败，阻止自动更新（安全优先于便利）。</remarks>
    private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAx34VEYI9E2iPxqg2XIdM\n" +
        "zbhamYww0XjJayFd0flk8wprRf1gDYK6LX5XTszENjGnZYtQQknk5OkNhYFxzDut\n" +
        "vSTIM3ow2KCCIujBN5prNkWoD7HuAwWEk06AhAKXiwY2f1IrLx5mCZxdMQgGxiws\n" +
        "rLbsy7LDmivm0O6Xy+ruSCmzEnqTcZq3ylDaLKpIJvaUiSb4FybcLk6dMDX6F4dJ\n" +
        "yiPysLIqRyHOXPkCJPhXVNIBx7uKhiS8ZJvSiTTEDTyUdPTGDnPWUjRuvGI1+b14\n" +
        "m2hNeKkhk1oZMMW8HkHVkziObibqo8s0ArtUpjPsNCmE5Cxlm0a4n/Y8xIkpb+Lh\n" +
        "EwIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>更新服务器基址（基于当前 API 地址）。</summary>
    private static string UpdateBaseUrl => App.ApiBaseUrl.TrimEnd('/') + "/updates/latest/";

    /// <summary>manifest.json 下载 URL</summary>
    private static string ManifestUrl => UpdateBaseUrl + "manifest.json";

    /// <summary>增量更新临时目录</summary>
    private static string UpdateTempDir => Path.Combine(Path.GetTempPath(), "PelsaNex", "update_incremental");

    // ════════════════════════════════════════════════════════════════════
    // manifest.json 下载与验证
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 从更新服务器下载 manifest.json，验证签名和路径。
    /// </summary>
    public static async Task<UpdateManifest?> DownloadManifestAsync()
    {
        // Network errors, the 30-second timeout, malformed JSON, a rejected signature and a
        // rejected path all come back as the same null.
        try
        {
            // This token limits only the manifest fetch; the file downloads later rely on the
            // client-wide 10-minute timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var text = await _httpClient.GetStringAsync(ManifestUrl, cts.Token);
            // Case-insensitive binding lets camelCase server keys such as "fileCount" or "files"
            // fill the matching properties.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(text,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // The signature is checked before the paths, so the file list of an unsigned or
            // tampered manifest is never examined.
            if (manifest == null)
                return null;

            // 验证签名
            if (!VerifyManifestSignature(manifest))
                return null;

            // 验证路径安全
            if (!ValidateManifestPaths(manifest))
                return null;

            return manifest;
        }
        catch
        {
            return null;
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 签名验证
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 构建待验签的数据（与服务端签名方式一致）。
    /// 签名覆盖 fileCount、files、releaseTime、version 四个字段。
    /// </summary>
    private static byte[] BuildSignaturePayload(UpdateManifest manifest)
    {
        // The payload is assembled by hand so the bytes match the server's text exactly. Values
        // are inserted verbatim with no JSON escaping, and changing any key order, spacing or
        // literal form makes every valid signature fail.
        var sb = new StringBuilder();
        // key 按字母顺序排列，与服务端 PHP ksort() 生成的 JSON 一致
        sb.Append("{\"fileCount\":");
        // FileCount is signed as the manifest states it; it is not compared with Files.Count here.
        sb.Append(manifest.FileCount.ToString());
        sb.Append(",\"files\":[");

        // Files are signed in manifest order, so reordering entries changes the payload and fails
        // verification.
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            // A comma goes before every element but the first, giving "[{...},{...}]" with no
            // trailing comma.
            if (i > 0) sb.Append(',');
            var f = manifest.Files[i];

            // critical → md5 → path → size
            sb.Append("{\"critical\":");
            // Lowercase JSON literals are written by hand because bool.ToString() yields
            // "True"/"False".
            sb.Append(f.IsCritical ? "true" : "false");
            sb.Append(",\"md5\":\"");
            sb.Append(f.Md5);
            sb.Append("\",\"path\":\"");
            sb.Append(f.Path);
            sb.Append("\",\"size\":");
            // Size is a bare number; a 2048-byte file ends its object with "size":2048}.
            sb.Append(f.Size.ToString());
            sb.Append('}');
        }

        // For one file the full text reads
        // {"fileCount":1,"files":[{"critical":false,"md5":"<hex>","path":"x.dll","size":10}],"releaseTime":"<t>","version":"1.2.3"}.
        // The Signature property itself is not covered.
        sb.Append("],\"releaseTime\":\"");
        sb.Append(manifest.ReleaseTime);
        sb.Append("\",\"version\":\"");
        sb.Append(manifest.Version);
        sb.Append("\"}");

        // The signature is over these UTF-8 bytes, so non-ASCII paths must be encoded the same way
        // on the server.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// 使用 RSA 公钥验证 manifest 签名。
    /// </summary>
    private static bool VerifyManifestSignature(UpdateManifest manifest)
    {
        // There is no unsigned fallback; a blank signature always rejects the manifest.
        if (string.IsNullOrWhiteSpace(manifest.Signature))
            return false; // 没有签名字段 → 拒绝

        try
        {
            using var rsa = RSA.Create();
            // A malformed key makes ImportFromPem throw. The outer catch turns that into false,
            // which blocks every manifest-based update.
            rsa.ImportFromPem(PublicKeyPem);

            var payload = BuildSignaturePayload(manifest);
            byte[] signatureBytes;

            // Trim drops surrounding whitespace or newlines that would otherwise make the Base64
            // decode fail.
            try { signatureBytes = Convert.FromBase64String(manifest.Signature.Trim()); }
            catch (FormatException)
            // 签名格式错误（Base64 解码失败）
            { return false; }

            // SHA-256 with PKCS#1 v1.5 padding; the server must sign with exactly this hash and
            // padding.
            return rsa.VerifyData(payload, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Any other exception also rejects, including a null Files list hit inside
            // BuildSignaturePayload.
            return false;
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 路径安全
    // ════════════════════════════════════════════════════════════════════

    /// <summary>验证 manifest 中所有路径均为安全相对路径（无路径穿越）。</summary>
    private static bool ValidateManifestPaths(UpdateManifest manifest)
    {
        // A manifest must name at least one file; an empty list fails here even if it was validly
        // signed.
        if (manifest.Files == null || manifest.Files.Count == 0)
            return false;

        foreach (var file in manifest.Files)
        {
            // A single bad entry rejects the whole manifest, not just that file.
            if (string.IsNullOrWhiteSpace(file.Path))
                return false;

            if (!IsSafeRelativePath(file.Path))
                return false;
        }

        return true;
    }

    /// <summary>
    /// 判断路径是否安全（相对路径，无穿越，无绝对路径前缀）。
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        // This same check runs three times: on the manifest, before each download, and before each
        // file is applied.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // 统一为正斜杠分隔符比较
        var normalized = path.Replace('\\', '/');

        // 绝对路径（Windows 驱动器号或 Unix /）
        if (normalized.StartsWith('/'))
            return false;

        // Backslashes are already turned into '/', so "\dir" was caught by the leading-slash test
        // above. This second-character test catches drive forms such as "C:/x" and the
        // drive-relative "C:x".
        if (normalized.Length >= 2 && normalized[1] == ':')
            return false; // C:\ / D:/ 等

        // 路径穿越
        var parts = normalized.Split('/');
        // Only a segment that is exactly ".." is rejected; "..a", "a..b" and "." segments pass.
        foreach (var p in parts)
        {
            if (p == "..")
                return false;
        }

        // 禁止非法文件名字符
        var invalidChars = Path.GetInvalidFileNameChars().Where(c => c != '/').ToArray();
        // The platform's invalid filename set, minus '/', so separators stay legal. On Windows it
        // includes ':', '*', '?' and '|'; its '\' entry never matches because backslashes were
        // normalized.
        if (normalized.IndexOfAny(invalidChars) >= 0)
            return false;

        return true;
    }

    // ════════════════════════════════════════════════════════════════════
    // 文件 MD5 计算
    // ════════════════════════════════════════════════════════════════════

    /// <summary>计算本地文件的 MD5（小写十六进制），失败返回 null。</summary>
    private static string? CalculateFileMd5(string filePath)
    {
        // A missing file and any read error both give null, which CheckIncrementalUpdateAsync
        // treats as "download this file".
        try
        {
            if (!File.Exists(filePath))
                return null;

            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hash = md5.ComputeHash(stream);
            // Convert.ToHexString emits uppercase, so the result is lowered. The callers compare
            // ignoring case anyway.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 增量更新 · 检查差异
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 检查增量更新：下载 manifest → 验证 → 对比本地文件 → 返回差异列表。
    /// </summary>
    public static async Task<IncrementalUpdateResult> CheckIncrementalUpdateAsync()
    {
        // The result starts with HasUpdate false and Error null, so an empty result means up to
        // date while a set Error means failure.
        var result = new IncrementalUpdateResult();

        try
        {
            var manifest = await DownloadManifestAsync();
            if (manifest == null)
            {
                result.Error = "更新服务器无响应或 manifest 验证失败";
                return result;
            }

            // The manifest is attached before the version test, so callers can still read it when
            // no update is needed.
            result.Manifest = manifest;

            // 版本比较：只有 manifest 里的新版本才值得检查
            var currentVer = CurrentVersion();
            if (!IsNewer(manifest.Version, currentVer))
            {
                // 已是最新
                return result;
            }

            // Local copies are resolved against the same base directory that
            // ApplyNonCriticalUpdates later writes into.
            var baseDir = AppContext.BaseDirectory;

            foreach (var file in manifest.Files)
            {
                // Manifest paths use '/'; they are converted to the platform separator before
                // Path.Combine.
                var localPath = Path.Combine(baseDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                var localMd5 = CalculateFileMd5(localPath);

                // 本地文件不存在 → 需要下载
                // 本地 MD5 与 manifest 不匹配 → 需要下载
                if (localMd5 == null || !string.Equals(localMd5, file.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    result.NeedUpdateFiles.Add(file);
                    // The total comes from manifest sizes of the differing files only, not from
                    // measured bytes.
                    result.TotalDownloadSize += file.Size;

                    // Critical files stay in NeedUpdateFiles as well, so they are downloaded with
                    // the rest and only their installation is deferred.
                    if (file.IsCritical)
                        result.CriticalFiles.Add(file);
                }
            }

            // A newer version whose files all already match still reports no update.
            result.HasUpdate = result.NeedUpdateFiles.Count > 0;
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions become Error text; HasUpdate stays false and any partly filled lists are
            // returned as they are.
            result.Error = ex.Message;
            return result;
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 增量更新 · 下载文件到临时目录
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 将需要更新的文件下载到临时目录，下载完成后逐文件 MD5 校验。
    /// </summary>
    /// <param name="files">需要下载的文件列表</param>
    /// <param name="progressCallback">进度回调 (已完成数, 总数, 已下载字节, 总字节)</param>
    /// <returns>(成功, 临时目录路径, 错误信息)</returns>
    public static async Task<(bool Ok, string? TempDir, string? Error)> DownloadUpdatesAsync(
        List<ManifestFile> files,
        Action<int, int, long, long>? progressCallback = null)
    {
        try
        {
            // 清理残留临时目录
            if (Directory.Exists(UpdateTempDir))
                Directory.Delete(UpdateTempDir, true);

            // After the delete above, the folder holds only this call's files. That matters
            // because ApplyNonCriticalUpdates moves every file it finds there.
            Directory.CreateDirectory(UpdateTempDir);

            // 路径穿越防护：规范化临时根目录
            var tempRootFull = Path.GetFullPath(UpdateTempDir);

            int completed = 0;
            long totalDownloaded = 0;
            // Progress bytes use manifest sizes, so the reported totals can differ from what
            // actually crossed the network.
            long totalSize = files.Sum(f => f.Size);

            // Files are fetched one at a time. The first failure returns immediately, and files
            // already verified stay in the temp folder.
            foreach (var file in files)
            {
                // 安全路径检查
                if (!IsSafeRelativePath(file.Path))
                    return (false, null, $"不安全路径被拒绝: {file.Path}");

                // 构建下载 URL（将反斜杠转为正斜杠）
                var relUrl = file.Path.Replace('\\', '/');
                // The relative path is appended as-is; the base URL plus "plugins/a.dll" gives
                // ".../updates/latest/plugins/a.dll".
                var url = UpdateBaseUrl + relUrl;

                // URL 安全检查：URL 必须以已知更新基址开头
                if (!url.StartsWith(UpdateBaseUrl, StringComparison.OrdinalIgnoreCase))
                    return (false, null, $"文件 URL 不合法: {url}");

                // 构建临时文件路径
                var tempPath = Path.Combine(UpdateTempDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

                // 路径穿越检查：确保临时路径在临时根目录内
                var tempFileFull = Path.GetFullPath(tempPath);
                // Besides the prefix, the next character must be a separator, so a sibling such as
                // "update_incremental2\x" is not taken as inside "update_incremental".
                if (!tempFileFull.StartsWith(tempRootFull, StringComparison.OrdinalIgnoreCase) ||
                    (tempFileFull.Length != tempRootFull.Length &&
                     tempFileFull[tempRootFull.Length] != Path.DirectorySeparatorChar))
                    return (false, null, $"路径穿越被拒绝: {file.Path}");

                // 确保目标目录存在
                var dir = Path.GetDirectoryName(tempPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // 下载（最多尝试 3 次）
                bool fileVerified = false;
                // Holds the latest exception message for this file, for the final error text.
                string? lastError = null;

                // Up to three attempts with no delay between them, ending early once a copy
                // verifies. A transfer error and a hash mismatch each use up one attempt.
                for (int attempt = 1; attempt <= 3 && !fileVerified; attempt++)
                {
                    try
                    {
                        // ResponseHeadersRead streams the body straight to disk instead of
                        // buffering it in memory.
                        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();

                        // 直接写入临时文件
                        await using var contentStream = await response.Content.ReadAsStreamAsync();
                        // File.Create truncates any partial file left by a previous attempt.
                        await using var fileStream = File.Create(tempPath);
                        await contentStream.CopyToAsync(fileStream);
                        // Both streams are disposed at the end of this try block, so the file is
                        // closed before CalculateFileMd5 reopens it.
                        await fileStream.FlushAsync();
                    }
                    catch (Exception dlEx)
                    {
                        // A failed transfer may leave a partial file; the check below hashes it
                        // and deletes it when it does not match.
                        lastError = dlEx.Message;
                        // 单次下载失败，继续重试
                    }

                    // 下载完成 → 计算 MD5 并校验
                    if (File.Exists(tempPath))
                    {
                        var localMd5 = CalculateFileMd5(tempPath);
                        if (localMd5 != null && string.Equals(localMd5, file.Md5, StringComparison.OrdinalIgnoreCase))
                        {
                            fileVerified = true;
                        }
                        else
                        {
                            // 校验失败 → 清理坏文件
                            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                            catch { /* 忽略清理错误 */ }
                        }
                    }
                }

                // When lastError is null here, every transfer completed but the hashes never
                // matched, hence the "MD5 不匹配" fallback text.
                if (!fileVerified)
                {
                    // 最终清理
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch { }
                    return (false, null, $"文件校验失败: {file.Path} （{lastError ?? "MD5 不匹配"})");
                }

                totalDownloaded += file.Size;
                completed++;
                // For files of 100, 200 and 300 bytes, the callbacks are (1,3,100,600),
                // (2,3,300,600) and (3,3,600,600).
                progressCallback?.Invoke(completed, files.Count, totalDownloaded, totalSize);
                lastError = null; // 成功，清除错误
            }

            // The returned path is UpdateTempDir as configured, not its full-path form.
            return (true, UpdateTempDir, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 增量更新 · 应用非关键文件（原地覆盖）
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 将临时目录中的非关键文件原地覆盖到应用安装目录。
    /// 关键文件由 Updater.exe 处理。
    /// </summary>
    /// <returns>成功应用的文件数量</returns>
    public static int ApplyNonCriticalUpdates(string tempDir, List<ManifestFile> criticalFiles)
    {
        int applied = 0;
        var rootFull = Path.GetFullPath(AppContext.BaseDirectory);
        // Critical paths are lowercased for a case-insensitive match against relPath, which is
        // normalized to '/'.
        var criticalSet = criticalFiles.Select(f => f.Path.ToLowerInvariant()).ToHashSet();
        var tempRootFull = Path.GetFullPath(tempDir);

        // 预先取得全部文件列表，避免移动文件时影响枚举
        var allFiles = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories);

        // GetFiles returns a complete array before any file is moved, so moving files does not
        // disturb the loop.
        foreach (var sourceFile in allFiles)
        {
            // The tempDir prefix is stripped. For example, "<tempDir>\plugins\a.dll" becomes
            // "plugins/a.dll", which is then matched against the critical set and skipped if it is
            // there.
            var relPath = sourceFile.Substring(tempDir.Length)
                .TrimStart(Path.DirectorySeparatorChar)
                .Replace('\\', '/');

            // 跳过关键文件（留给 Updater.exe）
            if (criticalSet.Contains(relPath.ToLowerInvariant()))
                continue;

            // 安全检查
            if (!IsSafeRelativePath(relPath))
                continue;

            // Any failure for one file is logged and skipped; the loop goes on with the remaining
            // files.
            try
            {
                // 目标路径：安装目录 + 相对路径
                var targetPath = Path.Combine(rootFull, relPath.Replace('/', Path.DirectorySeparatorChar));

                // 确保目标路径在安装目录内（路径穿越防护）
                var targetFull = Path.GetFullPath(targetPath);
                var rootTrimmed = rootFull.TrimEnd(Path.DirectorySeparatorChar);
                // The root is compared with a trailing separator so "App2\x" does not match root
                // "App"; a target equal to the root itself is also accepted.
                if (!targetFull.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(targetFull, rootTrimmed, StringComparison.OrdinalIgnoreCase))
                    continue; // 路径越界 → 跳过

                // 源文件也在临时目录内
                var srcFull = Path.GetFullPath(sourceFile);
                // This guards the source side the same way the check above guards the target,
                // though without the separator-boundary test.
                if (!srcFull.StartsWith(tempRootFull, StringComparison.OrdinalIgnoreCase))
                    continue;

                var targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                // 删除旧文件（如果存在）
                if (File.Exists(targetPath))
                    File.Delete(targetPath);

                // The old file is deleted first because File.Move without overwrite throws if the
                // target exists. If the delete fails, for example on a locked file, the source
                // stays in tempDir.
                File.Move(sourceFile, targetPath);
                // Only completed moves are counted; callers can compare this with the non-critical
                // file count to detect skips.
                applied++;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Update] 应用文件失败 {relPath}: {ex.Message}");
            }
        }

        // The files that were not moved stay in tempDir, where the updater receives them as its
        // --source.
        return applied;
    }

    // ════════════════════════════════════════════════════════════════════
    // 启动更新器处理关键文件
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 启动 Updater.exe，传入安装目录、临时目录和主进程 PID。
    /// Updater.exe 完成后重启主程序。
    /// </summary>
    /// <returns>是否成功启动 Updater.exe</returns>
    public static bool LaunchUpdaterAndRestart(string tempDir)
    {
        // 检查 Updater.exe 是否存在且完整：
        // 同目录存在 Updater.dll，或文件大小 > 1MB（空占位文件会被拒绝）
        static bool IsCompleteUpdater(string exePath)
        {
            // A nested function shared by both lookups below; any I/O error counts as incomplete.
            try
            {
                if (!File.Exists(exePath)) return false;
                var dir = Path.GetDirectoryName(exePath)!;
                var otherFile = Path.Combine(dir, "Updater.dll");
                // An Updater.dll beside the exe counts as complete whatever the exe's size.
                if (File.Exists(otherFile))
                    return true;
                var info = new FileInfo(exePath);
                // Otherwise the exe alone must exceed 1,048,576 bytes; a smaller exe with no
                // Updater.dll is rejected.
                return info.Length > 1048576; // 1MB+
            }
            catch
            {
                return false;
            }
        }

        try
        {
            var mainExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(mainExe))
                return false;

            var appDir = Path.GetDirectoryName(mainExe);
            if (string.IsNullOrEmpty(appDir))
                return false;

            // 优先使用安装目录中的完整 Updater.exe
            var updaterExe = Path.Combine(appDir, "Updater.exe");
            // The install directory is tried first, then tempDir, where a freshly downloaded
            // Updater.exe may sit.
            if (!IsCompleteUpdater(updaterExe))
            {
                // 安装目录里只有空占位文件，退而求其次看 temp 里有没有完整版
                updaterExe = Path.Combine(tempDir, "Updater.exe");
                if (!IsCompleteUpdater(updaterExe))
                    return false;
            }

            // The updater receives this process's ID as --wait-pid.
            var pid = Environment.ProcessId;
            // Arguments containing a space are wrapped in quotes with inner quotes doubled, so my
            // "x" y becomes "my ""x"" y". Arguments without spaces pass unchanged.
            var args = Environment.GetCommandLineArgs().Skip(1)
                .Select(a => a.Contains(' ') ? "\"" + a.Replace("\"", "\"\"") + "\"" : a);
            // The joined line is encoded as UTF-16LE and then Base64, so quotes and spaces travel
            // as one token; the updater must decode with the same encoding.
            var argsBase64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(string.Join(' ', args)));

            // appDir and tempDir are placed inside double quotes without escaping.
            var psi = new ProcessStartInfo
            {
                FileName = updaterExe,
                Arguments = $"--target \"{appDir}\" --source \"{tempDir}\" --wait-pid {pid} --restart-args \"{argsBase64}\"",
                UseShellExecute = true,
                WorkingDirectory = appDir!,    // 工作目录 = 安装目录
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };

            // The method returns once the process has started. It neither waits on the updater nor
            // ends the current process.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Update] 启动 Updater.exe 失败: {ex.Message}");
            return false;
        }
    }

    // ════════════════════════════════════════════════════════════════════
    // 整包更新 · 检查与版本比较
    // ════════════════════════════════════════════════════════════════════

    /// <summary>检查更新。通过 ApiService 查询服务器。</summary>
    public static async Task<UpdateInfo?> CheckAsync(ApiService api)
    {
        // Transport failure, empty body, has_update false and any parse problem all give the same
        // null.
        var (ok, json, _) = await api.CheckUpdateAsync();
        if (!ok || string.IsNullOrEmpty(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetProperty throws when a key is missing, and the catch turns that into null; every
            // key except latest_build is required.
            var hasUpdate = root.GetProperty("has_update").GetBoolean();
            if (!hasUpdate) return null;

            return new UpdateInfo
            {
                Version = root.GetProperty("latest_version").GetString(),
                Build = root.TryGetProperty("latest_build", out var bv) ? bv.GetInt32() : 0,
                Url = root.GetProperty("download_url").GetString(),
                Md5 = root.GetProperty("md5").GetString(),
                Changelog = root.GetProperty("changelog").GetString(),
                Mandatory = root.GetProperty("mandatory").GetBoolean(),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>对比版本号。serverVersion 若为空或非法，返回 false。</summary>
    public static bool IsNewer(string? serverVersion, string localVersion)
    {
        if (string.IsNullOrEmpty(serverVersion)) return false;
        try
        {
            return Version.Parse(serverVersion) > Version.Parse(localVersion);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 对比版本号（精确到 build）：
    /// If version string has 3 segments and server build > 0, synthesize 4th segment.
    /// </summary>
    public static bool NeedUpdate(UpdateInfo? info)
    {
        // The URL is required too, so update info without a download address never triggers an
        // update.
        if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.Url))
            return false;

        var serverVer = info.Version;

        // Synthesize 4th version segment from build number when server reports build > 0
        var serverSegCount = info.Version.Split('.').Length;
        if (serverSegCount == 3 && info.Build > 0)
            serverVer = $"{info.Version}.{info.Build}";

        var localVer = CurrentVersion();
        if (IsNewer(serverVer, localVer))
            return true;

        return false;
    }

    /// <summary>取当前运行时版本。</summary>
    public static string CurrentVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
    }

    // ════════════════════════════════════════════════════════════════════
    // 增量更新 · MD5 缓存（快速路径）
    // ════════════════════════════════════════════════════════════════════

    /// <summary>上次成功更新的 manifest 标识文件路径。</summary>
    private static string LastUpdateMd5File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelsaNex", "last_update_manifest.txt");

    /// <summary>读取上次更新时记录的 manifest 标识。无记录返回 null。</summary>
    public static string? GetLastUpdateMd5()
    {
        // Read errors are swallowed and reported as "no record".
        try { if (File.Exists(LastUpdateMd5File)) return File.ReadAllText(LastUpdateMd5File).Trim(); }
        catch { }
        return null;
    }

    /// <summary>保存当次更新的 manifest 标识。</summary>
    public static void SaveLastUpdateMd5(string md5)
    {
        try
        {
            var dir = Path.GetDirectoryName(LastUpdateMd5File);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Null is stored as an empty file, which GetLastUpdateMd5 later returns as "" rather
            // than null.
            File.WriteAllText(LastUpdateMd5File, md5 ?? "");
        }
        catch { }
    }

    /// <summary>将指向默认服务器地址的下载 URL 改写为当前生效的 API 地址。</summary>
    public static string NormalizeDownloadUrl(string url)
    {
        try
        {
            var cur = App.ApiBaseUrl.TrimEnd('/');
            // When the current base is already the default address, URLs are left as they are.
            if (string.Equals(cur, "http://203.0.113.10", StringComparison.OrdinalIgnoreCase))
                return url;
            // Only the leading default-address text is replaced, so "<default>/files/p.zip"
            // becomes "<current base>/files/p.zip".
            if (url.StartsWith("http://203.0.113.10", StringComparison.OrdinalIgnoreCase))
                return cur + url["http://203.0.113.10".Length..];
        }
        catch { }
        return url;
    }

    // ════════════════════════════════════════════════════════════════════
    // 整包下载与应用
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 下载安装包或 ZIP 压缩包到临时目录。返回是否成功及下载文件的完整路径。
    /// </summary>
    /// <param name="progressCallback">进度回调（已下载字节, 总字节）</param>
    public static async Task<(bool Ok, string? FilePath, bool IsZip, bool IsInstaller, string? Error)> DownloadAsync(
        string url, string expectedMd5,
        Action<long, long>? progressCallback = null)
    {
        try
        {
            // 规范化 URL：改写为当前生效地址
            url = NormalizeDownloadUrl(url);

            var updateDir = Path.Combine(Path.GetTempPath(), "PelsaNex", "update");
            Directory.CreateDirectory(updateDir);

            // 清理旧的更新文件
            try
            {
                // Leftovers from an earlier run are removed; a locked file stops this cleanup
                // silently and the download goes on.
                foreach (var old in Directory.GetFiles(updateDir)) File.Delete(old);
                foreach (var dir in Directory.GetDirectories(updateDir)) Directory.Delete(dir, true);
            }
            catch { }

            var downloadFile = Path.Combine(updateDir, "update_package.bin");

            // 使用 HttpClient 直接下载
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws, and the outer catch returns "下载失败: " plus the message.
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the callback receives 0 as its total. The whole body
            // is then held in memory as one byte array.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;

            // 手动读取以支持进度
            var responseStream = await ReadContentWithProgressAsync(response.Content, totalBytes, progressCallback);

            // MD5 校验（readContentWithProgress 已返回完整 byte[]）；没有校验值的包不安装
            var localMd5 = Convert.ToHexString(MD5.HashData(responseStream)).ToLowerInvariant();
            // A blank expected MD5 refuses the package, and nothing is written to disk when the
            // check fails.
            if (string.IsNullOrWhiteSpace(expectedMd5) || !string.Equals(localMd5, expectedMd5.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return (false, null, false, false, "文件校验失败（文件可能已损坏）");
            }

            // responseStream 已读取完全部内容，直接写入文件
            File.WriteAllBytes(downloadFile, responseStream);

            // 通过魔术数字判断文件类型（比 URL 扩展名更可靠）
            var isZip = responseStream.Length >= 4 && responseStream[0] == 0x50 && responseStream[1] == 0x4B && responseStream[2] == 0x03 && responseStream[3] == 0x04;
            // The bytes do not distinguish an installer from a plain file; non-ZIP content counts
            // as an installer only if the URL contains "Setup.exe" or "Installer", ignoring case.
            var isExe = !isZip && (url.Contains("Setup.exe", StringComparison.OrdinalIgnoreCase) ||
                                   url.Contains("Installer", StringComparison.OrdinalIgnoreCase));

            if (isZip)
            {
                // 解压 ZIP 到临时目录
                var extractDir = Path.Combine(updateDir, "extracted");
                Directory.CreateDirectory(extractDir);
                // Extraction overwrites existing entries; the folder is under updateDir, which was
                // emptied above.
                System.IO.Compression.ZipFile.ExtractToDirectory(downloadFile, extractDir, true);

                // After extraction the archive is deleted, and the returned path is the extracted
                // folder.
                File.Delete(downloadFile);
                return (true, extractDir, true, false, null);
            }

            // 重命名为正确类型
            var finalName = isExe ? "installer.exe" : "update.bin";
            var finalPath = Path.Combine(updateDir, finalName);
            // The move relies on the earlier cleanup having removed an older file of the same
            // name.
            File.Move(downloadFile, finalPath);

            return (true, finalPath, false, isExe, null);
        }
        catch (Exception ex)
        {
            // Any exception, including an extraction or move failure, is reported with the "下载失败"
            // prefix.
            return (false, null, false, false, "下载失败: " + ex.Message);
        }
    }

    /// <summary>流式读取下载内容，回调进度。</summary>
    private static async Task<byte[]> ReadContentWithProgressAsync(HttpContent content, long totalBytes,
        Action<long, long>? progressCallback)
    {
        await using var stream = await content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        // Reads 80 KB chunks and calls back once per chunk. A 200,000-byte body read in full
        // chunks reports 81920, 163840 and 200000.
        var buffer = new byte[81920];
        long totalRead = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            ms.Write(buffer, 0, read);
            totalRead += read;
            progressCallback?.Invoke(totalRead, totalBytes);
        }
        // ToArray returns a copy of the buffered bytes.
        return ms.ToArray();
    }

    /// <summary>
    /// 启动后台更新脚本：替换文件或运行安装包，完成后启动程序。
    /// </summary>
    public static bool ApplyAndRestart(string sourcePath, bool isZip, bool isInstaller = false)
    {
        try
        {
            var currentExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(currentExe))
                return false;

            var currentDir = Path.GetDirectoryName(currentExe);
            if (string.IsNullOrEmpty(currentDir))
                return false;

            // 构建 PowerShell 更新脚本（Base64 编码后隐藏运行）
            var updateDir = Path.Combine(Path.GetTempPath(), "PelsaNex", "update");
            Directory.CreateDirectory(updateDir);
            // The script's last step removes this path.
            var batFile = Path.Combine(updateDir, "update.cmd");

            // 单引号字符串中的单引号需成对转义
            var src = (sourcePath ?? "").Replace("'", "''");
            var exe = currentExe.Replace("'", "''");
            var dir = currentDir.Replace("'", "''");
            var bat = batFile.Replace("'", "''");

            string script;
            // isInstaller wins over isZip. Every script starts with a two-second pause, and no
            // process ID is passed for it to wait on.
            if (isInstaller)
            {
                // 运行安装程序并等待结束，之后启动程序
                script = "Start-Sleep -Seconds 2; Start-Process -FilePath '" + src + "' -Wait; "
                       + $"if (Test-Path -LiteralPath '{exe}') {{ Start-Process -FilePath '{exe}' }}; "
                       + "Remove-Item -LiteralPath '" + bat
                       + "' -Force -ErrorAction SilentlyContinue";
            }
            else if (isZip)
            {
                // 将解压目录的内容复制到安装目录
                script = "Start-Sleep -Seconds 2; if (Test-Path -LiteralPath '" + src
                       + "') { Copy-Item -Path (Join-Path '" + src
                       + "' '*') -Destination '" + dir
                       + "' -Recurse -Force; Remove-Item -LiteralPath '" + src
                       + "' -Recurse -Force -ErrorAction SilentlyContinue }; Start-Process -FilePath '" + exe
                       + "'; Remove-Item -LiteralPath '" + bat
                       + "' -Force -ErrorAction SilentlyContinue";
            }
            else
            {
                // 直接替换主程序
                script = "Start-Sleep -Seconds 2; "
                       + $"Copy-Item -LiteralPath '{src}' -Destination '{exe}' -Force; "
                       + "Remove-Item -LiteralPath '" + src
                       + "' -Force -ErrorAction SilentlyContinue; Start-Process -FilePath '" + exe
                       + "'; Remove-Item -LiteralPath '" + bat
                       + "' -Force -ErrorAction SilentlyContinue";
            }

            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            var arg = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));

            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c powershell -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + arg,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Success means only that the process started; the script's result is never observed.
            Process.Start(psi);

            return true;
        }
        catch
        {
            // Any exception during setup or process start gives false.
            return false;
        }
    }
}
