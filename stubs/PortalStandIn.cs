// Stand-in for the game's web site (game-portal.example) and update host (updates.example), which
// can't be had here: a small HTTP server on 127.0.0.1 that serves one folder (with HTTP ranges)
// and the site's API. The alpha key check stays in force: this stand-in refuses every key.
using System.Buffers.Text;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace BRATEVIA.Stubs;

public sealed class PortalStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>The folder served; update bases are folders in it, crash reports land in crash-reports/.</summary>
    public string Folder { get; }

    /// <summary>http://127.0.0.1:port/ - a free port picked at start.</summary>
    public string BaseUrl { get; }

    private PortalStandIn(WebApplication app, string folder, string baseUrl) { _app = app; Folder = folder; BaseUrl = baseUrl; }

    public static async Task<PortalStandIn> StartAsync(string folder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Any file under the folder; Range requests are answered 206 with Content-Range.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
        // Closed testing.
        app.MapGet("/api/unity-access", () => Results.Json(new { phase = "alpha" }));
        app.MapPost("/api/unity-alpha/check", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        // 32 random bytes in base64url: 43 characters of letters, digits, '-' and '_'.
        app.MapPost("/api/launch-ticket", () => Results.Json(new { ticket = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)) }));
        app.MapPost("/api/crash-report", async (HttpRequest request) =>
        {
            var reports = Directory.CreateDirectory(Path.Combine(folder, "crash-reports"));
            await using var file = File.Create(Path.Combine(reports.FullName, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"));
            await request.Body.CopyToAsync(file);
            return Results.Ok();
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new PortalStandIn(app, folder, address.TrimEnd('/') + "/");
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
