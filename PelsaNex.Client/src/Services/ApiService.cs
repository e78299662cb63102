/*
 * Gives the client one shared object for talking to the server over HTTP: login and registration,
 * heartbeat, optimization config, reports, backups, payments, gift cards and the user profile.
 * Every request in this class goes through GetAsyncRetry, PostAsyncRetry, PostAsJsonRetry or
 * PutAsJsonRetry, which run the HttpClient call under a Polly retry policy chosen for reads or for
 * writes. The token returned by login or registration is stored in Token and installed as the
 * default Authorization header, so later calls carry it without passing it in. Each public request
 * method catches its own exceptions and reports failure through its return value, and three events
 * let the UI react to bans and maintenance found in heartbeat replies.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using PelsaNex.Services;
using Polly;
using Polly.Retry;
using Polly.Timeout;

namespace PelsaNex.Client.Services;

/// <summary>
/// Singleton: the constructor is private, so the only instance comes from Instance, and Token,
/// default headers and retry policies are shared by every caller.
/// </summary>
public class ApiService
{
    /// <summary>
    /// Null until Instance is first read, then holds the one instance for the rest of the process.
    /// </summary>
    private static ApiService? _instance;
    /// <summary>
    /// Created once in the constructor with the base address and default headers; LoginAsync and
    /// RegisterAsync later add the Authorization header here, so it applies to every request sent
    /// afterwards.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Both policy fields are assigned by EnsureRetryPolicies in the constructor; the
    /// null-forgiving initializers only satisfy nullability checks. The read policy also serves
    /// writes when AllowRetryOnWrites is true.
    /// </summary>
    private IAsyncPolicy<HttpResponseMessage> _retryPolicyRead = null!;
    private IAsyncPolicy<HttpResponseMessage> _retryPolicyWrite = null!;

    /// <summary>
    /// Posts the credentials as JSON and reads a LoginResponse. On Ok it stores the token and
    /// installs it as the default Authorization header with the scheme from api.dni(). Otherwise
    /// the server's Msg is returned, or a fallback text when the body deserializes to null; network
    /// and JSON errors become a message prefixed by api.dkt().
    /// </summary>
    public async Task<(bool ok, string? token, string? msg)> LoginAsync(string username, string password)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dnh(), new { username, password });
            var r = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            if (r?.Ok == true) { Token = r.Token; _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(api.dni(), Token); return (true, Token, null); }
            return (false, null, r?.Msg ?? api.cvb());
        }
        catch (Exception e) { return (false, null, api.dkt() + e.Message); }
    }

    /// <summary>
    /// Same flow as LoginAsync: a successful registration also stores the returned token and
    /// installs the Authorization header, so the user ends up signed in, though the token is not
    /// part of the returned tuple.
    /// </summary>
    public async Task<(bool ok, string? msg)> RegisterAsync(string username, string password, string nickname, string? email, string? code)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dnm(), new { username, password, nickname, email, code });
            var r = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            if (r?.Ok == true) { Token = r.Token; _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(api.dni(), Token); return (true, null); }
            return (false, r?.Msg ?? api.cuy());
        }
        catch (Exception e) { return (false, api.dkt() + e.Message); }
    }

    /// <summary>
    /// Returns failure before sending anything when no token is held. A success status may still
    /// carry a pending-maintenance notice; an error status is checked first for ban markers, then
    /// for maintenance markers, and otherwise reported with its numeric status code.
    /// </summary>
    public async Task<(bool ok, string? msg)> HeartbeatAsync(string os)
    {
        try
        {
            if (string.IsNullOrEmpty(Token)) return (false, api.dkc());
            var resp = await PostAsJsonRetry(api.dmz(), new { os });
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                // A plain substring test on the raw body decides whether parsing happens at all.
                // If parsing fails or the message property is missing, the event fires with the
                // fallback text api.dnb(), so subscribers always receive a string.
                if (body.Contains(api.dna()))
                {
                    try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty(api.dgg(), out var m)) OnMaintenancePending?.Invoke(m.GetString() ?? api.dnb()); else OnMaintenancePending?.Invoke(api.dnb()); }
                    catch { OnMaintenancePending?.Invoke(api.dnb()); }
                }
                return (true, null);
            }
            var body2 = await resp.Content.ReadAsStringAsync();
            // Ban markers are checked before maintenance markers, so a body matching both raises
            // only OnUserBanned.
            if (body2.Contains(api.csi()) || body2.Contains(api.csj())) { OnUserBanned?.Invoke(api.dnc()); return (false, api.dnd()); }
            // Same extraction as the pending case: the message property if present, else
            // api.cur(), also used when the body is not valid JSON.
            if (body2.Contains(api.dky()) || body2.Contains(api.dne()))
            {
                try { using var doc = JsonDocument.Parse(body2); if (doc.RootElement.TryGetProperty(api.dgg(), out var m)) OnMaintenance?.Invoke(m.GetString() ?? api.cur()); else OnMaintenance?.Invoke(api.cur()); }
                catch { OnMaintenance?.Invoke(api.cur()); }
                return (false, api.dnf());
            }
            // For example a 404 with no marker yields api.dng() + "404" + api.bhy().
            return (false, api.dng() + (int)resp.StatusCode + api.bhy());
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// On Ok the DevCode from the response is returned with success; on failure the server's Msg,
    /// or api.dlg() when the body is null.
    /// </summary>
    public async Task<(bool ok, string? devCode, string? msg)> SendRegisterCodeAsync(string email)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dnw(), new { email });
            var r = await resp.Content.ReadFromJsonAsync<SendCodeResponse>();
            if (r?.Ok == true) return (true, r.DevCode, null);
            return (false, null, r?.Msg ?? api.dlg());
        }
        catch (Exception e) { return (false, null, api.dkt() + e.Message); }
    }

    /// <summary>
    /// Same shape as SendRegisterCodeAsync, keyed by username instead of email and sharing its
    /// fallback message.
    /// </summary>
    public async Task<(bool ok, string? devCode, string? msg)> ForgotPasswordAsync(string username)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dlf(), new { username });
            var r = await resp.Content.ReadFromJsonAsync<SendCodeResponse>();
            if (r?.Ok == true) return (true, r.DevCode, null);
            return (false, null, r?.Msg ?? api.dlg());
        }
        catch (Exception e) { return (false, null, api.dkt() + e.Message); }
    }

    /// <summary>
    /// The server's Ok decides the result; a LoginResponse is read, but no token is stored here.
    /// </summary>
    public async Task<(bool ok, string? msg)> ResetPasswordAsync(string username, string code, string newPassword)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dnv(), new { username, code, newPassword });
            var r = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            return r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.cuf());
        }
        catch (Exception e) { return (false, api.dkt() + e.Message); }
    }

    /// <summary>
    /// With no token it reports success without contacting the server. Token is cleared as soon as
    /// any response arrives, whatever its status, and the status code only decides the returned
    /// flag and message.
    /// </summary>
    public async Task<(bool ok, string? msg)> LogoutAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(Token)) return (true, null);
            var resp = await PostAsyncRetry(api.dnj(), null);
            Token = null;
            return resp.IsSuccessStatusCode ? (true, null) : (false, api.dnk() + (int)resp.StatusCode + api.bhy());
        }
        catch
        {
            // Any exception is reported as success so callers treat the session as ended; in that
            // case Token stays set because the assignment above was not reached.
            return (true, null);
        }
    }

    /// <summary>
    /// The first read runs the private constructor through ??=, and later reads return the stored
    /// instance.
    /// </summary>
    public static ApiService Instance =>
        _instance ??= new ApiService();

    /// <summary>
    /// Set by LoginAsync and RegisterAsync, cleared by LogoutAsync; HeartbeatAsync, LogoutAsync,
    /// GetOptStatusAsync and the optimize start and end reports check it before sending, and
    /// ReportCrashAsync reads claims from it.
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// All three events are raised only by HeartbeatAsync, on whatever thread continues after its
    /// await.
    /// </summary>
    public event Action<string>? OnUserBanned;
    public event Action<string>? OnMaintenance;
    public event Action<string>? OnMaintenancePending;

    /// <summary>
    /// Sets a 30-second timeout that applies to each attempt, since every retry calls the
    /// HttpClient again. Adds a version header from the assembly version, or api.bpz() when none is
    /// set, plus one fixed header, then builds the retry policies.
    /// </summary>
    private ApiService()
    {
        _http = new HttpClient { BaseAddress = new Uri(App.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? api.bpz();
        _http.DefaultRequestHeaders.Add(api.bqa(), ver);
        _http.DefaultRequestHeaders.Add(api.bqb(), api.bqc());
        EnsureRetryPolicies();
    }

    public string GetBaseUrl() => App.ApiBaseUrl;

    private static bool VerifyConfigSignature(string payload, string signatureBase64)
        => ConfigSecurity.VerifyRsaSignature(payload, signatureBase64);

    /// <summary>
    /// A null base URL becomes api.azv(), then the trimmed URL is matched as a case-insensitive
    /// substring. GetOptConfigAsync uses this only to decide whether unsigned or unparsed config
    /// may be accepted.
    /// </summary>
    private static bool IsOfficialConfigSource()
        => (App.ApiBaseUrl ?? api.azv()).Trim().Contains(api.bqd(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends one timestamped line to a file under the roaming application data folder, creating
    /// the folder first; every I/O error is swallowed, so logging never changes what
    /// GetOptConfigAsync returns.
    /// </summary>
    private static void LogSecurityWarning(string message)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), api.azg(), api.azh());
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, api.bqe());
            File.AppendAllText(logFile, api.azj() + DateTime.Now.ToString(api.azp()) + api.azr() + message + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Recomputed on each access rather than stored.
    /// </summary>
    private static string ConfigCacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), api.azg(), api.bqf());

    /// <summary>
    /// The file name is level plus api.bqg(), and WriteAllText replaces any earlier copy. Errors
    /// are ignored, so a failed write only means no offline fallback later.
    /// </summary>
    private static void SaveCachedConfig(string level, string configJson)
    {
        try { Directory.CreateDirectory(ConfigCacheDir); File.WriteAllText(Path.Combine(ConfigCacheDir, level + api.bqg()), ConfigSecurity.EncryptCache(configJson), Encoding.UTF8); }
        catch { }
    }

    /// <summary>
    /// The encrypted file is tried first; if it is missing or DecryptCache returns null, a plain
    /// file with suffix api.bqh() is read instead. Null means neither gave content or an I/O error
    /// occurred, which callers treat as no cache.
    /// </summary>
    private static string? LoadCachedConfig(string level)
    {
        try
        {
            var encPath = Path.Combine(ConfigCacheDir, level + api.bqg());
            if (File.Exists(encPath)) { var d = ConfigSecurity.DecryptCache(File.ReadAllText(encPath, Encoding.UTF8)); if (d != null) return d; }
            var rawPath = Path.Combine(ConfigCacheDir, level + api.bqh());
            if (File.Exists(rawPath)) return File.ReadAllText(rawPath, Encoding.UTF8);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The reply's Ok decides the result, with the server's Msg or api.dnz() as the failure
    /// message.
    /// </summary>
    public async Task<(bool ok, string? msg)> SubmitHardwareProfileAsync(HardwareProfilePayload payload)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dny(), payload);
            var r = await resp.Content.ReadFromJsonAsync<HwProfileResponse>();
            return r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.dnz());
        }
        catch (Exception e) { return (false, api.dkt() + e.Message); }
    }

    /// <summary>
    /// Fetches config for a level and accepts it only after a signature check or, when unsigned,
    /// only if IsOfficialConfigSource passes. Three reply shapes are tried in order: an encrypted
    /// payload property, a signature plus data pair, and anything else taken whole. Accepted JSON
    /// results are cached per level, and an error status, failed decryption, a timeout or an
    /// HttpRequestException fall back to that cache.
    /// </summary>
    public async Task<(bool ok, string? content, string? msg)> GetOptConfigAsync(string level)
    {
        try
        {
            var resp = await GetAsyncRetry(api.dlw() + level);
            var content = await resp.Content.ReadAsStringAsync();
            // A non-success status here is what remains after the read policy has retried 5xx
            // replies. A cached copy is returned as success with no message, so callers cannot
            // tell it from a fresh download.
            if (!resp.IsSuccessStatusCode)
            {
                var cached = LoadCachedConfig(level);
                if (cached != null) return (true, cached, null);
                return (false, null, api.dkr() + (int)resp.StatusCode);
            }

            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                if (root.TryGetProperty(api.dlx(), out var pEl))
                {
                    var payload = pEl.GetString() ?? api.azv();
                    var sig = root.TryGetProperty(api.dly(), out var sEl) ? sEl.GetString() ?? api.azv() : api.azv();
                    _ = root.TryGetProperty(api.dlz(), out var kidEl) ? kidEl.GetString() : null;

                    // Null from Decrypt means the payload could not be decrypted, and the cache is
                    // tried instead. The signature below is checked against the decrypted text,
                    // not the encrypted payload.
                    var plainText = ConfigSecurity.Decrypt(payload, null);
                    if (plainText == null)
                    {
                        var cached = LoadCachedConfig(level);
                        if (cached != null) return (true, cached, null);
                        return (false, null, api.dma());
                    }

                    // A missing or empty signature takes the unsigned path: rejected for an
                    // unofficial base URL, otherwise accepted with a warning logged.
                    if (!string.IsNullOrEmpty(sig))
                    {
                        if (!VerifyConfigSignature(plainText, sig)) { LogSecurityWarning(api.dmb()); return (false, null, api.dmc()); }
                    }
                    else
                    {
                        if (!IsOfficialConfigSource()) { LogSecurityWarning(api.dmd() + App.ApiBaseUrl + api.dme()); return (false, null, api.dmf()); }
                        LogSecurityWarning(api.dmg());
                    }

                    // Item validation only logs: the count of invalid items and a summary go to
                    // the log file, but the config is still cached and returned.
                    using var plainDoc = JsonDocument.Parse(plainText);
                    if (plainDoc.RootElement.TryGetProperty(api.dmh(), out var itemsEl))
                    {
                        var invalid = ConfigSecurity.ValidateConfigItems(itemsEl);
                        if (invalid.Count > 0)
                        {
                            // With 7 invalid items, the log line records 7 and the summary joins
                            // only the first 5 pairs with api.cah().
                            var summary = string.Join(api.cah(), invalid.Take(5).Select(x => x.Item1 + api.cad() + x.Item2 + api.bhy()));
                            try
                            {
                                var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), api.azg(), api.azh());
                                Directory.CreateDirectory(configDir);
                                var logFile = Path.Combine(configDir, api.bqe());
                                File.AppendAllText(logFile, api.azj() + DateTime.Now.ToString(api.azk()) + api.dmi() + invalid.Count + api.dmj() + summary + api.azm());
                            }
                            catch { }
                        }
                    }

                    // The cache stores the decrypted text; SaveCachedConfig encrypts it again on
                    // disk.
                    SaveCachedConfig(level, plainText);
                    return (true, plainText, null);
                }

                // Both properties must be present. The verified text is the exact raw JSON of the
                // data element as sent, and that same text is cached and returned.
                if (root.TryGetProperty(api.dly(), out var sigEl) && root.TryGetProperty(api.dmk(), out var dataEl))
                {
                    var json = dataEl.GetRawText();
                    var sign = sigEl.GetString() ?? api.azv();
                    if (!string.IsNullOrEmpty(sign))
                    {
                        if (!VerifyConfigSignature(json, sign))
                        {
                            LogSecurityWarning(api.dml());
                            return (false, null, api.dmc());
                        }
                    }
                    else
                    {
                        if (!IsOfficialConfigSource())
                        {
                            LogSecurityWarning(api.dmm() + App.ApiBaseUrl + api.dmn());
                            return (false, null, api.dmf());
                        }
                        LogSecurityWarning(api.dmo());
                    }
                    SaveCachedConfig(level, json);
                    return (true, json, null);
                }

                // Neither known shape: the whole body is accepted only for an official base URL,
                // with a warning logged, and then cached.
                if (!IsOfficialConfigSource())
                {
                    LogSecurityWarning(api.dmp() + App.ApiBaseUrl + api.dmq());
                    return (false, null, api.dmr());
                }
                LogSecurityWarning(api.dms());
                SaveCachedConfig(level, content);
                return (true, content, null);
            }
            catch (JsonException)
            {
                // The body is not JSON: the same source check applies, but accepted text is
                // returned without being cached.
                if (!IsOfficialConfigSource())
                {
                    LogSecurityWarning(api.dmp() + App.ApiBaseUrl + api.dmq());
                    return (false, null, api.dmr());
                }
                return (true, content, null);
            }
        }
        catch (TaskCanceledException)
        {
            // The HttpClient timeout surfaces as TaskCanceledException; the cache is the fallback
            // here too.
            var cached = LoadCachedConfig(level);
            if (cached != null) return (true, cached, null);
            return (false, null, api.dmt());
        }
        catch (HttpRequestException ex)
        {
            // Reached once the read policy's retries are used up or on a non-retried request
            // error.
            var cached = LoadCachedConfig(level);
            if (cached != null) return (true, cached, null);
            return (false, null, api.dmu() + ex.Message);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// The success rate is rounded to one decimal: 7 of 8 gives 87.5; a total of zero gives 0
    /// instead of dividing by zero.
    /// </summary>
    public async Task<(bool ok, string? msg)> SubmitReportAsync(string tier, int total, int success, int fail, string? details)
    {
        try
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? api.bpz();
            var rate = total > 0 ? (double)success / total * 100 : 0;
            var resp = await PostAsJsonRetry(api.doa(), new { tier, totalItems = total, successItems = success, failedItems = fail, successRate = Math.Round(rate, 1), details, clientVersion = ver });
            var r = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            return r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.dob());
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// The server's Ok decides the result, with Msg or api.dof() on failure.
    /// </summary>
    public async Task<(bool ok, string? msg)> UploadBackupAsync(string name, string data, string hardwareFingerprint)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.doe(), new { name, data, hardwareFingerprint });
            var r = await resp.Content.ReadFromJsonAsync<LoginResponse>();
            return r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.dof());
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// The fingerprint is escaped so reserved characters stay inside the path. Success returns the
    /// raw body; failure puts the status code and the body text in the message.
    /// </summary>
    public async Task<(bool ok, string? data, string? msg)> DownloadBackupAsync(string hardwareFingerprint)
    {
        try
        {
            var resp = await GetAsyncRetry(api.dle() + Uri.EscapeDataString(hardwareFingerprint));
            var content = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? (true, content, null) : (false, null, api.dkr() + (int)resp.StatusCode + api.azs() + content);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Returns the raw JSON body and leaves parsing to the caller.
    /// </summary>
    public async Task<(bool ok, string? json, string? msg)> CheckUpdateAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dlc());
            var content = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? (true, content, null) : (false, null, api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Every failure, whether an error status, a non-JSON body or a non-boolean flag, gives (false,
    /// null), the same result as no maintenance. The message falls back to api.cur() when its
    /// property is absent.
    /// </summary>
    public async Task<(bool ok, string? msg)> CheckMaintenanceAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dkx());
            if (!resp.IsSuccessStatusCode) return (false, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty(api.dky(), out var m) && m.GetBoolean())
                return (true, doc.RootElement.TryGetProperty(api.dkz(), out var msg) ? msg.GetString() : api.cur());
            return (false, null);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Both reports do nothing when signed out, ignore the response and swallow every error.
    /// </summary>
    public async Task ReportOptimizeStartAsync() { try { if (string.IsNullOrEmpty(Token)) return; await PostAsyncRetry(api.dnt(), null); } catch { } }
    public async Task ReportOptimizeEndAsync() { try { if (string.IsNullOrEmpty(Token)) return; await PostAsyncRetry(api.dns(), null); } catch { } }

    /// <summary>
    /// The body is deserialized before the status is checked, so a non-JSON error body ends in the
    /// catch with an exception message rather than the status code.
    /// </summary>
    public async Task<(bool ok, OptStatusDto? status, string? msg)> GetOptStatusAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(Token)) return (false, null, api.dkc());
            var resp = await GetAsyncRetry(api.dmv());
            var r = await resp.Content.ReadFromJsonAsync<OptStatusResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.Status, null) : (false, null, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Success needs both a success status and Ok; otherwise the server's Msg is preferred over the
    /// status code.
    /// </summary>
    public async Task<(bool ok, List<GlobalGamePresetDto>? data, string? msg)> GetGlobalGamePresetsAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dli());
            var r = await resp.Content.ReadFromJsonAsync<GlobalGamePresetListResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.Data, null) : (false, null, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Returns no ok flag: a message with null data means failure. The dto can also be null with no
    /// message when the body is JSON null.
    /// </summary>
    public async Task<(QuantReportDto? data, string? msg)> GetQuantReportAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dmw());
            if (!resp.IsSuccessStatusCode) return (null, api.dmx() + (int)resp.StatusCode);
            var dto = await resp.Content.ReadFromJsonAsync<QuantReportDto>();
            return (dto, null);
        }
        catch (Exception ex) { return (null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Retries replies with status 500 or above and HttpRequestException three times, waiting
    /// 2^(n−1) seconds: 1 s, 2 s, then 4 s, so at most four attempts. If the last attempt still
    /// returns 5xx, that response is returned, not thrown.
    /// </summary>
    private static IAsyncPolicy<HttpResponseMessage> BuildReadPolicy()
    {
        return Policy.HandleResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500)
            .Or<HttpRequestException>()
            .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)));
    }

    /// <summary>
    /// Only HttpRequestException is retried, with the same 1, 2 and 4 second waits; any error
    /// status, 5xx included, comes back on the first reply, so a POST or PUT that got a status
    /// reply is never repeated.
    /// </summary>
    private static IAsyncPolicy<HttpResponseMessage> BuildWritePolicy()
    {
        return Policy<HttpResponseMessage>.Handle<HttpRequestException>()
            .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)));
    }

    /// <summary>
    /// The ??= leaves an existing policy in place, so calling this again does not rebuild either
    /// one.
    /// </summary>
    private void EnsureRetryPolicies()
    {
        _retryPolicyRead ??= BuildReadPolicy();
        _retryPolicyWrite ??= BuildWritePolicy();
    }

    /// <summary>
    /// When true, writes use the read policy and so also retry on 5xx replies.
    /// </summary>
    public bool AllowRetryOnWrites { get; set; }

    private IAsyncPolicy<HttpResponseMessage> CurrentWritePolicy => AllowRetryOnWrites ? _retryPolicyRead : _retryPolicyWrite;

    /// <summary>
    /// Reads always use the read policy, whatever AllowRetryOnWrites says.
    /// </summary>
    private Task<HttpResponseMessage> GetAsyncRetry(string requestUri)
        => _retryPolicyRead.ExecuteAsync(() => _http.GetAsync(requestUri));
    /// <summary>
    /// The same content object is handed to each attempt; null sends an empty body.
    /// </summary>
    private Task<HttpResponseMessage> PostAsyncRetry(string requestUri, HttpContent? content)
        => CurrentWritePolicy.ExecuteAsync(() => _http.PostAsync(requestUri, content));
    /// <summary>
    /// The lambda calls PostAsJsonAsync again on each attempt, so value is serialized anew every
    /// time.
    /// </summary>
    private Task<HttpResponseMessage> PostAsJsonRetry<T>(string requestUri, T value)
        => CurrentWritePolicy.ExecuteAsync(() => _http.PostAsJsonAsync(requestUri, value));
    private Task<HttpResponseMessage> PutAsJsonRetry<T>(string requestUri, T value)
        => CurrentWritePolicy.ExecuteAsync(() => _http.PutAsJsonAsync(requestUri, value));

    /// <summary>
    /// The optional fields default to null and are sent in the JSON as given.
    /// </summary>
    public async Task<(bool ok, string? msg)> SubmitFeedbackAsync(string type, string content, string? reproduceSteps = null, string? expectedResult = null, string? actualResult = null, string? contact = null, string? systemInfo = null, string? crashInfo = null, string? optimizeContext = null)
    {
        try
        {
            var payload = new { type, content, reproduceSteps, expectedResult, actualResult, contact, systemInfo, crashInfo, optimizeContext };
            var resp = await PostAsJsonRetry(api.dnx(), payload);
            var r = await resp.Content.ReadFromJsonAsync<FeedbackSubmitResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Collects system details and user identity, posts a crash report and returns true only for a
    /// success status; every failure returns false and nothing is thrown.
    /// </summary>
    public async Task<bool> ReportCrashAsync(string exceptionType, string exceptionMessage, string stackTrace, string? sourcePage = null, string? actionContext = null)
    {
        try
        {
            string? osVersion = null, cpu = null, gpu = null;
            string? observedHardwareFingerprint = null;
            int? totalMemGB = null;
            // The assignments run in order, so a throw partway keeps the earlier values and leaves
            // the rest null.
            try
            {
                osVersion = SystemInfoService.OsVersion;
                cpu = SystemInfoService.CpuName;
                gpu = SystemInfoService.GpuName;
                // The cast drops the fraction: 16384 MB gives 16, 8191 MB gives 7.
                totalMemGB = (int)(SystemInfoService.TotalMemoryMB / 1024);
                observedHardwareFingerprint = HardwareFingerprintHelper.GetFingerprint();
            }
            catch { }

            // Try to decode userId from JWT token
            int? userId = null;
            string? userNickname = null;
            try
            {
                if (!string.IsNullOrEmpty(Token))
                {
                    // The second dot-separated segment holds the claims; with fewer than two parts
                    // nothing is read.
                    var parts = Token.Split('.');
                    if (parts.Length >= 2)
                    {
                        var segment = parts[1];
                        // JWT uses base64url encoding (no padding)
                        var normalized = segment.Replace('-', '+').Replace('_', '/');
                        // Pads to a multiple of four: length 10 gives 10 % 4 = 2, so (4 − 2) % 4 =
                        // 2 '=' are added; length 12 gives (4 − 0) % 4 = 0, so none.
                        normalized += new string('=', (4 - normalized.Length % 4) % 4);
                        var json = Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
                        using var doc = JsonDocument.Parse(json);
                        if (doc.RootElement.TryGetProperty(api.dnn(), out var idEl))
                            userId = int.Parse(idEl.GetString() ?? api.byn());
                        if (doc.RootElement.TryGetProperty(api.dno(), out var nickEl))
                            userNickname = nickEl.GetString();
                    }
                }
            }
            catch { }

            // The username field carries the nickname claim and machineId the hardware
            // fingerprint; the version fallback here is api.dnp(), not the api.bpz() used
            // elsewhere.
            var payload = new
            {
                userId, username = userNickname, machineId = observedHardwareFingerprint,
                clientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? api.dnp(),
                osVersion, cpuModel = cpu, gpuModel = gpu, memoryGb = totalMemGB,
                exceptionType, exceptionMessage, stackTrace, sourcePage, actionContext
            };
            // Only the status code counts; the response body is not read.
            var resp = await PostAsJsonRetry(api.dnq(), payload);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Success needs both a success status and Ok, and returns the server's list.
    /// </summary>
    public async Task<(bool ok, List<AnnouncementItemDto>? list, string? msg)> GetAnnouncementsAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dlh());
            var r = await resp.Content.ReadFromJsonAsync<AnnouncementListResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.List, null) : (false, null, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// The response is ignored and every exception is silenced, so callers can await it without
    /// handling errors.
    /// </summary>
    public async Task ReportStatsAsync(string eventType, string? eventData = null)
    {
        try
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? api.bpz();
            await this.PostAsJsonRetry(api.dnu(), new { eventType, eventData, clientVersion = ver });
        }
        catch (Exception) { /* silence */ }
    }

    /// <summary>
    /// Same as ReportStatsAsync, sent to a different endpoint.
    /// </summary>
    public async Task ReportFunnelEventAsync(string eventType, string? eventData = null)
    {
        try
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? api.bpz();
            await this.PostAsJsonRetry(api.dnr(), new { eventType, eventData, clientVersion = ver });
        }
        catch (Exception) { /* silence */ }
    }

    /// <summary>
    /// Tier and machineId are escaped into the query. On failure tierName falls back to the
    /// requested tier and the numeric fields to zero.
    /// </summary>
    public async Task<(bool ok, bool hasPrivilege, bool hasPaid, decimal price, string? tierName, double remainHours, string? msg)> CheckPrivilegeAsync(string tier, string machineId)
    {
        try
        {
            var resp = await GetAsyncRetry(api.dla() + Uri.EscapeDataString(tier) + api.dlb() + Uri.EscapeDataString(machineId));
            var r = await resp.Content.ReadFromJsonAsync<PayCheckResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.HasPrivilege, r.HasPaid, r.Price, r.TierName ?? tier, r.RemainHours, null) : (false, false, false, 0m, tier, 0d, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, false, false, 0m, tier, 0d, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// The failure message prefers Msg, then Error, then the status code.
    /// </summary>
    public async Task<(bool ok, string? orderNo, decimal amount, string? tierName, string? qrCode, int expireMinutes, string? msg)> CreatePayOrderAsync(string tier, string machineId)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dld(), new { tier, machineId });
            var r = await resp.Content.ReadFromJsonAsync<PayCreateResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.OrderNo, r.Amount, r.TierName, r.QrCode, r.ExpireMinutes, null) : (false, null, 0m, null, null, 0, r?.Msg ?? r?.Error ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, 0m, null, null, 0, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Returns the paid flag and status text from the server; failure gives paid false and no
    /// status.
    /// </summary>
    public async Task<(bool ok, bool paid, string? status, string? msg)> QueryPayStatusAsync(string orderNo)
    {
        try
        {
            var resp = await GetAsyncRetry(api.dnl() + Uri.EscapeDataString(orderNo));
            var r = await resp.Content.ReadFromJsonAsync<PayStatusResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, r.Paid, r.Status, null) : (false, false, null, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// When orderNo is omitted it is sent as null.
    /// </summary>
    public async Task<(bool ok, string? msg)> UsePrivilegeAsync(string tier, string machineId, string? orderNo = null)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dog(), new { tier, machineId, orderNo });
            var r = await resp.Content.ReadFromJsonAsync<SimpleResponse>();
            return resp.IsSuccessStatusCode && r?.Ok == true ? (true, null) : (false, r?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Reads the body as a raw JsonElement. A missing ok property counts as failure and a
    /// non-boolean one throws into the catch; hours defaults to 0, and the message is returned only
    /// on failure and may be null.
    /// </summary>
    public async Task<(bool ok, double hours, string? msg)> ActivateGiftCardAsync(int cardId, string machineId)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dkq() + cardId, new { machineId });
            if (!resp.IsSuccessStatusCode)
                return (false, 0, api.dkr() + (int)resp.StatusCode);

            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var ok = body.TryGetProperty(api.cwm(), out var okEl) && okEl.GetBoolean();
            var hours = body.TryGetProperty(api.dks(), out var hEl) ? hEl.GetDouble() : 0d;
            var msg = body.TryGetProperty(api.dgg(), out var mEl) ? mEl.GetString() : null;
            return (ok, hours, ok ? null : msg);
        }
        catch (Exception ex) { return (false, 0, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Same pattern as ActivateGiftCardAsync, returning the activated count, which defaults to 0
    /// when absent.
    /// </summary>
    public async Task<(bool ok, int activated, string? msg)> ActivateGiftCardsAsync(string machineId)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dku(), new { machineId });
            if (!resp.IsSuccessStatusCode)
                return (false, 0, api.dkr() + (int)resp.StatusCode);

            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var ok = body.TryGetProperty(api.cwm(), out var okEl) && okEl.GetBoolean();
            var activated = body.TryGetProperty(api.dkv(), out var countEl) ? countEl.GetInt32() : 0;
            var msg = body.TryGetProperty(api.dgg(), out var mEl) ? mEl.GetString() : null;
            return (ok, activated, ok ? null : msg);
        }
        catch (Exception ex) { return (false, 0, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Builds each GiftCardDto by hand; absent properties become 0, api.azv(), DateTime.MinValue or
    /// null. ActivatedAt and ExpiresAt require a string value before TryGetDateTime, so a JSON null
    /// leaves them null instead of throwing.
    /// </summary>
    public async Task<(bool ok, List<GiftCardDto>? cards, string? msg)> GetMyGiftCardsAsync()
    {
        try
        {
            var resp = await GetAsyncRetry(api.dlj());
            if (!resp.IsSuccessStatusCode)
                return (false, null, api.dkr() + (int)resp.StatusCode);

            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A missing or false ok returns the server message, or api.dlk() when the message
            // property is absent.
            if (!(body.TryGetProperty(api.cwm(), out var okEl) && okEl.GetBoolean()))
            {
                var msg = body.TryGetProperty(api.dgg(), out var mEl) ? mEl.GetString() : api.dlk();
                return (false, null, msg);
            }

            var cards = new List<GiftCardDto>();
            // A missing or non-array list still returns success with an empty list.
            if (body.TryGetProperty(api.dll(), out var listEl) && listEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in listEl.EnumerateArray())
                {
                    cards.Add(new GiftCardDto
                    {
                        Id = x.TryGetProperty(api.dlm(), out var idEl) ? idEl.GetInt32() : 0,
                        Tier = x.TryGetProperty(api.dln(), out var tEl) ? tEl.GetString() : api.azv(),
                        TierName = x.TryGetProperty(api.dlo(), out var tnEl) ? tnEl.GetString() : api.azv(),
                        DurationHours = x.TryGetProperty(api.dlp(), out var dEl) ? dEl.GetInt32() : 0,
                        Status = x.TryGetProperty(api.dlq(), out var sEl) ? sEl.GetString() : api.azv(),
                        Note = x.TryGetProperty(api.dlr(), out var nEl) ? nEl.GetString() : api.azv(),
                        CreatedAt = x.TryGetProperty(api.dls(), out var cEl) && cEl.TryGetDateTime(out var ca) ? ca : DateTime.MinValue,
                        ActivatedAt = x.TryGetProperty(api.dlt(), out var aEl) && aEl.ValueKind == JsonValueKind.String && aEl.TryGetDateTime(out var at2) ? at2 : null,
                        ExpiresAt = x.TryGetProperty(api.dlu(), out var eEl) && eEl.ValueKind == JsonValueKind.String && eEl.TryGetDateTime(out var exp) ? exp : null,
                        RemainHours = x.TryGetProperty(api.dks(), out var rEl) ? rEl.GetDouble() : 0,
                        IsActive = x.TryGetProperty(api.dlv(), out var aEl2) && aEl2.GetBoolean()
                    });
                }
            }

            return (true, cards, null);
        }
        catch (Exception ex)
        {
            return (false, null, api.dkt() + ex.Message);
        }
    }

    // ===== 用户中心 API =====

    public async Task<(bool ok, UserProfileDto? profile, string? msg)> GetUserProfileAsync()
    {
        // GETs the same path that UpdateProfileAsync PUTs to; success needs both Ok and a non-null
        // User.
        try
        {
            var resp = await GetAsyncRetry(api.dmy());
            if (!resp.IsSuccessStatusCode)
                return (false, null, api.dkr() + (int)resp.StatusCode);

            var body = await resp.Content.ReadFromJsonAsync<UserProfileResponse>();
            if (body?.Ok == true && body.User != null)
                return (true, body.User, null);

            return (false, null, body?.Msg ?? api.dlk());
        }
        catch (Exception ex)
        {
            return (false, null, api.dkt() + ex.Message);
        }
    }

    public async Task<(bool ok, string? nickname, string? msg)> UpdateProfileAsync(string nickname)
    {
        try
        {
            // A PUT, so it follows the write policy chosen by AllowRetryOnWrites.
            var resp = await PutAsJsonRetry(api.dmy(), new { nickname });
            var body = await resp.Content.ReadFromJsonAsync<UpdateProfileResponse>();
            if (resp.IsSuccessStatusCode && body?.Ok == true)
                return (true, body.Nickname, null);
            return (false, null, body?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// All three fields go to the server as given; new and confirm are not compared here.
    /// </summary>
    public async Task<(bool ok, string? msg)> ChangePasswordAsync(string oldPassword, string newPassword, string confirmPassword)
    {
        try
        {
            var resp = await PostAsJsonRetry(api.dkw(), new { oldPassword, newPassword, confirmPassword });
            var body = await resp.Content.ReadFromJsonAsync<SimpleResponse>();
            if (resp.IsSuccessStatusCode && body?.Ok == true)
                return (true, null);
            return (false, body?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Sends the file as multipart form data under the field name api.doc() with its own file name.
    /// The file is opened inside the try, so a missing or locked file comes back as an error
    /// message, and the using declarations close the stream when the method returns.
    /// </summary>
    public async Task<(bool ok, string? avatar, string? msg)> UploadAvatarAsync(string filePath)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            using var stream2 = new StreamContent(stream);
            content.Add(stream2, api.doc(), Path.GetFileName(filePath));

            var resp = await PostAsyncRetry(api.dod(), content);
            var body = await resp.Content.ReadFromJsonAsync<UploadAvatarResponse>();
            if (resp.IsSuccessStatusCode && body?.Ok == true)
                return (true, body.Avatar, null);
            return (false, null, body?.Msg ?? api.dkr() + (int)resp.StatusCode);
        }
        catch (Exception ex) { return (false, null, api.dkt() + ex.Message); }
    }

    /// <summary>
    /// Response shape for SubmitHardwareProfileAsync; only Ok and Msg are read.
    /// </summary>
    private sealed class HwProfileResponse
    {
        public bool Ok { get; set; }
        public string? Msg { get; set; }
    }
}
