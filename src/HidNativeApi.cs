/// <summary>
/// Declares bindings to the macOS IOKit HID C API for devices, elements, the manager, queues and
/// values, along with the callback delegate shapes and enums those bindings pass across, plus a few
/// helpers built on top of them. Every native object travels as a raw IntPtr. Under the Core
/// Foundation naming rule, results of Create and Copy functions belong to the caller and must be
/// released with CoreFoundationApi.CFRelease, while Get results are borrowed. The property helpers
/// move 32- or 64-bit integers between managed code and a device property by wrapping them in a
/// CFNumber through a short-lived unmanaged buffer. SetDeviceQueueRef and GetDeviceQueueRef use
/// those helpers to store a pointer on the device itself under QueueRefKey, picking the width from
/// HidDeviceMonitor.Is64Bit so that the read matches the write.
/// </summary>
internal static class HidNativeApi {
    /// <summary>
    /// Zero value for the UInt32 options parameters taken by the open, close, create and copy calls
    /// below.
    /// </summary>
    public const uint NoOptions = 0u;
    /// <summary>
    /// This is the key of a device property used to stash a pointer-sized value on the device
    /// itself. It is set by SetDeviceQueueRef and read by GetDeviceQueueRef.
    /// </summary>
    public const string QueueRefKey = "DeviceQueueRef";
    /// <summary>
    /// Framework binary that every import below loads. The attributes spell this path out
    /// literally, so changing the path means editing each attribute.
    /// </summary>
    private const string IOKitLibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";
    /// <summary>
    /// Per-value callback shape: context is the pointer given at registration, result is the native
    /// status code, sender is the object that raised the event, and value is a value handle. Cdecl
    /// matches the C convention IOKit uses for calls. The delegate instance given to a register
    /// call must stay referenced for as long as it is registered, because native code keeps only
    /// the function pointer and the garbage collector cannot see that reference.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void InputValueCallback(
        System.IntPtr context,
        System.Int32 result,
        System.IntPtr sender,
        System.IntPtr value);

    /// <summary>
    /// Backed by uint, so a member casts straight to a UInt32 parameter with its bits unchanged.
    /// </summary>
    public enum CompletionMode : uint {
        Synchronous = 0u,
        Asynchronous = 1u,
    }

    /// <summary>
    /// Three-argument shape with no payload, carrying only context, native status and sender; it is
    /// taken by device removal registration. As with the other delegates, keep the instance alive
    /// while it is registered.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void RemovalCallback(
        System.IntPtr context,
        System.Int32 result,
        System.IntPtr sender);

    /// <summary>
    /// Single-bit flag, so test it with a bitwise AND against a larger flag word rather than with
    /// equality.
    /// </summary>
    public enum ValueFlags : uint {
        Changed = 1u,
    }

    /// <summary>
    /// Like the other uint-backed enums, its numbers are passed to native code as they are.
    /// </summary>
    public enum DispatchMode : uint {
        Direct = 0u,
        Queued = 1u,
    }

    /// <summary>
    /// Same as InputValueCallback, except that the last argument is a handle to a set of
    /// element-value pairs instead of one value. It is used by the multiple-value set and copy
    /// calls that take a callback.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void MultipleValueCallback(
        System.IntPtr context,
        System.Int32 result,
        System.IntPtr sender,
        System.IntPtr multiple);

    /// <summary>
    /// Four-argument shape whose last argument is the device handle. The manager registration
    /// functions take their callback as an IntPtr, so a delegate of this shape must be turned into
    /// a function pointer, for example with Marshal.GetFunctionPointerForDelegate, and the caller
    /// must keep the delegate referenced.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void DeviceMatchingCallback(
        System.IntPtr context,
        System.Int32 result,
        System.IntPtr sender,
        System.IntPtr device);

    /// <summary>
    /// IOHIDElementGetCollectionType returns this type directly, so these numbers must stay equal
    /// to the native collection-type numbering. A native value outside 0–6 still arrives, but it
    /// matches no named member.
    /// </summary>
    internal enum CollectionType : int {
        Physical = 0,
        Application = 1,
        Logical = 2,
        Report = 3,
        NamedArray = 4,
        UsageSwitch = 5,
        UsageModifier = 6,
    }

    /// <summary>
    /// Input-report callback: report points at the buffer registered with
    /// IOHIDDeviceRegisterInputReportCallback, and reportLength says how many of its bytes this
    /// report filled. The same buffer is written for every report, so copy the bytes out before
    /// returning if they are needed later.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void ReportInputCallback(
        System.IntPtr context,
        System.Int32 result,
        System.IntPtr sender,
        HidPropertyKeys.ReportType type,
        System.UInt32 reportID,
        System.IntPtr report,
        CFIndex reportLength);

    /// <summary>
    /// Each GetTypeID result is compared with CoreFoundationApi.CFGetTypeID to confirm what a
    /// handle points at before using it, as TryGetDeviceUIntProperty does.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern TypeId IOHIDDeviceGetTypeID();

    /// <summary>
    /// Creates a device from a registry service handle. Under the Create rule the caller owns the
    /// result, and a zero result means creation failed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDDeviceCreate(System.IntPtr allocator, System.UInt32 service);

    /// <summary>
    /// Returns an IOKit status code where 0 means success; any other value is a failure code that
    /// should be checked.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceOpen(System.IntPtr device, System.UInt32 options);

    /// <summary>
    /// Closes a device opened with IOHIDDeviceOpen and uses the same options and status-code
    /// convention.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceClose(System.IntPtr device, System.UInt32 options);

    /// <summary>
    /// Returns a reference borrowed from the device, so do not release it. The helpers below check
    /// its Core Foundation type before reading it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDDeviceGetProperty(System.IntPtr device, System.IntPtr key);
    
    /// <summary>
    /// Returns whether the device accepted the property. SetDeviceUIntProperty and
    /// SetDeviceLongProperty call this and discard the Boolean.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDDeviceSetProperty(System.IntPtr device, System.IntPtr key, System.IntPtr property);
    
    /// <summary>
    /// Passing zero for matching returns all elements. The returned array belongs to the caller and
    /// must be released.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDDeviceCopyMatchingElements(System.IntPtr device, System.IntPtr matching, System.UInt32 options);

    /// <summary>
    /// Once scheduled, callbacks registered on the device are delivered on the thread running that
    /// run loop in that mode. Unschedule with the same loop and mode before releasing the device.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceScheduleWithRunLoop(System.IntPtr device, System.IntPtr runLoop, System.IntPtr runLoopMode);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceUnscheduleFromRunLoop(System.IntPtr device, System.IntPtr runLoop, System.IntPtr runLoopMode);

    /// <summary>
    /// The delegate is marshaled to a function pointer that native code keeps, so hold a reference
    /// to it until it is unregistered or the device is gone.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceRegisterRemovalCallback(
        System.IntPtr device,
        HidNativeApi.RemovalCallback callback,
        System.IntPtr context);
    
    /// <summary>
    /// Delivers input value changes to the callback. IOHIDDeviceSetInputValueMatching narrows which
    /// elements report.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceRegisterInputValueCallback(
        System.IntPtr device,
        HidNativeApi.InputValueCallback callback,
        System.IntPtr context);

    /// <summary>
    /// report must point at unmanaged memory at least reportLength bytes long that stays allocated,
    /// and does not move, while the callback is registered, because each incoming report is copied
    /// into it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceRegisterInputReportCallback(System.IntPtr device, System.IntPtr report, CFIndex reportLength, HidNativeApi.ReportInputCallback callback, System.IntPtr context);

    /// <summary>
    /// matching is a single dictionary handle; the Multiple variant below takes an array of
    /// dictionaries instead.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceSetInputValueMatching(System.IntPtr device, System.IntPtr matching);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDDeviceSetInputValueMatchingMultiple(System.IntPtr device, System.IntPtr multiple);

    /// <summary>
    /// Synchronous set of one element's value; returns a status code where 0 means success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetValue(System.IntPtr device, System.IntPtr element, System.IntPtr value);
    
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetValueMultiple(System.IntPtr device, System.IntPtr multiple);

    /// <summary>
    /// timeout is in seconds. When a callback is supplied the call completes through it, so its
    /// delegate must stay reachable until it has fired.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetValueWithCallback(
        System.IntPtr device,
        System.IntPtr element,
        System.IntPtr value,
        System.Double timeout,
        HidNativeApi.InputValueCallback callback,
        System.IntPtr context);

    /// <summary>
    /// Batch form of the call above: multiple pairs elements with values, and completion arrives
    /// through a MultipleValueCallback.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetValueMultipleWithCallback(
        System.IntPtr device,
        System.IntPtr multiple,
        System.Double timeout,
        HidNativeApi.MultipleValueCallback callback,
        System.IntPtr context);

    /// <summary>
    /// pValue receives a borrowed value handle that must not be released, unlike the dictionary
    /// from IOHIDDeviceCopyValueMultiple, which belongs to the caller.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceGetValue(System.IntPtr device, System.IntPtr element, out System.IntPtr pValue);

    /// <summary>
    /// elements is an array of element handles. On success pMultiple receives a dictionary of
    /// element-value pairs that belongs to the caller.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceCopyValueMultiple(System.IntPtr device, System.IntPtr elements, out System.IntPtr pMultiple);

    /// <summary>
    /// Same contract as IOHIDDeviceGetValue, plus a timeout in seconds and a completion callback
    /// whose delegate must outlive the request.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceGetValueWithCallback(
        System.IntPtr device,
        System.IntPtr element,
        out System.IntPtr pValue,
        System.Double timeout,
        HidNativeApi.InputValueCallback callback,
        System.IntPtr context);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceCopyValueMultipleWithCallback(
        System.IntPtr device,
        System.IntPtr elements,
        out System.IntPtr pMultiple,
        System.Double timeout,
        HidNativeApi.MultipleValueCallback callback,
        System.IntPtr context);

    /// <summary>
    /// reportID is 0 for devices that do not number their reports. report points at reportLength
    /// bytes of caller-owned memory.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetReport(
        System.IntPtr device,
        HidPropertyKeys.ReportType reportType,
        CFIndex reportID,
        System.IntPtr report,
        CFIndex reportLength);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceSetReportWithCallback(
        System.IntPtr device,
        HidPropertyKeys.ReportType reportType,
        CFIndex reportID,
        System.IntPtr report,
        CFIndex reportLength,
        System.Double timeout,
        HidNativeApi.ReportInputCallback callback,
        System.IntPtr context);

    /// <summary>
    /// report is a buffer supplied by the caller; pReportLength receives the number of bytes the
    /// device returned.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceGetReport(
        System.IntPtr device,
        HidPropertyKeys.ReportType reportType,
        CFIndex reportID,
        System.IntPtr report,
        out CFIndex pReportLength);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDDeviceGetReportWithCallback(
        System.IntPtr device,
        HidPropertyKeys.ReportType reportType,
        CFIndex reportID,
        System.IntPtr report,
        out CFIndex pReportLength,
        System.Double timeout,
        HidNativeApi.ReportInputCallback callback,
        System.IntPtr context);

    /// <summary>
    /// Element type ID, used in the same way as IOHIDDeviceGetTypeID to check a handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern TypeId IOHIDElementGetTypeID();
    
    /// <summary>
    /// Creates an element from a dictionary description; the caller owns the result.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementCreateWithDictionary(System.IntPtr allocator, System.IntPtr dictionary);

    /// <summary>
    /// Borrowed device handle for the element; do not release it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementGetDevice(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementGetParent(System.IntPtr element);

    /// <summary>
    /// The children array is borrowed under the Get rule, so do not release it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementGetChildren(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDElementAttach(System.IntPtr element, System.IntPtr toAttach);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDElementDetach(System.IntPtr element, System.IntPtr toDetach);

    /// <summary>
    /// Copy rule: the caller owns and must release the returned array of attached elements.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementCopyAttached(System.IntPtr element);

    /// <summary>
    /// These two private imports bind the same native export, IOHIDElementGetCookie, with different
    /// managed return types, so WrapElementCookie can read the cookie at the width it needs.
    /// Callers go through that method.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDElementGetCookie", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern System.IntPtr GetElementCookieAsPointer(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDElementGetCookie", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern System.UInt32 GetElementCookieAsUInt(System.IntPtr element);

    /// <summary>
    /// The return value lands directly in HidPropertyKeys.ElementType, so that enum's numbers must
    /// match the native ones.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern HidPropertyKeys.ElementType IOHIDElementGetType(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern HidNativeApi.CollectionType IOHIDElementGetCollectionType(System.IntPtr element);

    /// <summary>
    /// The usage page and the usage together identify what an element is under the HID usage
    /// tables.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetUsagePage(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetUsage(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementIsVirtual(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementIsRelative(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementIsWrapping(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementIsArray(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementIsNonLinear(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementHasPreferredState(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementHasNullState(System.IntPtr element);

    /// <summary>
    /// Borrowed string handle, which is zero when the element has no name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementGetName(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetReportID(System.IntPtr element);

    /// <summary>
    /// Report size is in bits per field and report count is the number of fields, so the element
    /// occupies their product in bits.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetReportSize(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetReportCount(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetUnit(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.UInt32 IOHIDElementGetUnitExponent(System.IntPtr element);

    /// <summary>
    /// The logical range bounds the raw integers IOHIDValueGetIntegerValue gives for this element.
    /// For example, with min 0 and max 255, a value of 192 normalizes to 192 / 255, about 0.75.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDElementGetLogicalMin(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDElementGetLogicalMax(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDElementGetPhysicalMin(System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDElementGetPhysicalMax(System.IntPtr element);

    /// <summary>
    /// Borrowed property reference; IOHIDElementSetProperty below returns whether the set was
    /// accepted.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDElementGetProperty(System.IntPtr element, System.IntPtr key);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Boolean IOHIDElementSetProperty(System.IntPtr element, System.IntPtr key, System.IntPtr property);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern TypeId IOHIDManagerGetTypeID();

    /// <summary>
    /// Creates a manager that belongs to the caller; NoOptions fits its options parameter.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDManagerCreate(System.IntPtr allocator, System.UInt32 options);

    /// <summary>
    /// Passing zero for matching matches every HID device; the Multiple variant below takes an
    /// array of dictionaries.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerSetDeviceMatching(System.IntPtr manager, System.IntPtr matching);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerSetDeviceMatchingMultiple(System.IntPtr manager, System.IntPtr multiple);

    /// <summary>
    /// callback is a raw function pointer with the DeviceMatchingCallback shape. The delegate it
    /// came from must stay referenced while it is registered.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerRegisterDeviceMatchingCallback(System.IntPtr manager, System.IntPtr callback, System.IntPtr context);
    
    /// <summary>
    /// Same contract as the matching registration, but it fires when a matched device goes away.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerRegisterDeviceRemovalCallback(System.IntPtr maanger, System.IntPtr callback, System.IntPtr context);

    /// <summary>
    /// Matching and removal callbacks arrive through the run loop given here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerScheduleWithRunLoop(System.IntPtr manager, System.IntPtr runLoop, System.IntPtr runLoopMode);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDManagerUnscheduleFromRunLoop(System.IntPtr manager, System.IntPtr runLoop, System.IntPtr runLoopMode);

    /// <summary>
    /// Status code where 0 means success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDManagerOpen(System.IntPtr manager, System.UInt32 options);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.Int32 IOHIDManagerClose(System.IntPtr manager, System.UInt32 options);

    /// <summary>
    /// Returns a set of device handles that belongs to the caller and must be released; it can be
    /// zero when nothing matched.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDManagerCopyDevices(System.IntPtr manager);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern TypeId IOHIDQueueGetTypeID();

    /// <summary>
    /// depth is how many values the queue can buffer. The caller owns the returned queue.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDQueueCreate(System.IntPtr allocator, System.IntPtr device, CFIndex depth, System.UInt32 options);
    
    /// <summary>
    /// callback is a raw pointer with the same three-argument shape as RemovalCallback; keep its
    /// delegate referenced.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueRegisterValueAvailableCallback(System.IntPtr queue, System.IntPtr callback, System.IntPtr context);

    /// <summary>
    /// Values are queued only between Start and Stop, so add elements before starting.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueStart(System.IntPtr queue);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueStop(System.IntPtr queue);
    
    /// <summary>
    /// Schedules the value-available callback on this run loop and mode.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueScheduleWithRunLoop(System.IntPtr queue, System.IntPtr runLoop, System.IntPtr runLoopMode);
    
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueUnscheduleFromRunLoop(System.IntPtr queue, System.IntPtr runLoop, System.IntPtr runLoopMode);

    /// <summary>
    /// Returns a value that belongs to the caller, or zero once the queue is empty. Drain by
    /// looping until zero, and release each non-zero result with CFRelease.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDQueueCopyNextValue(System.IntPtr queue);

    /// <summary>
    /// Same as above, but waits up to timeout seconds for a value.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDQueueCopyNextValueWithTimeout(System.IntPtr queue, System.Double timeout);

    /// <summary>
    /// The element should come from the device the queue was created for.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueAddElement(System.IntPtr queue, System.IntPtr element);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern void IOHIDQueueRemoveElement(System.IntPtr queue, System.IntPtr element);

    /// <summary>
    /// Integer form of a value. For elements wider than an integer, read the bytes through
    /// IOHIDValueGetBytePtr and IOHIDValueGetLength.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDValueGetIntegerValue(System.IntPtr value);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDValueGetElement(System.IntPtr value);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern CFIndex IOHIDValueGetLength(System.IntPtr value);

    /// <summary>
    /// Pointer into the value's own storage. It is valid only while the value handle is alive, and
    /// only IOHIDValueGetLength bytes may be read from it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename=false)]
    public static extern System.IntPtr IOHIDValueGetBytePtr(System.IntPtr value);
    
    /// <summary>
    /// Returns false with value 0 for a zero handle, a handle that is not a device, a missing
    /// property or a property that is not a CFNumber. Once those checks pass, the result is
    /// CFNumberGetValue's Boolean, and value is read from the buffer whichever way that Boolean
    /// went.
    /// </summary>
    public static System.Boolean TryGetDeviceUIntProperty(
        System.IntPtr device,
        System.IntPtr key,
        out System.UInt32 value)
    {
        // Out parameters must be set on every path, and 0 is what callers see after each early
        // false.
        value = 0U;
        // Checked before CFGetTypeID so that a null handle never reaches Core Foundation.
        if (device == System.IntPtr.Zero) {
            return false;
        }
        // Only handles whose type ID equals the IOHIDDevice ID reach IOHIDDeviceGetProperty. Both
        // IDs are cast to Int32 before the comparison.
        if ((System.Int32)IOHIDDeviceGetTypeID() != (System.Int32)CoreFoundationApi.CFGetTypeID(device)) {
            return false;
        }

        // Borrowed reference, so it is not released here.
        System.IntPtr property = IOHIDDeviceGetProperty(device, key);
        // A property of another type, such as a string, returns false instead of being read as a
        // number.
        if (property == System.IntPtr.Zero || (System.Int32)CoreFoundationApi.CFNumberGetTypeID() != (System.Int32)CoreFoundationApi.CFGetTypeID(property)) {
            return false;
        }

        // Four bytes match the type code 3 requested on the next line. The buffer is unmanaged, so
        // CFNumberGetValue writes through a fixed address.
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        System.Boolean result = CoreFoundationApi.CFNumberGetValue(property, 3, buffer);
        // ReadInt32 gives signed bits and the cast keeps them: a stored -1 comes back as
        // 4294967295 under default unchecked conversion.
        value = (System.UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
        // Freed only after ReadInt32 has copied the value out.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        return result;
    }
    /// <summary>
    /// Same checks and result as TryGetDeviceUIntProperty, but with an 8-byte buffer and type code
    /// 4, returning an Int64.
    /// </summary>
    public static System.Boolean TryGetDeviceLongProperty(
        System.IntPtr device,
        System.IntPtr key,
        out System.Int64 value)
    {
        value = 0;
        if (device == System.IntPtr.Zero) {
            return false;
        }
        if ((System.Int32)IOHIDDeviceGetTypeID() != (System.Int32)CoreFoundationApi.CFGetTypeID(device)) {
            return false;
        }

        System.IntPtr property = IOHIDDeviceGetProperty(device, key);
        if (property == System.IntPtr.Zero || (System.Int32)CoreFoundationApi.CFNumberGetTypeID() != (System.Int32)CoreFoundationApi.CFGetTypeID(property)) {
            return false;
        }

        // Eight bytes to match type code 4 on the next line.
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
        System.Boolean result = CoreFoundationApi.CFNumberGetValue(property, 4, buffer);
        value = System.Runtime.InteropServices.Marshal.ReadInt64(buffer);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        return result;
    }
    /// <summary>
    /// Writes a UInt32 to a device property by wrapping it in a CFNumber with type code 3. If
    /// CFNumberCreate fails the method returns without setting anything, and it reports no result
    /// either way.
    /// </summary>
    public static void SetDeviceUIntProperty(
        System.IntPtr device,
        System.IntPtr key,
        System.UInt32 value)
    {
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        // BitConverter.GetBytes produces bytes in the machine's own order, the same order
        // CFNumberCreate reads native memory in, so 0x01020304 round-trips unchanged on either
        // endianness.
        System.Runtime.InteropServices.Marshal.Copy(System.BitConverter.GetBytes(value), 0, buffer, 4);
        System.IntPtr number = CoreFoundationApi.CFNumberCreate(CoreFoundationApi.kCFAllocatorDefault, 3, buffer);
        // The new CFNumber holds its own value, which is why the buffer can be freed before the
        // number is used.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        // Zero means CFNumberCreate failed; there is no number to set or release.
        if (number == System.IntPtr.Zero) {
            return;
        }

        IOHIDDeviceSetProperty(device, key, number);
        // Releases only the reference CFNumberCreate returned; the device keeps its own reference
        // to whatever it stores.
        CoreFoundationApi.CFRelease(number);
    }
    /// <summary>
    /// 64-bit counterpart of SetDeviceUIntProperty, with an 8-byte buffer and type code 4.
    /// </summary>
    public static void SetDeviceLongProperty(
        System.IntPtr device,
        System.IntPtr key,
        System.Int64 value)
    {
        System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
        System.Runtime.InteropServices.Marshal.Copy(System.BitConverter.GetBytes(value), 0, buffer, 8);
        System.IntPtr number = CoreFoundationApi.CFNumberCreate(CoreFoundationApi.kCFAllocatorDefault, 4, buffer);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        if (number == System.IntPtr.Zero) {
            return;
        }

        IOHIDDeviceSetProperty(device, key, number);
        CoreFoundationApi.CFRelease(number);
    }
    /// <summary>
    /// Stores a pointer on the device under QueueRefKey so that GetDeviceQueueRef can recover it
    /// later from the device handle alone.
    /// </summary>
    public static void SetDeviceQueueRef(System.IntPtr device, System.IntPtr queueRef)
    {
        // Writes and reads of this value must choose the same width. Both branches key off
        // HidDeviceMonitor.Is64Bit, so a process always reads back the width it wrote.
        CFString key = new CFString(QueueRefKey);
        if (HidDeviceMonitor.Is64Bit) {
            // On a 64-bit process the full pointer width fits in a signed 64-bit CF number, so the
            // value is stored with no truncation and GetDeviceQueueRef can rebuild the same
            // IntPtr.
            SetDeviceLongProperty(device, key.Handle, ((System.Int64)queueRef));
        }
        else {
            // Keeps the pointer's 32 bits: 0x80001000 becomes Int32 -2147479552, which is stored
            // as UInt32 2147487744, and GetDeviceQueueRef reverses the same steps.
            SetDeviceUIntProperty(device, key.Handle, ((System.UInt32)((System.Int32)queueRef)));
        }
        // Keeps key reachable until after the native set that used key.Handle, so the wrapper
        // cannot be collected while native code holds its handle.
        System.GC.KeepAlive(key);
        // Disposed only after the property has been set.
        key.Dispose();
    }
    /// <summary>
    /// Reads the element's 32-bit cookie at the process width. A 64-bit process uses the
    /// UInt32-returning import, and a 32-bit process uses the pointer-returning one, where a
    /// pointer is 32 bits wide. The result goes to ElementRef's matching constructor.
    /// </summary>
    public static ElementRef WrapElementCookie(System.IntPtr element)
    {
        if (HidDeviceMonitor.Is64Bit) {
            return new ElementRef(GetElementCookieAsUInt(element));
        }
        return new ElementRef(GetElementCookieAsPointer(element));
    }
    /// <summary>
    /// Reads back the value that SetDeviceQueueRef stored under QueueRefKey. A missing
    /// property, a non-number property or a null/non-device handle leaves the value at 0, so the
    /// result is IntPtr.Zero. The Try result is not checked.
    /// </summary>
    public static System.IntPtr GetDeviceQueueRef(System.IntPtr device)
    {
        // Starts at 0, so any failed read ends as IntPtr.Zero.
        System.Int64 value = 0;
        CFString key = new CFString(QueueRefKey);
        // Same flag that SetDeviceQueueRef tests, so the width read here matches the width written
        // there.
        if (HidDeviceMonitor.Is64Bit) {
            TryGetDeviceLongProperty(device, key.Handle, out value);
        }
        else {
            // Filled with 0 when the Try call fails, so the sign extension below still yields 0.
            System.UInt32 value32;
            TryGetDeviceUIntProperty(device, key.Handle, out value32);
            // The UInt32 is reinterpreted as Int32 and sign-extended, so a pointer at or above 2 GB
            // fits a 32-bit IntPtr again with the same 32 bits.
            value = (System.Int32)value32;
        }
        // Keeps the key wrapper alive across the native reads for the same reason as in
        // SetDeviceQueueRef.
        System.GC.KeepAlive(key);
        key.Dispose();
        // On a 32-bit process new IntPtr(Int64) throws OverflowException for values outside the
        // Int32 range. The sign extension above turns a stored 2147487744 into -2147479552, which
        // fits.
        return new System.IntPtr(value);
    }
}
