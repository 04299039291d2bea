/*
 * Drives rumble on a native force-feedback device and turns HID usage codes into readable names.
 * SetVibration only records clamped per-motor levels; Commit later rebuilds a single
 * constant-force effect from motor 0's level by releasing the old effect, creating a new one,
 * downloading it and starting it. StopVibration zeroes the levels, then stops and releases the
 * effect. HidUsageNames builds its lookup table on first use and searches it by usage page, then
 * by usage.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

internal class RumbleDevice : FFDeviceBase, IForceFeedbackDevice {
    public RumbleDevice(IntPtr deviceRef, DeviceCapabilities capabilities) : base(deviceRef, capabilities) {
    }
    /// <summary>
    /// Rebuilds the native effect from the stored levels before the base commit runs.
    /// </summary>
    protected override void Commit() {
        ApplyVibration();
        base.Commit();
    }
    /// <summary>
    /// The effect is released before the base releases the device, while the device handle can
    /// still be used.
    /// </summary>
    protected override bool ReleaseFFDevice() {
        ReleaseEffect();
        return base.ReleaseFFDevice();
    }
    public void SetVibration(int index, float strength, bool stopOtherMotors) {
        // A negative index, an index at or past MotorCount, or a missing device is ignored without
        // error.
        if (index < 0) return;
        if ((index >= MotorCount) || !HasDevice) return;
        // With stopOtherMotors, every level is zeroed first, so only the motor at index keeps a
        // nonzero level.
        if (stopOtherMotors) Array.Clear(motorLevels, 0, motorLevels.Length);
        motorLevels[index] = MathTools.Clamp01(strength);
        // Only marks the change; nothing reaches the device until ApplyVibration runs from Commit.
        dirty = true;
    }

    public void StopVibration() {
        if (!HasDevice) return;
        if (MotorCount == 0) return;
        Array.Clear(motorLevels, 0, motorLevels.Length);
        StopEffect();
        ReleaseEffect();
    }
    
    /// <summary>
    /// Each call replaces the previous effect rather than updating it in place.
    /// </summary>
    private void ApplyVibration() {
        if (!HasDevice) return;
        if (MotorCount == 0) return;
        ReleaseEffect();
        EffectParameters eff = new EffectParameters();
        FFConstantForce constantForce = new FFConstantForce();
        eff.Size = (uint)Marshal.SizeOf(eff);
        eff.Duration = 0xFFFFFFFF;
        // Only motor 0's level drives the effect, scaled to 0–10000; for example 0.75 gives 7500.
        constantForce.Magnitude = MathTools.Clamp((int)(motorLevels[0] * 10000.0f), 0, 10000);
        // Pinning gives the native call a fixed address for the force parameters; the handle is
        // freed in finally once the create call has returned.
        var forceHandle = GCHandle.Alloc(constantForce, GCHandleType.Pinned);
        eff.TypeSpecificParams = forceHandle.AddrOfPinnedObject();
        try {
            // A nonzero result or a null handle is turned into an exception so the catch below
            // releases any partial effect and returns before download and start.
            if (ForceFeedbackNative.FFDeviceCreateEffect(deviceHandle, NativeConstants.ConstantForceEffectUuid, ref eff, ref effectHandle) != 0 || effectHandle == IntPtr.Zero) 
            {
                throw new Exception();
            }
        }
        catch {
            ReleaseEffect();
            return;
        }
        finally {
            GC.KeepAlive(forceHandle);
            forceHandle.Free();
        }
        DownloadEffect();
        StartEffect(1, default(EffectStartFlags));
    }
    
    /// <summary>
    /// Each of these wrappers swallows native exceptions and reports success only when the call
    /// returns FFResult.Ok.
    /// </summary>
    private bool StartEffect(uint iterations, EffectStartFlags flags) {
        if (!HasDevice) return false;
        if (!HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(effectHandle, iterations, flags) == FFResult.Ok;
        }
        catch {}
        return false;
    }
    
    private bool StopEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(effectHandle) == FFResult.Ok;
        }
        catch {}
        return false;
    }
    
    private bool UnloadEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(effectHandle) == FFResult.Ok;
        }
        catch {}
        return false;
    }
    
    private bool DownloadEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(effectHandle) == FFResult.Ok;
        }
        catch {}
        return false;
    }
    
    private bool ReleaseEffect() {
        if (!HasDevice || !HasEffect) return false;
        // The effect is unloaded from the device before it is released.
        UnloadEffect();
        try {
            return ForceFeedbackNative.FFDeviceReleaseEffect(deviceHandle, effectHandle) == FFResult.Ok;
        }
        catch {}
        finally {
            // Cleared in finally, so the handle is dropped even when the release call fails or
            // throws.
            effectHandle = IntPtr.Zero;
        }
        return false;
    }
}

internal sealed class HidUsageNames {
    private static HidUsageNames instance;
    private HidUsagePage[] usagePages;
    
    public static HidUsageNames Instance { get {
        // Built on first access and reused for every later call.
        if (instance == null) instance = new HidUsageNames(CreateUsagePages());
        return instance;
    } }
    
    public HidUsageNames(HidUsagePage[] lookupTables) {
        usagePages = lookupTables;
    }
    
    /// <summary>
    /// Returns the name when both page and usage match; if the page matches but the usage does not,
    /// the usage is returned as a decimal string (0x50 gives "80"); if no page matches, the result
    /// is "Unknown usage: 0x50".
    /// </summary>
    public String GetUsageName(uint usagePage, uint usage) {
        for (var i = 0; i < usagePages.Length; i++) {
            if (usagePages[i].UsagePageId != usagePage) continue;
            return usagePages[i].UsageNames.TryGetValue(usage, out string txt) ? txt : usage.ToString();
        }
        return "Unknown usage: 0x" + usage.ToString("x");
    }
    
    private static HidUsagePage[] CreateUsagePages() {
        // Only the Generic Desktop page is defined, so any other page falls through to the
        // unknown-usage text.
        HidUsagePage[] hidLookupTables = new HidUsagePage[1];
        HidUsagePage generalDesktop = new HidUsagePage {
            UsagePageId = 0x01,
            PageName = "Generic Desktop",
            UsageNames = new System.Collections.Generic.Dictionary<uint, string>() {
                { 0x00, "Undefined" },
                { 0x01, "Pointer" },
                { 0x02, "Mouse" },
                { 0x03, "Reserved" },
                { 0x04, "Joystick" },
                { 0x05, "Game Pad" },
                { 0x06, "Keyboard" },
                { 0x07, "Keypad" },
                { 0x08, "Multi-axis Controller" },
                { 0x30, "X" },
                { 0x31, "Y" },
                { 0x32, "Z" },
                { 0x33, "Rx" },
                { 0x34, "Ry" },
                { 0x35, "Rz" },
                { 0x36, "Slider" },
                { 0x37, "Dial" },
                { 0x38, "Wheel" },
                { 0x39, "Hat Switch" },
                { 0x3A, "Counted Buffer" },
                { 0x3B, "Byte Count" },
                { 0x3C, "Motion Wakeup" },
                { 0x40, "Vx" },
                { 0x41, "Vy" },
                { 0x42, "Vz" },
                { 0x43, "Vbrx" },
                { 0x44, "Vbry" },
                { 0x45, "Vbrz" },
                { 0x46, "Vno" },
                { 0x80, "System Control" },
                { 0x81, "System Power Down" },
                { 0x82, "System Sleep" },
                { 0x83, "System Wake Up" },
                { 0x84, "System Context Menu" },
                { 0x85, "System Main Menu" },
                { 0x86, "System App Menu" },
                { 0x87, "System Menu Help" },
                { 0x88, "System Menu Exit" },
                { 0x89, "System Menu Select" },
                { 0x8A, "System Menu Right" },
                { 0x8B, "System Menu Left" },
                { 0x8C, "System Menu Up" },
                { 0x8D, "System Menu Down" },
                { 0x90, "D-pad Up" },
                { 0x91, "D-pad Down" },
                { 0x92, "D-pad Right" },
                { 0x93, "D-pad Left" },
            },
        };
        hidLookupTables[0] = generalDesktop;
        return hidLookupTables;
    }
}

/// <summary>
/// Holds one usage page's id, its name and its usage-to-name map for HidUsageNames lookups.
/// </summary>
internal class HidUsagePage {
    public uint UsagePageId;
    public String PageName;
    public System.Collections.Generic.Dictionary<uint, String> UsageNames;
}
