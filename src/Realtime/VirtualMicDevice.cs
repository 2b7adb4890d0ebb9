// VirtualMicDevice — locating the VB-CABLE devices WASAPI-side.

using System;
using Fenvoria.Logging;
using NAudio.CoreAudioApi;

namespace Fenvoria.Realtime
{
    /// <summary>
    /// Finds the virtual audio cable's render ("CABLE Input") and capture ("CABLE Output")
    /// endpoints by friendly name; callers own and must dispose the MMDevice that is returned.
    /// </summary>
    public static class VirtualMicDevice
    {

        /// `true` if the "CABLE Input" RENDER endpoint is visible — i.e.
        /// VB-CABLE is installed.
        public static bool IsInstalled()
        {
            // The device is only probed for existence, so it is disposed right away.
            var dev = TryResolve();
            if (dev is null) return false;
            try { dev.Dispose(); } catch { }
            return true;
        }

        /// Resolve the "CABLE Input" RENDER endpoint by enumerating
        /// render endpoints and matching the friendly name. We do NOT call
        /// `GetDefaultAudioEndpoint(eRender, eConsole)` because the user may
        /// have bound a different render device as the system Windows
        /// default output, and we want a stable "Fenvoria Virtual Mic" bind
        /// regardless of the global Windows output target.
        public static MMDevice? TryResolve()
        {
            MMDeviceEnumerator? enumerator = null;
            try
            {
                enumerator = new MMDeviceEnumerator();
                var renders = enumerator.EnumerateAudioEndPoints(
                    DataFlow.Render, DeviceState.Active);

                for (int i = 0; i < renders.Count; i++)
                {
                    MMDevice? d = null;
                    try
                    {
                        d = renders[i];
                        // Both the endpoint name and the adapter name are checked, since the
                        // cable's identity may show up in only one of them.
                        if (IsCableRenderName(d.FriendlyName) ||
                            IsCableRenderName(SafeDeviceFriendlyName(d)))
                        {
                            var resolved = d;
                            // Clearing d keeps the finally block from disposing the device that is
                            // being returned.
                            d = null;
                            Log.Info($"VirtualMicDevice: resolved virtual mic " +
                                     $"render endpoint '{resolved.FriendlyName}'");
                            return resolved;
                        }
                    }
                    catch (Exception inner)
                    {
                        // A failing endpoint is skipped so that one bad device doesn't hide the
                        // cable.
                        Log.Warn($"VirtualMicDevice: endpoint {i} probe failed: {inner.Message}");
                    }
                    finally
                    {
                        try { d?.Dispose(); } catch { }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"VirtualMicDevice: enumerate render endpoints " +
                         $"failed ({e.GetType().Name}: {e.Message}) — " +
                         $"treating as not installed");
                // Any enumeration failure reads as "not installed", never as an exception.
                return null;
            }
            finally
            {
                try { enumerator?.Dispose(); } catch { }
            }
        }

        /// Case-insensitive `"CABLE Input"` (the standard VB-CABLE 1.x /
        /// 2.x friendly name) OR any name carrying both `"VB-Audio"` and
        /// `"Cable"` (defensive against the rebrand variants).
        private static bool IsCableRenderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.IndexOf("CABLE Input", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // This fallback also matches the cable's capture endpoint names, but only render
            // endpoints are listed here, so no conflict arises.
            return name.IndexOf("VB-Audio", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("Cable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// Resolve the "CABLE Output" CAPTURE endpoint — the recording-side
        /// endpoint that downstream apps read from.
        public static MMDevice? TryResolveCaptureOutput()
        {
            MMDeviceEnumerator? enumerator = null;
            try
            {
                enumerator = new MMDeviceEnumerator();
                var caps = enumerator.EnumerateAudioEndPoints(
                    DataFlow.Capture, DeviceState.Active);

                for (int i = 0; i < caps.Count; i++)
                {
                    MMDevice? d = null;
                    try
                    {
                        d = caps[i];
                        if (IsCableOutputName(d.FriendlyName) ||
                            IsCableOutputName(SafeDeviceFriendlyName(d)))
                        {
                            var resolved = d;
                            d = null;
                            Log.Info($"VirtualMicDevice: resolved virtual mic " +
                                     $"capture endpoint '{resolved.FriendlyName}'");
                            return resolved;
                        }
                    }
                    catch (Exception inner)
                    {
                        Log.Warn($"VirtualMicDevice: capture endpoint {i} " +
                                 $"probe failed: {inner.Message}");
                    }
                    finally
                    {
                        try { d?.Dispose(); } catch { }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"VirtualMicDevice: enumerate capture endpoints " +
                         $"failed ({e.GetType().Name}: {e.Message})");
                return null;
            }
            finally
            {
                try { enumerator?.Dispose(); } catch { }
            }
        }

        /// Case-insensitive `"CABLE Output"`, or any `"VB-Audio"` + `"Cable"`.
        private static bool IsCableOutputName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.IndexOf("CABLE Output", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Same fallback as IsCableRenderName; only capture endpoints are enumerated here,
            // which keeps the result on the recording side.
            return name.IndexOf("VB-Audio", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("Cable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// COM-safe `DeviceFriendlyName` read — null if the device can't
        /// produce it.
        private static string? SafeDeviceFriendlyName(MMDevice d)
        {
            // Property reads can throw COMException on some devices; null makes the name matcher
            // return false.
            try { return d.DeviceFriendlyName; }
            catch { return null; }
        }
    }
}
