using System.Net;
using System.Net.Sockets;
using System.Text;
using Fenvoria.I18n;
using Fenvoria.Logging;

namespace Fenvoria.Auth;

/// <summary>
/// Sign-in by emailed link. A listener on a free loopback port is the link's continue URL, so the
/// browser that opens the link brings its one-time code back to the program, which exchanges it
/// for a session. Runs off the UI thread; the dialog marshals the pending-email callback itself.
/// </summary>
public static class EmailLinkSignInFlow
{
    /// <summary>
    /// Kind is "Expired", "NotFound" (also a used or invalid link), "Timeout", "NetworkUnavailable",
    /// "InvalidArgument" (a rejected address; Message is empty, so the dialog shows its own text)
    /// or anything else for a generic failure. Cancelling is not one of them: it ends the flow with
    /// OperationCanceledException.
    /// </summary>
    public sealed class EmailLinkSignInException : Exception
    {
        public string Kind { get; }

        public EmailLinkSignInException(string kind, string message, Exception? inner = null) : base(message, inner)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Has the service email the link, calls onPendingEmail, waits for the browser at the loopback
    /// address and returns the new session (not yet saved). Cancelling ct ends the wait with
    /// OperationCanceledException and closes the listener.
    /// </summary>
    public static async Task<AuthStore.Session> RunAsync(
        FirebaseAuthClient firebase, string email, Action onPendingEmail, CancellationToken ct)
    {
        string continueUrl = $"http://127.0.0.1:{FreeLoopbackPort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(continueUrl);
        listener.Start();
        try
        {
            await firebase.SendSignInLinkAsync(email, continueUrl, ct).ConfigureAwait(false);
            Log.Info("Email sign-in link requested; waiting for the browser at the loopback listener");
            onPendingEmail();
            string oobCode = await WaitForCodeAsync(listener, ct).ConfigureAwait(false);
            return await firebase.SignInWithEmailLinkAsync(email, oobCode, ct).ConfigureAwait(false);
        }
        catch (FirebaseAuthClient.FirebaseAuthException ex)
        {
            string kind = KindOf(ex.Kind);
            throw new EmailLinkSignInException(kind, kind == "InvalidArgument" ? "" : ex.Message, ex);
        }
    }

    private static string KindOf(string firebaseKind) => firebaseKind switch
    {
        "Timeout" or "NetworkUnavailable" => firebaseKind,
        "EXPIRED_OOB_CODE" => "Expired",
        "EMAIL_NOT_FOUND" or "USER_NOT_FOUND" or "INVALID_OOB_CODE" => "NotFound",
        "INVALID_EMAIL" => "InvalidArgument",
        _ when firebaseKind.StartsWith("MISSING_", StringComparison.Ordinal) => "InvalidArgument",
        _ => firebaseKind,
    };

    /// <summary>
    /// Answers requests until one carries the link's oobCode; others (e.g. the favicon) get 404.
    /// </summary>
    private static async Task<string> WaitForCodeAsync(HttpListener listener, CancellationToken ct)
    {
        while (true)
        {
            // GetContextAsync takes no token; the pending call fails once the caller closes the
            // listener.
            var context = await listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false);
            string? code = context.Request.QueryString["oobCode"];
            using var response = context.Response;
            if (string.IsNullOrEmpty(code))
            {
                response.StatusCode = 404;
                continue;
            }
            string text = WebUtility.HtmlEncode(LocalizationManager.Instance.LookupString("EmailLink_Browser_Done"));
            byte[] page = Encoding.UTF8.GetBytes(
                $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Fenvoria</title></head><body><p>{text}</p></body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = page.Length;
            await response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
            return code;
        }
    }

    // Port 0 lets the system pick a free port; the probe is closed before the listener takes it.
    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
