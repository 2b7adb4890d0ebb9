using System.Threading.Tasks;
using Fenvoria.Logging;
using WinrtAppCapability = Windows.Security.Authorization.AppCapabilityAccess.AppCapability;
using WinrtAppCapabilityAccessStatus =
    Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus;

namespace Fenvoria.Realtime;

/// <summary>
/// WinRT microphone-consent helpers: one place to wrap
/// <c>AppCapability.Create</c> + <c>CheckAccess</c> /
/// <c>RequestAccessAsync</c>, plus the pure <see cref="IsAllowed"/> rule.
/// </summary>
public static class MicAccess
{
    /// <summary>Probe WinRT microphone consent.
    ///  <para>If the status is UserPromptRequired, asks WinRT for consent
    ///  once (RequestAccessAsync) and returns the result of that request.
    ///  Any other status is returned as probed.</para>
    ///  <para>Never throws; WinRT exceptions are logged and surface
    ///  as DeniedBySystem.</para></summary>
    public static async Task<WinrtAppCapabilityAccessStatus> EnsureAsync()
    {
        try
        {
            var status = WinrtAppCapability.Create("microphone").CheckAccess();
            if (status == WinrtAppCapabilityAccessStatus.Allowed) return status;
            if (status == WinrtAppCapabilityAccessStatus.UserPromptRequired)
            {
                return await WinrtAppCapability.Create("microphone").RequestAccessAsync();
            }
            return status;
        }
        catch (Exception ex)
        {
            Log.Warn("MicAccess: capability probe failed: " + ex.Message);
            // Any failure reports a denial so callers using IsAllowed treat it as no access.
            return WinrtAppCapabilityAccessStatus.DeniedBySystem;
        }
    }

    /// <summary>Pure rule: does this AppCapabilityAccessStatus grant
    ///  microphone access? Only <c>Allowed</c> does.</summary>
    public static bool IsAllowed(WinrtAppCapabilityAccessStatus status)
        => status == WinrtAppCapabilityAccessStatus.Allowed;
}
