using System.Diagnostics;
using System.IO;
using Fenvoria.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Fenvoria.Realtime;

/// <summary>
/// Enumerates render (output) sessions of the default audio device.
/// Returns only real app processes — system-sounds and PID 0 are filtered.
/// </summary>
public static class AudioSessionScanner
{
    /// <summary>Windows build where per-process loopback capture is supported.</summary>
    public const int ProcessLoopbackMinBuild = 20348;

    /// <summary>True if per-process loopback capture can work on this OS.</summary>
    public static bool SupportsProcessLoopback
        => OperatingSystem.IsWindows() && Environment.OSVersion.Version.Build >= ProcessLoopbackMinBuild;

    /// <summary>
    /// Enumerates playing apps on a background thread. Safe to call from the UI thread.
    /// </summary>
    public static async Task<IReadOnlyList<PlayingApp>> ListPlayingAppsAsync()
    {
        // Session enumeration goes through COM and can block, so it runs on the thread pool; the
        // static lambda keeps it from capturing caller state.
        return await Task.Run(static () =>
        {
            // One entry per process — dedupe across multiple sessions (a process may have
            // several streams open). Prefer a session that is actively playing.
            var byPid = new Dictionary<uint, PlayingApp>();

            Log.Info("AudioSessionScanner: ListPlayingAppsAsync begin");

            MMDeviceEnumerator? enumerator = null;
            MMDevice? device = null;
            try
            {
                // Any failure in this outer block (no default render device, COM errors) is only
                // logged, so the caller gets whatever was collected so far, possibly an empty
                // list, and never an exception.
                enumerator = new MMDeviceEnumerator();
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                AudioSessionManager manager = device.AudioSessionManager;

                // Without a refresh the collection can miss sessions opened since the manager was
                // created.
                manager.RefreshSessions();
                SessionCollection sessions = manager.Sessions;
                int count = sessions.Count;
                Log.Info($"AudioSessionScanner: {count} render session(s)");

                for (int i = 0; i < count; i++)
                {
                    AudioSessionControl? s = null;
                    try
                    {
                        // A failure on one session is logged and skipped so the remaining sessions
                        // are still listed.
                        s = sessions[i];

                        // Skip the shell's system-sound session (notifications, keyboard beeps).
                        if (s.IsSystemSoundsSession)
                            continue;

                        // PID 0 has no process to show or capture, so those sessions are dropped.
                        uint pid = s.GetProcessID;
                        if (pid == 0)
                            continue;

                        bool isActive = s.State == AudioSessionState.AudioSessionStateActive;

                        string processName = "";
                        string? mainModuleFile = "";
                        try
                        {
                            using var p = Process.GetProcessById((int)pid);
                            processName = p.ProcessName ?? "";
                            try
                            {
                                // Reading MainModule of another process can throw (for example on
                                // protected processes) even when ProcessName works; that case
                                // keeps the name and leaves the path empty.
                                mainModuleFile = p.MainModule?.FileName ?? "";
                            }
                            catch
                            {
                                mainModuleFile = "";
                            }
                        }
                        catch
                        {
                            // Process exited between enumeration and query — the pid is
                            // still usable for capture attempts, so don't drop the row.
                        }

                        // Display name: prefer the session's own DisplayName, then the process name,
                        // then the file stem of the executable, then the pid.
                        string displayName = "";
                        try { displayName = s.DisplayName ?? ""; } catch { /* best-effort */ }
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            displayName = !string.IsNullOrEmpty(processName)
                                ? processName
                                : !string.IsNullOrEmpty(mainModuleFile)
                                    ? Path.GetFileNameWithoutExtension(mainModuleFile)
                                    : $"PID {pid}";
                        }

                        var entry = new PlayingApp(pid, processName, displayName, mainModuleFile, isActive);

                        // Keep the most informative entry per pid: active beats inactive.
                        if (!byPid.TryGetValue(pid, out PlayingApp? existing) || (isActive && !existing.IsActive))
                            byPid[pid] = entry;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"AudioSessionScanner: session {i}: {ex.Message}");
                    }
                    finally
                    {
                        // Each session is disposed inside the loop so its COM object is released
                        // even when the row was skipped.
                        try { s?.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("AudioSessionScanner: enumerate failed: " + ex.Message);
            }
            finally
            {
                try { device?.Dispose(); } catch { }
                try { enumerator?.Dispose(); } catch { }
            }

            var list = new List<PlayingApp>(byPid.Values);
            // Active entries sort before inactive ones, and within each group the display name is
            // compared ignoring case, so "alpha" sorts next to "Alpha".
            list.Sort(static (a, b) =>
                a.IsActive == b.IsActive
                    ? string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase)
                    : (a.IsActive ? -1 : 1));  // active first, alphabetical within a group

            Log.Info($"AudioSessionScanner: {list.Count} app(s) " +
                     $"(process-loopback supported={SupportsProcessLoopback}, " +
                     $"OS build {Environment.OSVersion.Version.Build})");
            return list;
        }).ConfigureAwait(false);
    }
}
