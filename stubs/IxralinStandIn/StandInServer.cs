using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixralin.StandIn;

/// <summary>
/// Stand-in for the "ixralin" server function: POST {base}/functions/v1/ixralin, the signed upload
/// URL it hands out (PUT stores the bytes) and each team file's download URL, all in memory.
/// </summary>
public static class StandInServer
{
    /// <param name="args">ASP.NET Core arguments (--urls) and --seed, the seed JSON file.</param>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var state = new StandInState(builder.Configuration["seed"]);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        app.MapPost("/functions/v1/ixralin", async (HttpRequest req) =>
        {
            JsonObject body;
            try { body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return Results.Json(new { error = "body is not JSON" }, statusCode: 400); }
            Guid? token = Guid.TryParse(req.Headers["X-IXRALIN-Token"], out var t) ? t : null;
            var (status, reply) = state.Handle(body, token, $"{req.Scheme}://{req.Host}");
            return Results.Json(reply, statusCode: status);
        });
        app.MapPut("/storage/v1/upload/{ticket}", async (string ticket, HttpRequest req) =>
        {
            using var bytes = new MemoryStream();
            await req.Body.CopyToAsync(bytes);
            return state.StoreUpload(ticket, bytes.ToArray()) ? Results.Ok() : Results.NotFound();
        });
        app.MapGet("/storage/v1/object/{**path}", (string path) =>
            state.Blob(Uri.UnescapeDataString(path)) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
        return app;
    }
}
