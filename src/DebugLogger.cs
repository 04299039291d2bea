/*
 * Writes messages through Rewired.Logger at info, warning or error level, each prefixed with
 * "[OSXDEBUG] "; calls and their argument expressions are compiled out unless the caller defines
 * OSXDEBUG.
 */
using System;

internal static class DebugLogger {

    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void LogMessage(object a) {
        // A null argument becomes empty, so only the prefix is logged.
        if (a == null) a = String.Empty;
        Rewired.Logger.Log("[OSXDEBUG] " + a, true);
    }

    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void LogWarningMessage(object a) {
        if (a == null) a = String.Empty;
        Rewired.Logger.LogWarning("[OSXDEBUG] " + a, true);
    }

    [System.Diagnostics.Conditional("OSXDEBUG")]
    public static void LogErrorMessage(object a) {
        if (a == null) a = String.Empty;
        Rewired.Logger.LogError("[OSXDEBUG] " + a, true);
    }
}
