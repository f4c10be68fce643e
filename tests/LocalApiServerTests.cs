/*
 * Drives LocalApiServer over real loopback HTTP, checking ping, token refusal, unknown paths, the
 * CORS preflight, the idle-connection timeout and the disabled switch. The constructor saves
 * settings to a throwaway AppData with the API enabled, a free port and one paired client, then
 * reloads them so AppSettings.Current comes from the file. Each test starts the server itself.
 * Dispose stops the server before deleting the data folder. The "Settings" collection keeps these
 * tests from running alongside the others that share the static settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Notizi.Models;
using Notizi.Services;
using Xunit;

[Collection("Settings")]
public sealed class LocalApiServerTests : IDisposable
{
    readonly AppData _appData = new();
    readonly LocalApiServer _server = new();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public LocalApiServerTests()
    {
        // Binding port 0 lets the system choose a free port. The listener is stopped at once so
        // the server can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var settings = new AppSettings { LocalApiEnabled = true, LocalApiPort = ((IPEndPoint)free.LocalEndpoint).Port };
        free.Stop();
        settings.PairedClients.Add(new PairedClient { Name = "Firefox", Token = "geheim" });
        settings.Save();
        AppSettings.Load();
        _http.BaseAddress = new Uri($"http://127.0.0.1:{AppSettings.Current.LocalApiPort}/");
    }

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
        _appData.Dispose();
    }

    Task<HttpResponseMessage> Send(HttpMethod method, string path, string? token = null)
    {
        // Only POST carries a small JSON body, so the refused requests still look like real calls
        // with content.
        var request = new HttpRequestMessage(method, path) { Content = method == HttpMethod.Post ? JsonContent.Create(new { id = 1 }) : null };
        // The token travels in the x-notizi-token header and is left out entirely when null.
        if (token != null) request.Headers.Add("x-notizi-token", token);
        return _http.SendAsync(request);
    }

    [Fact]
    public async Task Ping_AnswersTheAppAndWhetherTheTokenIsPaired()
    {
        _server.Start();
        Assert.True(_server.IsRunning);

        // Ping answers 200 to every caller. Only the paired token "geheim" reports paired true; a
        // missing or wrong token gives false.
        foreach (var (token, paired) in new[] { (null, false), ("falsch", false), ("geheim", true) })
        {
            var response = await Send(HttpMethod.Get, "ping", token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(("notizi", "1.3.0", "Standard", paired),
                (json.GetProperty("app").GetString(), json.GetProperty("version").GetString(), json.GetProperty("profile").GetString(), json.GetProperty("paired").GetBoolean()));
        }
    }

    [Fact]
    public async Task RequestsWithoutAPairedToken_AreRefused_UnknownPathsNotFound_OptionsAllowed()
    {
        _server.Start();

        // Each protected path must refuse a POST with 401 when the token is either missing or
        // unknown.
        foreach (var path in new[] { "note", "open", "screenshot" })
            foreach (var token in new[] { null, "falsch" })
                Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, path, token)).StatusCode);
        // A paired token on a path the server does not know gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "gibtsnicht", "geheim")).StatusCode);

        // The preflight carries no token and is still answered 204, with a wildcard origin and
        // x-notizi-token among the allowed headers.
        var options = await Send(HttpMethod.Options, "note");
        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        Assert.Equal("*", Assert.Single(options.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Contains("x-notizi-token", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    [Fact]
    public async Task AConnectionThatSendsNothing_IsClosedAfterTheTimeout()
    {
        _server.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, AppSettings.Current.LocalApiPort);

        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // A read that returns 0 bytes means the server closed the idle connection. The 20-second
        // token makes the test fail instead of hanging if the connection is never closed.
        Assert.Equal(0, await client.GetStream().ReadAsync(new byte[16], wait.Token));
    }

    [Fact]
    public async Task Start_ListensOnNothingWhenTheApiIsDisabled()
    {
        // The API is disabled in Current after construction. Start then binds nothing, so
        // connecting fails with HttpRequestException.
        AppSettings.Current.LocalApiEnabled = false;
        _server.Start();

        Assert.False(_server.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => Send(HttpMethod.Get, "ping"));
    }
}
