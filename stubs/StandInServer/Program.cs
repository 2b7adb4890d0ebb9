// Part of the stand-in server for development on this machine.
// Starts the stand-in for the translation API, the sign-in service, billing (no payment is
// taken), live audio and the update feed, listening on http://127.0.0.1:5080 unless --urls
// says otherwise.

using System.Text.Encodings.Web;
using System.Text.Json;
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
// Keep the console readable: startup lines, sign-in links and warnings, not every request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

// --urls on the command line or ASPNETCORE_URLS both land in "urls"; without either, loopback 5080.
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");

var state = new State();
var app = builder.Build();
app.UseWebSockets();

// Connection warm-up: the program sends HEAD to the API base without a token.
app.MapMethods("/", ["HEAD"], () => Results.Ok());

// Every /api route except the update feed needs a live id token from the sign-in stand-in.
var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    var user = state.Authenticate(http.Request.Headers.Authorization, out var error);
    if (user is null)
        return Api.Error(StatusCodes.Status401Unauthorized, error);
    http.Items[typeof(User)] = user;
    return await next(context);
});

SignIn.Map(app, state);
TranslationApi.Map(api, state);
Billing.Map(api, app, state);
LiveAudio.Map(api, state);
if (!UpdateFeed.Map(app, app.Configuration))
    return 1;

await app.RunAsync();
return 0;

/// <summary>Small helpers shared by the routes.</summary>
static class Api
{
    public static User CurrentUser(this HttpContext http) => (User)http.Items[typeof(User)]!;

    public static string ServerBase(this HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>An API error: the status and <c>{"error": message}</c>.</summary>
    public static IResult Error(int status, string message) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// Reads the request body as a JSON object. Returns false with an error string when the body
    /// is empty, not JSON, or not an object.
    /// </summary>
    public static async Task<(bool ok, JsonElement body, string error)> ReadObjectAsync(HttpRequest request)
    {
        string text;
        using (var reader = new StreamReader(request.Body))
            text = await reader.ReadToEndAsync(request.HttpContext.RequestAborted);
        if (string.IsNullOrWhiteSpace(text))
            return (false, default, "empty request body");
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (false, default, "request body must be a JSON object");
            return (true, doc.RootElement.Clone(), "");
        }
        catch (JsonException)
        {
            return (false, default, "request body is not valid JSON");
        }
    }

    /// <summary>The named string property, or null when absent or not a string.</summary>
    public static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>A plain HTML page; <paramref name="paragraphs"/> are HTML-encoded here.</summary>
    public static IResult Page(string title, params string[] paragraphs)
    {
        var enc = HtmlEncoder.Default;
        var body = string.Concat(paragraphs.Select(p => $"<p>{enc.Encode(p)}</p>\n"));
        return Results.Content(
            $"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>{enc.Encode(title)}</title></head>\n" +
            $"<body style=\"font-family:sans-serif;max-width:48em;margin:2em auto\">\n<h1>{enc.Encode(title)}</h1>\n{body}</body></html>\n",
            "text/html; charset=utf-8");
    }
}
