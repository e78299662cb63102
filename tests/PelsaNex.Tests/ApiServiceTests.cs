/*
 * Drives ApiService's calls for sign-in, sign-up, password reset, profile, gift cards, payment,
 * backup, feedback, announcements, config and reports against the shared FakeServer, then checks
 * both what each call returned and the request the server recorded. Each test first registers
 * canned replies by path prefix and then makes the calls. Tests of the "server" collection share
 * one server and one ApiService instance, so replies and recorded requests from earlier tests stay
 * in place. That is why most checks read the last request to a path. It is also why a later Reply
 * to the same prefix replaces an earlier one.
 */
using System.Text.Json;
using PelsaNex.Client.Services;
using PelsaNex.Client.Views;
using PelsaNex.Services;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>
/// The account (sign-in, sign-up, password reset, profile), payment, optimization backup,
/// feedback, home and report jobs through ApiService, against the fake server. Paths and the
/// auth scheme are the keys the client's api holder gives.
/// </summary>
[Collection("server")]
public class ApiServiceTests(FakeServer server)
{
    /// <summary>
    /// All tests go through this one instance, so a Token stored by one test stays for the tests
    /// after it. Tests that need a token either sign in first or set Token themselves.
    /// </summary>
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task SignInKeepsTheServersTokenAndSendsItWithLaterCalls()
    {
        // When prefixes overlap, the server answers with the reply whose prefix is longest.
        // Replies registered by earlier tests in the collection keep answering any path they
        // match.
        server.Reply("/dnh", 200, """{"ok":true,"token":"tok-1"}""");
        server.Reply("/dmy", 200, """{"ok":true,"user":{"id":7,"username":"alice","nickname":"A","avatar":"/a/7.png"}}""");

        var (ok, token, _) = await Api.LoginAsync("alice", "secret");
        var (profileOk, profile, _) = await Api.GetUserProfileAsync();

        Assert.True(ok);
        Assert.Equal("tok-1", token);
        // Requests to /dnh from other tests stay recorded, so the check reads the last one, which
        // is this test's sign-in.
        Assert.Contains("\"username\":\"alice\"", server.RequestsTo("/dnh").Last().Body);
        Assert.True(profileOk);
        Assert.Equal("/a/7.png", profile!.Avatar);
        // The header is "dni " followed by the token from the sign-in reply, which shows that
        // LoginAsync stores the token for later calls.
        Assert.Equal("dni tok-1", server.RequestsTo("/dmy").Last().Authorization);
    }

    [Fact]
    public async Task SignInRefusedByTheServerGivesItsMessageAndNoToken()
    {
        // The reply's HTTP status is 200, so the refusal comes only from "ok":false in the body;
        // the client passes the body's msg through unchanged.
        server.Reply("/dnh", 200, """{"ok":false,"msg":"密码错误"}""");

        var (ok, token, msg) = await Api.LoginAsync("alice", "wrong");

        Assert.False(ok);
        Assert.Null(token);
        Assert.Equal("密码错误", msg);
    }

    [Fact]
    public async Task SignUpAndPasswordResetSendTheirFieldsAndReportTheServersAnswer()
    {
        server.Reply("/dnw", 200, """{"ok":true,"devCode":"123456"}""");
        server.Reply("/dnm", 200, """{"ok":true,"token":"tok-new"}""");
        server.Reply("/dlf", 200, """{"ok":true,"devCode":"654321"}""");
        server.Reply("/dnv", 200, """{"ok":false,"msg":"验证码错误"}""");

        var (codeSent, devCode, _) = await Api.SendRegisterCodeAsync("bob@example.com");
        // The devCode from the send-code reply is used as the verification code here; the /dnm
        // body check below confirms "123456" was sent.
        var (registered, _) = await Api.RegisterAsync("bob", "pw-1", "Bob", "bob@example.com", devCode);
        var (resetCodeSent, resetCode, _) = await Api.ForgotPasswordAsync("bob");
        var (reset, resetMsg) = await Api.ResetPasswordAsync("bob", "000000", "pw-2");

        Assert.True(codeSent);
        Assert.Contains("\"email\":\"bob@example.com\"", server.RequestsTo("/dnw").Last().Body);
        Assert.True(registered);
        Assert.Contains("\"code\":\"123456\"", server.RequestsTo("/dnm").Last().Body);
        // The new account's token goes with the calls after sign-up.
        Assert.Equal("dni tok-new", server.RequestsTo("/dlf").Last().Authorization);
        Assert.True(resetCodeSent);
        Assert.Equal("654321", resetCode);
        // Here too the HTTP status is 200, and reset is false only because the body says
        // "ok":false.
        Assert.False(reset);
        Assert.Equal("验证码错误", resetMsg);
        Assert.Contains("\"newPassword\":\"pw-2\"", server.RequestsTo("/dnv").Last().Body);
    }

    [Fact]
    public async Task ProfileListsGiftCardsActivatesOneAndChangesThePassword()
    {
        // The card fields arrive under the keys dlm, dln, dlp and dlv. The check below shows that
        // dlm becomes Id (5), dln becomes Tier ("extreme") and dlp becomes DurationHours (24).
        server.Reply("/dlj", 200, """{"cwm":true,"dll":[{"dlm":5,"dln":"extreme","dlp":24,"dlv":false}]}""");
        server.Reply("/dkq", 200, """{"cwm":true,"dks":24}""");
        server.Reply("/dkw", 200, """{"ok":false,"msg":"原密码错误"}""");

        var (listed, cards, _) = await Api.GetMyGiftCardsAsync();
        var card = Assert.Single(cards!);
        // The card's Id is appended to the path, giving /dkq5, while the machine id goes in the
        // body; the dks value in the reply becomes hours.
        var (activated, hours, _) = await Api.ActivateGiftCardAsync(card.Id, "FP");
        var (changed, changeMsg) = await Api.ChangePasswordAsync("old-pw", "new-pw", "new-pw");

        Assert.True(listed);
        Assert.Equal((5, "extreme", 24), (card.Id, card.Tier, card.DurationHours));
        Assert.True(activated);
        Assert.Equal(24, hours);
        Assert.Contains("\"machineId\":\"FP\"", Assert.Single(server.RequestsTo("/dkq5")).Body);
        Assert.False(changed);
        Assert.Equal("原密码错误", changeMsg);
        Assert.Contains("\"oldPassword\":\"old-pw\"", server.RequestsTo("/dkw").Last().Body);
    }

    [Fact]
    public async Task PayStatusIsUnpaidThenPaidAsTheServerSays()
    {
        // Registering /dnl a second time replaces the first reply, so the two queries see pending
        // and then paid. The order number is appended to the path, which is why two requests start
        // with /dnlP-2.
        server.Reply("/dnl", 200, """{"ok":true,"paid":false,"status":"pending"}""");
        var first = await Api.QueryPayStatusAsync("P-2");
        server.Reply("/dnl", 200, """{"ok":true,"paid":true,"status":"paid"}""");
        var second = await Api.QueryPayStatusAsync("P-2");

        Assert.Equal((true, false), (first.ok, first.paid));
        Assert.Equal((true, true), (second.ok, second.paid));
        Assert.Equal(2, server.RequestsTo("/dnlP-2").Length);
    }

    [Fact]
    public async Task OptimizationBackupIsUploadedAndReadBackInTheFormThePageReads()
    {
        // As OptimizePage.EnsureBackupAsync serializes, uploads and downloads it.
        var fingerprint = HardwareFingerprintHelper.GetFingerprint() ?? "";
        // Only FullKey and Value are set. Reading the entry back gives Type "String", so after the
        // round trip BackupEntry carries "String" when no type is given.
        var backupJson = JsonSerializer.Serialize(new List<BackupEntry> { new() { FullKey = @"HKCU\Control Panel\Mouse\MouseSpeed", Value = "1" } });
        server.Reply("/doe", 200, """{"ok":true}""");
        // The backup JSON travels as a string inside the reply's data field, so it is parsed twice
        // further down: once as BackupResponse, then its Data as the list.
        server.Reply("/dle", 200, JsonSerializer.Serialize(new { ok = true, data = backupJson }));

        var (uploaded, _) = await Api.UploadBackupAsync(Sk.ddx, backupJson, fingerprint);
        var (downloaded, data, _) = await Api.DownloadBackupAsync(fingerprint);

        Assert.True(uploaded);
        using var upload = JsonDocument.Parse(Assert.Single(server.RequestsTo("/doe")).Body);
        Assert.Equal(backupJson, upload.RootElement.GetProperty("data").GetString());
        Assert.Equal(fingerprint, upload.RootElement.GetProperty("hardwareFingerprint").GetString());
        Assert.True(downloaded);
        // The fingerprint is URI-escaped onto /dle; when GetFingerprint gives null, the
        // fingerprint is "" and the path is just /dle.
        Assert.Single(server.RequestsTo("/dle" + Uri.EscapeDataString(fingerprint)));
        // The reply's keys are lowercase (ok, data), so matching them to the Ok and Data
        // properties needs case-insensitive names.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var resp = JsonSerializer.Deserialize<BackupResponse>(data!, options);
        Assert.True(resp!.Ok);
        var entry = Assert.Single(JsonSerializer.Deserialize<List<BackupEntry>>(resp.Data, options)!);
        Assert.Equal((@"HKCU\Control Panel\Mouse\MouseSpeed", "1", "String"), (entry.FullKey, entry.Value, entry.Type));
    }

    [Fact]
    public async Task PayOrderGivesTheOrderNumberAndQrCodeThePayWindowShows()
    {
        server.Reply("/dld", 200, """{"ok":true,"orderNo":"P-1","amount":19.9,"tierName":"极限","qrCode":"http://127.0.0.1/qr.png","expireMinutes":15}""");

        var result = await Api.CreatePayOrderAsync("extreme", "FP");

        Assert.True(result.ok);
        Assert.Equal("P-1", result.orderNo);
        Assert.Equal("http://127.0.0.1/qr.png", result.qrCode);
        Assert.Equal(15, result.expireMinutes);
    }

    [Fact]
    public async Task PrivilegeIsWhatTheServerSays()
    {
        server.Reply("/dla", 200, """{"ok":true,"hasPrivilege":false,"hasPaid":false,"price":19.9,"tierName":"极限","remainHours":0}""");

        // The price 19.9 from the JSON arrives as the decimal 19.9m.
        var (ok, hasPrivilege, hasPaid, price, _, _, _) = await Api.CheckPrivilegeAsync("extreme", "FP");

        Assert.True(ok);
        Assert.False(hasPrivilege);
        Assert.False(hasPaid);
        Assert.Equal(19.9m, price);
        // The tier and the machine id follow /dla in the path, with "dlb" between them. StartsWith
        // is used because the path may continue after them.
        Assert.StartsWith("/dlaextremedlbFP", server.RequestsTo("/dla").Last().PathAndQuery);
    }

    [Fact]
    public async Task HeartbeatOfABannedAccountRaisesUserBanned()
    {
        // A 403 whose body carries code "csi" raises OnUserBanned and makes HeartbeatAsync report
        // false.
        server.Reply("/dmz", 403, """{"code":"csi"}""");
        string? banned = null;
        void OnBanned(string m) => banned = m;
        Api.OnUserBanned += OnBanned;
        // Setting the token here makes the heartbeat independent of which earlier test left a
        // token on the shared instance. The handler is removed in finally so that the instance
        // does not keep it after this test.
        Api.Token = "tok-1";
        try
        {
            var (ok, _) = await Api.HeartbeatAsync("Windows 11");
            Assert.False(ok);
            Assert.NotNull(banned);
        }
        finally { Api.OnUserBanned -= OnBanned; }
    }

    [Fact]
    public async Task FeedbackIsPostedWithItsFields()
    {
        server.Reply("/dnx", 200, """{"ok":true,"id":3}""");

        var (ok, _) = await Api.SubmitFeedbackAsync("bug", "闪退", contact: "qq");

        Assert.True(ok);
        var body = server.RequestsTo("/dnx").Last().Body;
        Assert.Contains("\"type\":\"bug\"", body);
        Assert.Contains("\"contact\":\"qq\"", body);
    }

    [Fact]
    public async Task AnnouncementsForTheHomePage()
    {
        server.Reply("/dlh", 200, """{"ok":true,"count":1,"list":[{"id":1,"title":"维护通知","content":"今晚维护","type":"warning","createdAt":"2026-12-01T08:00:00"}]}""");

        var (ok, list, _) = await Api.GetAnnouncementsAsync();

        Assert.True(ok);
        Assert.Equal("维护通知", Assert.Single(list!).Title);
    }

    [Fact]
    public async Task OptimizationConfigIsRefusedWhenUnsignedFromAnUnofficialServerOrWhenItsSignatureFails()
    {
        // This config comes back as plain items with no signature; under the key
        // "refused-unsigned" the client refuses it and gives null content.
        server.Reply("/dlw", 200, """{"items":[{"id":"1","type":"reg","regPath":"HKCU\\Software\\X"}]}""");
        var unsigned = await Api.GetOptConfigAsync("refused-unsigned");

        // The payload is encrypted the way the client expects, but it is paired with a signature
        // of 256 zero bytes. That signature fails to verify, so the call reports msg "dmc".
        var payload = ConfigSecurity.Encrypt("""{"dmh":[]}""");
        server.Reply("/dlw", 200, $$"""{"dlx":"{{payload}}","dly":"{{Convert.ToBase64String(new byte[256])}}"}""");
        var tampered = await Api.GetOptConfigAsync("refused-tampered");

        // Exactly one request reached the server for this key, so the refusal did not lead to a
        // second request.
        Assert.Single(server.RequestsTo("/dlwrefused-unsigned"));
        Assert.False(unsigned.ok);
        Assert.Null(unsigned.content);
        Assert.False(tampered.ok);
        Assert.Equal("dmc", tampered.msg);
    }

    [Fact]
    public async Task QuantReportSectionsForTheSystemOverview()
    {
        server.Reply("/dmw", 200, """
            {"ok":true,
             "myStats":{"totalReports":4,"weekCount":1,"avgSuccessRate":97.5,"tiers":{"main":3}},
             "lastReport":{"tier":"main","successRate":98.2,"totalItems":50,"successItems":49,"createdAt":"2026-12-10T10:00:00"},
             "hwProfile":{"cpuModel":"AMD Ryzen 7 7800X3D","gpuCoreClockMHz":2520,"fingerprintShort":"AB12"},
             "peerCompare":{"totalMachines":1200,"sameCpuCount":40,"cpuRank":12}}
            """);

        var (report, _) = await Api.GetQuantReportAsync();

        Assert.Equal(4, report!.MyStats!.TotalReports);
        // SuccessRate is a double, so it is compared to 3 decimal places.
        Assert.Equal(98.2, report.LastReport!.SuccessRate, 3);
        Assert.Equal("AMD Ryzen 7 7800X3D", report.HwProfile!.CpuModel);
        Assert.Equal(2520, report.HwProfile.GpuCoreClockMHz);
        Assert.Equal(12, report.PeerCompare!.CpuRank);
    }

    [Fact]
    public async Task HardwareProfileIsSubmittedInTheBackgroundAfterAnOptimization()
    {
        server.Reply("/dny", 200, """{"ok":true}""");

        // TrySubmitSilently returns without waiting for the upload. The loop polls every 100 ms,
        // at most 100 times (about 10 s), until the request arrives.
        HardwareProfileService.TrySubmitSilently();
        for (int i = 0; i < 100 && server.RequestsTo("/dny").Length == 0; i++)
            await Task.Delay(100);

        var body = Assert.Single(server.RequestsTo("/dny")).Body;
        // The body carries this machine's device fingerprint and its logical processor count.
        Assert.Contains($"\"fingerprintHash\":\"{ConfigSecurity.GetDeviceFingerprint()}\"", body);
        Assert.Contains($"\"cpuThreads\":{Environment.ProcessorCount}", body);
    }
}
