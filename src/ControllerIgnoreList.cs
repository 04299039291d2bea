/*
 * Decides whether a HID controller should be skipped, using vendor and product ID pairs read from
 * the SDL_GAMECONTROLLER_IGNORE_DEVICES and SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT environment
 * variables. The first read of enableJoystickListHIDOptifix, from IsDeviceIgnored or
 * EnsureInitialized, loads both lists into static fields. Later reads reuse those lists, and
 * IsDeviceIgnored checks a pair against whichever list applies.
 */
using System;

internal static class ControllerIgnoreList {

    private const string SteamApiLibrary = "libsteam_api";
    private const ushort ValveVID = 0x28DE;

    /// <summary>
    /// Filled from SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT. Any entry here switches
    /// IsDeviceIgnored to allow-list mode, and _ignoreList is then no longer consulted.
    /// </summary>
    private static readonly System.Collections.Generic.List<Rewired.PidVid> _ignoreExceptList = new System.Collections.Generic.List<Rewired.PidVid>();
    private static readonly System.Collections.Generic.List<Rewired.PidVid> _ignoreList = new System.Collections.Generic.List<Rewired.PidVid>();

    private static bool hasInit;
    private static bool _enableJoystickListHIDOptifix;
    private static bool enableJoystickListHIDOptifix {
        get {
            if(hasInit) return _enableJoystickListHIDOptifix;
            // hasInit is set before LoadIgnoreLists runs because LoadSDLIgnoreControllerVar reads
            // this property again. That nested read returns the flag at once instead of loading a
            // second time.
            hasInit = true;
            _enableJoystickListHIDOptifix = true;
            if(_enableJoystickListHIDOptifix) LoadIgnoreLists();
            return _enableJoystickListHIDOptifix;
        }
    }

    /// <summary>
    /// Two modes. If _ignoreExceptList has entries, every device is ignored unless it is listed or of
    /// the Valve vendor. Otherwise only devices in _ignoreList are ignored, so with both lists empty
    /// nothing is.
    /// </summary>
    internal static bool IsDeviceIgnored(ushort vendorId, ushort productId) {
        if(!enableJoystickListHIDOptifix) return false;
        int count = _ignoreExceptList.Count;
        if(count > 0) {
            // ValveVID is tested before the list scan, so in allow-list mode a device with that
            // vendor passes whatever its product ID.
            if(vendorId == ValveVID) return false;
            for(int i = 0; i < count; i++) {
                var kept = _ignoreExceptList[i];
                if(kept.productId == productId && kept.vendorId == vendorId) return false;
            }
            return true;
        }
        count = _ignoreList.Count;
        for(int i = 0; i < count; i++) {
            var ignored = _ignoreList[i];
            if(ignored.productId == productId && ignored.vendorId == vendorId) return true;
        }
        return false;
    }

    internal static void EnsureInitialized() {
        // Executes the property where the default value is set (possibly reading from environment variables)
        bool tmp = enableJoystickListHIDOptifix;
    }

    internal static void LoadIgnoreLists() {
        LoadSDLIgnoreControllerVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), _ignoreList);
        LoadSDLIgnoreControllerVar(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), _ignoreExceptList);
    }

    private static void LoadSDLIgnoreControllerVar(string sdlIgnoreControllerVar, System.Collections.Generic.List<Rewired.PidVid> destList) {
        if(!enableJoystickListHIDOptifix) return;
        // Clearing first makes a reload replace the previous entries. An unset or empty variable
        // leaves the list empty.
        destList.Clear();

        if(string.IsNullOrEmpty(sdlIgnoreControllerVar)) return;
        // Entries are comma separated. For "0x1234/0xabcd" the steps below yield "1234abcd". The
        // first four hex digits become the second constructor argument and the last four become
        // the first.
        string[] entries = sdlIgnoreControllerVar.Split(',');
        for(int i = 0; i < entries.Length; i++) {
            string entry = entries[i];
            // Remove "0x"
            entry = System.Text.RegularExpressions.Regex.Replace(entry, @"0x", "");
            // Remove invalid characters using regex
            entry = System.Text.RegularExpressions.Regex.Replace(entry, @"[^a-fA-F0-9]", "");
            if(string.IsNullOrEmpty(entry)) continue; // no valid characters in string
            if(entry.Length != 8) continue; // invalid
            // Any exception from parsing or adding drops only this entry, and the loop goes on
            // with the next one.
            try {
                Rewired.PidVid pidVid = new Rewired.PidVid(ushort.Parse(entry.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier), ushort.Parse(entry.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier));
                destList.Add(pidVid);
            } catch(Exception) {
                continue; // invalid entry
            }
        }
    }

    /// <summary>
    /// Calls to this method are compiled out unless the DEBUG_THIS symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG_THIS")]
    private static void Log(object msg) {
        Rewired.Logger.Log(msg, true);
    }
}
