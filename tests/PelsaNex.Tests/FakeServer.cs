using System.Net;
using System.Net.Sockets;
using System.Text;
using PelsaNex.Client;
using Xunit;

namespace PelsaNex.Tests;

/// <summary>
/// The product's server stands on 127.0.0.1 for the tests that go through ApiService: each test
/// sets the replies it needs by path and reads back what the client sent. The client is pointed
/// at it through its setting before ApiService is first used.
/// </summary>
public sealed class FakeServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string? Authorization, string Body);

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, string Body)> _replies = new();
    private readonly List<Request> _requests = new();

    public string BaseUrl { get; }

    public FakeServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        App.ApiBaseUrl = BaseUrl;
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Replies to every request whose path starts with the prefix.</summary>
    public void Reply(string pathPrefix, int status, string json)
    {
        lock (_replies) _replies[pathPrefix] = (status, json);
    }

    public Request[] RequestsTo(string pathPrefix)
    {
        lock (_requests) return _requests.Where(r => r.PathAndQuery.StartsWith(pathPrefix)).ToArray();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            var path = ctx.Request.Url!.PathAndQuery;
            lock (_requests) _requests.Add(new Request(ctx.Request.HttpMethod, path, ctx.Request.Headers["Authorization"], body));

            (int Status, string Body) reply = (404, "{}");
            lock (_replies)
                foreach (var kv in _replies.OrderByDescending(kv => kv.Key.Length))
                    if (path.StartsWith(kv.Key)) { reply = kv.Value; break; }
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<FakeServer> { }

