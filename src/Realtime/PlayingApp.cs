/*
 * Immutable record of a process: id, names, executable path, active flag.
 */
#nullable disable

namespace Fenvoria.Realtime;

public sealed record PlayingApp(
    uint Pid,
    string ProcessName,
    string DisplayName,
    string ExePath,
    bool IsActive);
