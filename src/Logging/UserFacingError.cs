/*
 * Turns an exception into a localized title and message for the error popup. Map branches on the
 * exception's runtime type and hands client, Firebase and Google sign-in exceptions to helpers
 * that branch again on their string Kind. Every string is looked up through
 * LocalizationManager.Instance at the time of mapping. Any raw message that is shown passes
 * through Truncate first.
 */
using System;
using System.Threading.Tasks;
using Fenvoria.Auth;
using Fenvoria.I18n;
using Fenvoria.Translation;

namespace Fenvoria.Logging;

/// <summary>
/// Maps a raw exception into friendly copy for the error popup. Stays
/// exhaustive over the library's typed exceptions so users never see a
/// Firebase HTTP status code or a .NET type name.
///
/// Every user-facing string is resolved through <see cref="LocalizationManager"/>
/// so the popup follows the active language; the keys live in the
/// <c>Error_*</c> namespace.
/// </summary>
public static class UserFacingError
{
    /// <summary>
    /// Result for the popup; ActionLabel and OnAction default to null.
    /// </summary>
    public sealed record Mapping(string Title, string Message, string? ActionLabel = null, Action? OnAction = null);

    /// <summary>
    /// Switch arms are tried from top to bottom and the first match wins. An
    /// InvalidOperationException counts as a capture failure only when its message contains
    /// "monitor", "capture" or "Surface", in any case. For example, the texture lookup's "Surface
    /// did not expose ID3D11Texture2D." matches. Other messages fall through to the default arm.
    /// </summary>
    public static Mapping Map(Exception ex, Action? onOpenSettings = null)
    {
        var i18n = LocalizationManager.Instance;
        return ex switch
        {
            FenvoriaServerClient.NotAuthenticatedException
                => new Mapping(i18n.LookupString("Error_Unauthenticated_Title"), i18n.LookupString("Error_Unauthenticated_Body")),

            FenvoriaServerClient.ServerException s => MapServerException(s),

            FirebaseAuthClient.FirebaseAuthException f => MapFirebaseAuthException(f),

            GoogleSignInFlow.GoogleSignInException g => MapGoogleSignInException(g),

            TaskTimeoutLikeException
                => new Mapping(i18n.LookupString("Error_Timeout_Title"), i18n.LookupString("Error_Timeout_Body")),

            System.Net.Http.HttpRequestException
                => new Mapping(i18n.LookupString("Error_Network_Title"), i18n.LookupString("Error_Network_Body")),

            TaskCanceledException
                => new Mapping(i18n.LookupString("Error_Timeout_Title"), i18n.LookupString("Error_Timeout_Body")),

            InvalidOperationException ioe when ioe.Message.Contains("monitor", StringComparison.OrdinalIgnoreCase)
                || ioe.Message.Contains("capture", StringComparison.OrdinalIgnoreCase)
                || ioe.Message.Contains("Surface", StringComparison.OrdinalIgnoreCase)
                => new Mapping(i18n.LookupString("Error_CaptureFailed_Title"), i18n.LookupString("Error_CaptureFailed_Body")),

            _ => new Mapping(i18n.LookupString("Error_Default_Title"),
                             string.Format(i18n.LookupString("Error_Default_Body_Format"), Truncate(ex.Message, 120, i18n))),
        };
    }

    private static Mapping MapServerException(FenvoriaServerClient.ServerException sex)
    {
        var i18n = LocalizationManager.Instance;
        // Kind must match exactly, case included, and an unrecognised Kind uses the generic
        // format. InvalidArgument, PermissionDenied and FailedPrecondition show the server's own
        // message directly, capped at 140, 140 and 200 characters.
        return sex.Kind switch
        {
            "InsufficientBalance" => new Mapping(i18n.LookupString("Error_InsufficientBalance_Title"), i18n.LookupString("Error_InsufficientBalance_Body")),
            "Upstream" => new Mapping(i18n.LookupString("Error_Upstream_Title"), i18n.LookupString("Error_Upstream_Body")),
            "InvalidArgument" => new Mapping(i18n.LookupString("Error_Default_Title"), Truncate(sex.Message, 140, i18n)),
            "PermissionDenied" => new Mapping(i18n.LookupString("Error_Default_Title"), Truncate(sex.Message, 140, i18n)),
            "FailedPrecondition" => new Mapping(i18n.LookupString("Error_Default_Title"), Truncate(sex.Message, 200, i18n)),
            "Timeout" => new Mapping(i18n.LookupString("Error_Timeout_Title"), i18n.LookupString("Error_Timeout_Body")),
            "NetworkUnavailable" => new Mapping(i18n.LookupString("Error_Network_Title"), i18n.LookupString("Error_Network_Body")),
            _ => new Mapping(i18n.LookupString("Error_Default_Title"), string.Format(i18n.LookupString("Error_Default_Body_Format"), Truncate(sex.Message, 120, i18n)))
        };
    }

    private static Mapping MapFirebaseAuthException(FirebaseAuthClient.FirebaseAuthException fex)
    {
        var i18n = LocalizationManager.Instance;
        // Only these three kinds get their own copy; any other kind shows the exception message
        // capped at 140 characters.
        return fex.Kind switch
        {
            "InvalidCredential" => new Mapping(i18n.LookupString("Error_RefreshTokenRejected_Title"), i18n.LookupString("Error_RefreshTokenRejected_Body")),
            "Timeout" => new Mapping(i18n.LookupString("Error_Timeout_Title"), i18n.LookupString("Error_Timeout_Body")),
            "NetworkUnavailable" => new Mapping(i18n.LookupString("Error_Network_Title"), i18n.LookupString("Error_Network_Body")),
            _ => new Mapping(i18n.LookupString("Error_Default_Title"), Truncate(fex.Message, 140, i18n))
        };
    }

    private static Mapping MapGoogleSignInException(GoogleSignInFlow.GoogleSignInException gsx)
    {
        var i18n = LocalizationManager.Instance;
        // Cancelled gets its own copy; every other kind fills the failure format with the message
        // capped at 200 characters.
        return gsx.Kind switch
        {
            "Cancelled" => new Mapping(i18n.LookupString("Error_GoogleSignInCancelled_Title"), i18n.LookupString("Error_GoogleSignInCancelled_Body")),
            _ => new Mapping(i18n.LookupString("Error_GoogleSignInFailed_Title"), string.Format(i18n.LookupString("Error_GoogleSignInFailed_Body_Format"), Truncate(gsx.Message, 200, i18n)))
        };
    }

    /// <summary>
    /// Null or empty text becomes the Error_NoMessage string. Longer text keeps max minus one
    /// characters plus an ellipsis, so the result is exactly max long. With max 120, a
    /// 150-character message becomes 119 characters followed by "…".
    /// </summary>
    private static string Truncate(string? s, int max, LocalizationManager i18n) =>
        string.IsNullOrEmpty(s) ? i18n.LookupString("Error_NoMessage")
        : s.Length <= max ? s
        : s[..(max - 1)] + "…";

    /// <summary>
    /// Map shows this type with the same timeout copy as TaskCanceledException; it carries only a
    /// message.
    /// </summary>
    public sealed class TaskTimeoutLikeException : Exception
    {
        public TaskTimeoutLikeException(string msg) : base(msg) { }
    }
}
