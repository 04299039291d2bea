/*
 * Watches a native HID manager for joysticks, gamepads and multi-axis controllers and passes
 * attach and removal events to a JoystickManager, which also owns the device list and value
 * polling. The constructor registers the instance with the object tracker, builds the
 * JoystickManager, then opens the native manager with matching criteria and two static callbacks.
 * Native code gets only the tracker handle as context, so the callbacks look the monitor up
 * through the tracker. Dispose disposes the JoystickManager and then closes the native manager,
 * undoing each registration made when it was opened.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Utils.Attributes;
using ObjectInstanceTracker = Rewired.Utils.Classes.Utility.ObjectInstanceTracker;
using nint = System.IntPtr;

internal sealed class HidDeviceMonitor : IDisposable {

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceMatchingCallback(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeviceRemovalCallback(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef);

    /// <summary>
    /// Static, so it is shared by every monitor and holds the value passed to the most recently
    /// constructed one.
    /// </summary>
    private static bool _updateAsync = false;
    public static bool UpdateAsync { get { return _updateAsync; } }
    public static bool Is64Bit { get { return IntPtr.Size == 8; } }

    // members

    private nint _ioManagerRef = IntPtr.Zero; // IOHIDManagerRef
    private nint _runloopRef = IntPtr.Zero;
    private bool _isOpen = false;
    private JoystickManager _joystickManager;
    private bool _useCustomDrivers;
    /// <summary>
    /// Kept in fields so the delegates stay reachable while the native manager holds function
    /// pointers made from them; a collected delegate would leave those pointers dangling.
    /// </summary>
    private DeviceMatchingCallback _deviceMatchingCallback;
    private DeviceRemovalCallback _deviceRemovalCallback;
    private readonly uint _instanceTrackerHandle;
    private bool _disposed;

    // constructors/destructors

    public HidDeviceMonitor(bool updateAsync, bool useCustomDrivers, ElementChangedCallback elementChangedCallback, AttachedCallback attachedCallback, DetachedCallback detachedCallback) {
        // Registered first because OpenManager passes this handle as the callback context.
        _instanceTrackerHandle = ObjectInstanceTracker.Default.Register(this);

        _useCustomDrivers = useCustomDrivers;
        _updateAsync = updateAsync;
        _joystickManager = new JoystickManager(_useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);

        // Follows the JoystickManager creation because both callbacks dereference
        // _joystickManager.
        OpenManager();
    }

    #region Dispose Pattern

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {

        if (_disposed) return;
        
        // Unregistering happens only on an explicit Dispose; after it, a late callback with this
        // handle finds no instance and returns.
        if (disposing) {
            ObjectInstanceTracker.Default.Unregister(_instanceTrackerHandle);
        }

        if (_joystickManager != null) {
            _joystickManager.Dispose();
            _joystickManager = null;
        }

        // CloseManager returns early if the manager is not open, so this is harmless on either
        // path.
        CloseManager();

        _disposed = true;
    }

    ~HidDeviceMonitor() {
        Dispose(false);
    }

    #endregion

    #region Refresh

    /// <summary>
    /// Valid only before Dispose, which sets _joystickManager to null.
    /// </summary>
    public int RefreshDeviceCount() {
        _joystickManager.RefreshJoysticks();
       
        return DeviceCount();
    }

    public int DeviceCount() {
        // Returns 0 after Dispose has cleared _joystickManager.
        return _joystickManager != null ? _joystickManager.JoystickCount : 0;
    }

    public HidDevice[] GetDevices() {
        // A null list becomes an empty array, so callers never receive null.
        return _joystickManager.Joysticks ?? new HidDevice[0];
    }

    public void PollIfSynchronous() {
        // In async mode this call does nothing.
        if(!UpdateAsync)Poll();
    }

    public void Poll() {
        _joystickManager.UpdateAllJoystickValues();
    }

    #endregion

    private void OpenManager() {
        if(!_isOpen)
        {
            _ioManagerRef = HidNativeApi.IOHIDManagerCreate(CoreFoundationApi.kCFAllocatorDefault, HidNativeApi.NoOptions);
            // The array retains each dictionary appended below through kCFTypeArrayCallBacks,
            // which is why each one is released right after appending.
            nint outMatchingDictArrayRef = CoreFoundationApi.CFArrayCreateMutable(CoreFoundationApi.kCFAllocatorDefault, (CFIndex)0, CoreFoundationApi.kCFTypeArrayCallBacks);
            if(outMatchingDictArrayRef == IntPtr.Zero)
            {
                Rewired.Logger.LogError("Failed to create array.");
            }
            else
            {
                // create joystick
                {
                    // Usage page 1 with usages 4, 5 and 8 in turn adds one criterion per device
                    // kind; a failed dictionary is logged and skipped, leaving fewer criteria.
                    nint dict = CreateDeviceMatchingDict(1, 4);
                    if(dict == IntPtr.Zero)
                    {
                        Rewired.Logger.LogError("Failed to create joystick dictionary.");
                    }
                    else
                    {
                        CoreFoundationApi.CFArrayAppendValue(outMatchingDictArrayRef, dict);
                        CoreFoundationApi.CFRelease(dict);
                    }
                }

                // create gamepad
                {
                    nint dict = CreateDeviceMatchingDict(1, 5);
                    if(dict == IntPtr.Zero)
                    {
                        Rewired.Logger.LogError("Failed to create gamepad dictionary.");
                    }
                    else
                    {
                        CoreFoundationApi.CFArrayAppendValue(outMatchingDictArrayRef, dict);
                        CoreFoundationApi.CFRelease(dict);
                    }
                }

                // create multi-axis controller
                {
                    nint dict = CreateDeviceMatchingDict(1, 8);
                    if(dict == IntPtr.Zero)
                    {
                        Rewired.Logger.LogError("Failed to create multi-axis controller dictionary.");
                    }
                    else
                    {
                        CoreFoundationApi.CFArrayAppendValue(outMatchingDictArrayRef, dict);
                        CoreFoundationApi.CFRelease(dict);
                    }
                }
            }

            HidNativeApi.IOHIDManagerSetDeviceMatchingMultiple(_ioManagerRef, outMatchingDictArrayRef);
            // The criteria have been handed to the manager, so the reference created above is
            // released.
            CoreFoundationApi.CFRelease(outMatchingDictArrayRef);

            _deviceMatchingCallback = OnDeviceMatching;
            // The uint handle is cast to int to fit the context pointer; the callbacks cast
            // ToInt32 back to uint, so a handle such as 3000000000 becomes -1294967296 and comes
            // back unchanged.
            HidNativeApi.IOHIDManagerRegisterDeviceMatchingCallback(_ioManagerRef, Marshal.GetFunctionPointerForDelegate(_deviceMatchingCallback), new IntPtr((int)_instanceTrackerHandle));

            _deviceRemovalCallback = OnDeviceRemoval;
            HidNativeApi.IOHIDManagerRegisterDeviceRemovalCallback(_ioManagerRef, Marshal.GetFunctionPointerForDelegate(_deviceRemovalCallback), new IntPtr((int)_instanceTrackerHandle));

            // Schedules on the run loop of the constructing thread; retaining it keeps it valid
            // until CloseManager releases it.
            _runloopRef = CoreFoundationApi.CFRetain(CoreFoundationApi.CFRunLoopGetCurrent());
            HidNativeApi.IOHIDManagerScheduleWithRunLoop(_ioManagerRef, _runloopRef, CoreFoundationApi.kCFRunLoopDefaultMode);
            HidNativeApi.IOHIDManagerOpen(_ioManagerRef, HidNativeApi.NoOptions);
            _isOpen = true;
        }
    }

    private void CloseManager() {
        if(!_isOpen)return;

        HidNativeApi.IOHIDManagerClose(_ioManagerRef, HidNativeApi.NoOptions);
        // Clearing both callbacks before unscheduling and releasing means native code has no
        // function pointers left into this object's delegates.
        HidNativeApi.IOHIDManagerRegisterDeviceMatchingCallback(_ioManagerRef, IntPtr.Zero, IntPtr.Zero);
        HidNativeApi.IOHIDManagerRegisterDeviceRemovalCallback(_ioManagerRef, IntPtr.Zero, IntPtr.Zero);
        HidNativeApi.IOHIDManagerUnscheduleFromRunLoop(_ioManagerRef, _runloopRef, CoreFoundationApi.kCFRunLoopDefaultMode);
        CoreFoundationApi.CFRelease(_runloopRef);
        CoreFoundationApi.CFRelease(_ioManagerRef);
       _ioManagerRef = IntPtr.Zero;

        _isOpen = false;
    }

    /// <summary>
    /// Static because native code calls a plain function pointer with no instance attached.
    /// </summary>
    [MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
    private static void OnDeviceMatching(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef) {
        HidDeviceMonitor monitor;
        // An unknown handle, such as one already unregistered by Dispose, ends the call silently.
        if(!ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)inContext.ToInt32(), out monitor))return;
        // Only an attach event is raised; the device reference is not passed on.
        monitor._joystickManager.RaiseJoystickAttached();
    }
   
    [MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
    private static void OnDeviceRemoval(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef) {
        HidDeviceMonitor monitor;
        if (!ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)inContext.ToInt32(), out monitor)) return;
        monitor._joystickManager.RaiseJoystickDetached();
    }

    /// <summary>
    /// Returns a new mutable dictionary the caller must release, or zero if creation failed. A
    /// usage page of 0 leaves it empty, and a usage of 0 sets only the page key.
    /// </summary>
    private nint CreateDeviceMatchingDict(uint usagePage, uint usage) {
        // Pinned so CFNumberCreate can read the values through a stable address; both handles are
        // freed on every path before returning.
        GCHandle p = GCHandle.Alloc(usagePage, GCHandleType.Pinned);
        GCHandle u = GCHandle.Alloc(usage, GCHandleType.Pinned);
        nint pPtr = p.AddrOfPinnedObject();
        nint uPtr = u.AddrOfPinnedObject();
        nint outDictRef = CoreFoundationApi.CFDictionaryCreateMutable(CoreFoundationApi.kCFAllocatorDefault, (CFIndex)0, CoreFoundationApi.kCFTypeDictionaryKeyCallBacks, CoreFoundationApi.kCFTypeDictionaryValueCallBacks);
        if(outDictRef == IntPtr.Zero)
        {
            Rewired.Logger.LogError("CFDictionaryCreateMutable failed.");
        }
        // usage page
        else if (usagePage > 0u)
        {
            nint usagePageRef = CoreFoundationApi.CFNumberCreate(CoreFoundationApi.kCFAllocatorDefault, 9, pPtr); // kCFNumberIntType
            if(usagePageRef == IntPtr.Zero)
            {
                Rewired.Logger.LogError("CFNumberCreate(usage page) failed.");
            }
            else
            {
                // The dictionary retains the number through kCFTypeDictionaryValueCallBacks, so
                // the local reference is released after insertion.
                CoreFoundationApi.CFDictionarySetValue(outDictRef, (nint)HidPropertyKeys.kIOHIDDeviceUsagePageKey, usagePageRef);
                CoreFoundationApi.CFRelease(usagePageRef);

                // usage
                if (usage > 0u)
                {
                    // Nested under the page branch, so a usage is never set without its page.
                    nint usageRef = CoreFoundationApi.CFNumberCreate(CoreFoundationApi.kCFAllocatorDefault, 9, uPtr); // kCFNumberIntType
                    if(usageRef == IntPtr.Zero)
                    {
                        Rewired.Logger.LogError("CFNumberCreate(usage) failed.");
                    }
                    else
                    {
                        CoreFoundationApi.CFDictionarySetValue(outDictRef, (nint)HidPropertyKeys.kIOHIDDeviceUsageKey, usageRef);
                        CoreFoundationApi.CFRelease(usageRef);
                    }
                }
            }
        }

        p.Free();
        u.Free();
        return outDictRef;
    }
}
