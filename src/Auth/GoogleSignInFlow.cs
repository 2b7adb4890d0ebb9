namespace Fenvoria.Auth;

/// <summary>
/// Browser-based Google sign-in. Only its error type is referenced (UserFacingError maps it);
/// the email-link flow is the sign-in the program offers.
/// </summary>
public static class GoogleSignInFlow
{
    /// <summary>Kind "Cancelled" when the user backed out; anything else is a failure.</summary>
    public sealed class GoogleSignInException : Exception
    {
        public string Kind { get; }

        public GoogleSignInException(string kind, string message) : base(message)
        {
            Kind = kind;
        }
    }
}
