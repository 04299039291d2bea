/*
 * Declares P/Invoke bindings into the macOS ForceFeedback framework, called with the cdecl
 * convention. Each function returns an FFResult status code, which callers must check. A device
 * reference comes from a HID io_object_t through FFCreateDevice. Effect references are created on
 * that device, then downloaded, started and stopped through the effect calls. They are released
 * with FFDeviceReleaseEffect before the device goes to FFReleaseDevice. Arguments typed IntPtr
 * that point to native structures need unmanaged memory that the caller allocates and frees.
 */
using System;
using System.Runtime.InteropServices;

internal static class ForceFeedbackNative
{
#region Constants
    /// <summary>
    /// The absolute path makes the runtime load the framework binary from this location rather than
    /// searching library paths.
    /// </summary>
    const string libraryPath = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";
#endregion // Constants

#region Lifecycle

    /// <summary>
    /// The io_object_t is marshalled as a 32-bit uint. On success the framework writes the new
    /// device reference into pDeviceReference, and the caller holds it until FFReleaseDevice.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFCreateDevice(uint /*io_object_t*/ hidDevice, [In, Out] ref IntPtr /*FFDeviceObjectReference*/ pDeviceReference);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFReleaseDevice(IntPtr /*FFDeviceObjectReference*/ deviceReference);

#endregion // Lifecycle


#region Force Feedback

    /// <summary>
    /// Works on the raw io_object_t and needs no device reference. The result code reports whether
    /// that HID service supports force feedback.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFIsForceFeedback(uint /*io_object_t*/ hidDevice);

    /// <summary>
    /// uuidRef is the effect-type UUID reference, and pEffectDefinition is passed as a pointer to
    /// the effect description. The new effect reference is written back into pEffectReference.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceCreateEffect(IntPtr /*FFDeviceObjectReference*/ deviceReference,
                            IntPtr uuidRef, ref EffectParameters pEffectDefinition, [In, Out] ref IntPtr /*FFEffectObjectReference*/ pEffectReference);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceReleaseEffect(IntPtr /*FFDeviceObjectReference*/ deviceReference, IntPtr /*FFEffectObjectReference*/ effectReference);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceEscape(IntPtr /*FFDeviceObjectReference*/ deviceReference, IntPtr /*LPFFEFFESCAPE*/ pFFEffectEscape);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceGetForceFeedbackState(IntPtr /*FFDeviceObjectReference*/ deviceReference, IntPtr /*FFState*/ pFFState);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceSendForceFeedbackCommand(IntPtr /* FFDeviceObjectReference*/ deviceReference, FFSendCommandFlags flags);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceSetForceFeedbackProperty(IntPtr /*FFDeviceObjectReference*/ deviceReference,
                              FFPropertyId property, IntPtr /*const void **/ pValue);

    /// <summary>
    /// pValue must point to unmanaged memory at least as large as the property value. valueSize
    /// tells the framework how many bytes it may write there.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceGetForceFeedbackProperty(IntPtr /*FFDeviceObjectReference*/ deviceReference,
                             FFPropertyId property, IntPtr /*void **/ pValue, IntPtr /*u_int32_t*/ valueSize);

    /// <summary>
    /// The flags set the access level the framework grants to the given task identifier.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceSetCooperativeLevel(IntPtr /*FFDeviceObjectReference*/ deviceReference,
                             IntPtr /*FFCBTaskIdentifier*/ taskIdentifier, FFCooperativeFlags flags);

    /// <summary>
    /// The framework fills the capabilities struct through the out parameter, so its managed layout
    /// has to match the native one field for field.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFDeviceGetForceFeedbackCapabilities(IntPtr /*FFDeviceObjectReference*/ deviceReference, out DeviceCapabilities pFFCapabilities);

    /// <summary>
    /// Sends the effect's parameters to the device. The effect calls below all take a reference
    /// obtained from FFDeviceCreateEffect.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectDownload(IntPtr /*FFEffectObjectReference*/ effectReference);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectEscape(IntPtr /*FFEffectObjectReference*/ effectReference, IntPtr /*FFEFFESCAPE*/ pFFEffectEscape);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectGetEffectStatus(IntPtr /*FFEffectObjectReference*/ effectReference, IntPtr /*u_int32_t **/ pFlags);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectGetParameters(IntPtr /*FFEffectObjectReference*/ effectReference, IntPtr /*FFEFFECT*/ pFFEffect, FFEffectParameterFlags flags);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectSetParameters(IntPtr /*FFEffectObjectReference*/ effectReference, IntPtr /*const FFEFFECT **/ pFFEffect, FFEffectParameterFlags flags);

    /// <summary>
    /// iterations sets how many times the effect plays.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectStart(IntPtr /*FFEffectObjectReference*/ effectReference, UInt32 iterations, EffectStartFlags flags);

    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectStop(IntPtr /*FFEffectObjectReference*/ effectReference);

    /// <summary>
    /// Removes the effect from the device without releasing its reference.
    /// </summary>
    [DllImport(libraryPath, CallingConvention=CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern FFResult FFEffectUnload(IntPtr /*FFEffectObjectReference*/ effectReference);

#endregion // Force Feedback

}
