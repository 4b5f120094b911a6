// net48 stand-in for System.Environment.TickCount64 (.NET Core 3.0): milliseconds since the system started, as a long.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System;

public static class EnvironmentCompat
{
    extension(Environment)
    {
        /// <summary>GetTickCount64 on Windows; elsewhere (Mono) the monotonic clock behind Stopwatch, which also counts from boot.</summary>
        public static long TickCount64 => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? (long)GetTickCount64()
            : (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
