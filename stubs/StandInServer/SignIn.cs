// Part of the stand-in server for development on this machine.
// Stands in for the email-link sign-in service the program's sign-in client talks to. It is a
// plain stand-in: no mail is sent. The "email" is the sign-in link printed on this server's
// console and listed on the /outbox page; opening it redirects to the program's continue URL.

using System.Text.Encodings.Web;
using System.Text.Json;

namespace StandInServer;

public static class SignIn
{
    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/v1/accounts:sendOobCode", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            var email = Api.Str(body, "email")?.Trim();
            if (!IsEmail(email)) return Error("INVALID_EMAIL");

            var code = state.IssueCode(email!, Api.Str(body, "continueUrl")!, request.ServerBase());
            Console.WriteLine($"[outbox] Sign-in email to {email} (valid {State.CodeLifetime.TotalMinutes:0} min): {code.Link}");
            return Results.Json(new { });
        });

        // The link in the "email": redirects to the continue URL with mode=signIn&oobCode=...
        app.MapGet("/emailSignIn", (string? oobCode) =>
        {
            var code = string.IsNullOrEmpty(oobCode) ? null : state.FindCode(oobCode);
            if (code is null)
                return Results.Content("This sign-in link was not issued by this stand-in server.\n", "text/plain", statusCode: 404);
            var target = new UriBuilder(code.ContinueUrl);
            var query = target.Query.TrimStart('?');
            target.Query = (query.Length > 0 ? query + "&" : "") + "mode=signIn&oobCode=" + Uri.EscapeDataString(code.Code);
            return Results.Redirect(target.Uri.AbsoluteUri);
        });

        app.MapGet("/outbox", () =>
        {
            var enc = HtmlEncoder.Default;
            var now = DateTimeOffset.UtcNow;
            var rows = state.OutboxNewestFirst().Select(c =>
            {
                var status = c.Used ? "used" : now - c.IssuedAt > State.CodeLifetime ? "expired" : "unused";
                return $"<tr><td>{c.IssuedAt:yyyy-MM-dd HH:mm:ss} UTC</td><td>{enc.Encode(c.Email)}</td>" +
                       $"<td><a href=\"{enc.Encode(c.Link)}\">{enc.Encode(c.Link)}</a></td><td>{status}</td></tr>\n";
            }).ToList();
            var table = rows.Count == 0
                ? "<p>No sign-in emails yet.</p>"
                : "<table border=\"1\" cellpadding=\"4\"><tr><th>Sent</th><th>To</th><th>Sign-in link</th><th>Code</th></tr>\n" +
                  string.Concat(rows) + "</table>";
            return Results.Content(
                "<!doctype html>\n<html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"5\">" +
                "<title>Outbox</title></head>\n<body style=\"font-family:sans-serif;margin:2em\">\n" +
                "<h1>Outbox</h1>\n<p>The sign-in stand-in sends no mail. These are the sign-in emails it would have sent; " +
                $"each link is valid for {State.CodeLifetime.TotalMinutes:0} minutes and works once.</p>\n" +
                table + "\n</body></html>\n",
                "text/html; charset=utf-8");
        });

        app.MapPost("/v1/accounts:signInWithEmailLink", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            var email = Api.Str(body, "email")?.Trim();
            if (!IsEmail(email)) return Error("INVALID_EMAIL");
            var oobCode = Api.Str(body, "oobCode");
            if (string.IsNullOrEmpty(oobCode)) return Error("MISSING_OOB_CODE");

            var error = state.RedeemCode(email!, oobCode, out var user, out var isNewUser);
            if (error != null) return Error(error);

            var (idToken, refreshToken) = state.IssueTokens(user!);
            Console.WriteLine($"[sign-in] {user!.Email} signed in{(isNewUser ? " (new user)" : "")}");
            return Results.Json(new
            {
                idToken,
                refreshToken,
                expiresIn = State.IdTokenLifetimeSeconds.ToString(),
                email = user.Email,
            });
        });

        // Token refresh: form-encoded refresh_token=...; the refresh
        // token is rotated (the old one stops working).
        app.MapPost("/v1/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var refreshToken = form?["refresh_token"].ToString();
            if (string.IsNullOrEmpty(refreshToken)) return Error("MISSING_REFRESH_TOKEN");

            var user = state.ConsumeRefreshToken(refreshToken);
            if (user is null) return Error("INVALID_REFRESH_TOKEN");

            var (idToken, newRefreshToken) = state.IssueTokens(user);
            return Results.Json(new
            {
                id_token = idToken,
                refresh_token = newRefreshToken,
                expires_in = State.IdTokenLifetimeSeconds.ToString(),
            });
        });
    }

    /// <summary>The request's JSON object, or an empty object when there is none.</summary>
    private static async Task<JsonElement> ReadBodyAsync(HttpRequest request)
    {
        var (ok, body, _) = await Api.ReadObjectAsync(request);
        return ok ? body : default;
    }

    private static bool IsEmail(string? email)
    {
        if (string.IsNullOrEmpty(email) || email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');
    }

    /// <summary>An error in the sign-in service's shape: status 400 and the error name.</summary>
    private static IResult Error(string message) =>
        Results.Json(new { error = new { message } }, statusCode: 400);
}
