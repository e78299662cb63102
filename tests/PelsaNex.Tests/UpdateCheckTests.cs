/*
 * Runs UpdateService against the shared FakeServer fixture: finding a newer build, the MD5 rule
 * for keeping a full package, and refusing an incremental manifest whose signature does not
 * verify.
 */
using PelsaNex.Client.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>The splash's update check, against the fake server.</summary>
[Collection("server")]
public class UpdateCheckTests(FakeServer server)
{
    [Fact]
    public async Task SoftwareUpdateCheckFindsANewerBuild()
    {
        server.Reply("/dlc", 200, """{"has_update":true,"latest_version":"1.0.0","latest_build":3,"download_url":"http://127.0.0.1/u.zip","md5":"abc","changelog":"修复","mandatory":false}""");

        var info = await UpdateService.CheckAsync(ApiService.Instance);

        Assert.Equal("1.0.0", info!.Version);
        // 1.0.0 with build 3 is 1.0.0.3, newer than this assembly's 1.0.0.0
        Assert.True(UpdateService.NeedUpdate(info));
    }

    [Fact]
    public async Task FullPackageIsKeptOnlyWhenItsMd5IsGivenAndMatches()
    {
        server.Reply("/pkg/update.bin", 200, "new build");
        var url = server.BaseUrl + "pkg/update.bin";

        // An empty MD5 gives a failed result with no file path; a matching one leaves the
        // downloaded text on disk.
        var withoutMd5 = await UpdateService.DownloadAsync(url, "");
        var matching = await UpdateService.DownloadAsync(url, "04b3afef128726744907bbc1383147f9");

        Assert.False(withoutMd5.Ok);
        Assert.Null(withoutMd5.FilePath);
        Assert.True(matching.Ok, matching.Error);
        Assert.Equal("new build", File.ReadAllText(matching.FilePath!));
    }

    [Fact]
    public async Task IncrementalUpdateRefusesAManifestWithoutAValidSignature()
    {
        server.Reply("/updates/latest/manifest.json", 200,
            """{"version":"9.0.0.0","releaseTime":"2026-12-01","fileCount":1,"files":[{"path":"PelsaNex.dll","md5":"00","size":1,"critical":true}],"signature":"AAAA"}""");

        var result = await UpdateService.CheckIncrementalUpdateAsync();

        // The request was made, so the manifest was fetched and then refused; the error comes from
        // checking it, not from a failed download.
        Assert.NotEmpty(server.RequestsTo("/updates/latest/manifest.json"));
        Assert.False(result.HasUpdate);
        Assert.NotNull(result.Error);
        Assert.Empty(result.NeedUpdateFiles);
    }
}
