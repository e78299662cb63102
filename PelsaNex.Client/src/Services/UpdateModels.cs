/*
 * The update check's models. UpdateManifest is the server's manifest.json and the
 * update_manifest.json that the staged folder hands to the updater, which reads the same format.
 */
using System.Text.Json.Serialization;

namespace PelsaNex.Client.Services;

/// <summary>整包更新信息（服务器 check-update 的结果）。</summary>
public class UpdateInfo
{
    public string? Version { get; set; }
    public int Build { get; set; }
    public string? Url { get; set; }
    public string Md5 { get; set; } = "";
    public string? Changelog { get; set; }
    public bool Mandatory { get; set; }
}

/// <summary>增量更新清单。</summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public string ReleaseTime { get; set; } = "";
    public int FileCount { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    public string? Signature { get; set; }
    public string? UpdateNotes { get; set; }
}

/// <summary>清单中的一个文件。</summary>
public class ManifestFile
{
    public string Path { get; set; } = "";
    public string Md5 { get; set; } = "";
    public long Size { get; set; }
    [JsonPropertyName("critical")]
    public bool IsCritical { get; set; }
}

/// <summary>增量更新检查结果：需要下载的文件与其中的关键文件。</summary>
public class IncrementalUpdateResult
{
    public bool HasUpdate { get; set; }
    public string? Error { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public List<ManifestFile> NeedUpdateFiles { get; } = new();
    public List<ManifestFile> CriticalFiles { get; } = new();
    public long TotalDownloadSize { get; set; }
}
