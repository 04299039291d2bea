/*
 * Tracks the HID game controllers found through IOKit and passes their input changes to callbacks
 * supplied by the caller. RefreshJoysticks asks IOKit for Generic Desktop devices of three usages
 * and drops duplicates that share a service and logical index. It reuses joysticks it already
 * holds when the GUID matches, wraps new ones through a custom driver or the fallback factory,
 * starts new ones listening and disposes those that vanished. The joysticks array and
 * joystickCount are shared state, replaced only by SetJoysticks and emptied by ClearJoysticks.
 * Element events arrive through the listener methods, each tagged with a fixed kind code.
 */
using System;
using System.Collections.Generic;

internal sealed class JoystickManager : IDisposable, IJoystickElementListener {
    /// <summary>
    /// Sorted by HidDevice.CompareDevices. It is null before the first refresh and after
    /// ClearJoysticks, and a refresh swaps in a whole new array instead of editing this one.
    /// </summary>
    private HidDevice[] joysticks;
    /// <summary>
    /// Equals joysticks.Length after SetJoysticks and 0 after clearing; the update and clear loops
    /// use it as their bound.
    /// </summary>
    private int joystickCount;
    /// <summary>
    /// When true, CreateJoystick first looks for a driver by vendor and product ID, and a device
    /// whose primary usage is not a joystick usage can still be accepted if a driver is found.
    /// </summary>
    private readonly bool useCustomDrivers;
    private ElementChangedCallback elementChangedCallback;
    private AttachedCallback joystickAttachedCallback;
    private DetachedCallback joystickDetachedCallback;
    /// <summary>
    /// Set by the first Dispose call, so any later call, including the finalizer's, returns at
    /// once.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Returns the live array. A refresh assigns a new array, so a reference taken earlier keeps
    /// the old set.
    /// </summary>
    public HidDevice[] Joysticks {
        get {
            return joysticks;
        }
    }

    public int JoystickCount {
        get {
            return joystickCount;
        }
    }

    /// <summary>
    /// Each callback may be null; the raise and element methods check for null before invoking.
    /// </summary>
    public JoystickManager(bool useCustomDrivers, ElementChangedCallback joystickElementChangedCallback, AttachedCallback joystickAttachedCallback, DetachedCallback joystickDetachedCallback) {
        this.useCustomDrivers = useCustomDrivers;
        elementChangedCallback = joystickElementChangedCallback;
        this.joystickAttachedCallback = joystickAttachedCallback;
        this.joystickDetachedCallback = joystickDetachedCallback;
    }

    /// <summary>
    /// RefreshJoysticks does not raise the attached or detached callbacks itself; callers use
    /// RaiseJoystickAttached and RaiseJoystickDetached for that.
    /// </summary>
    public void RefreshJoysticks() {
        try {
            List<HidDevice> currentJoysticks = GetCurrentJoysticks();
            // On the first call this is an empty array, so both loops below run without a null
            // check.
            HidDevice[] previousJoysticks = joysticks ?? new HidDevice[0];
            List<HidDevice> newJoysticks = new List<HidDevice>();

            foreach (HidDevice joystick in currentJoysticks) {
                newJoysticks.Add(joystick);
                bool isNew = true;
                for (int i = 0; i < previousJoysticks.Length; i++) {
                    // Comparing references works because GetCurrentJoysticks hands back the
                    // existing instance for a known GUID, so a device that is still connected
                    // arrives as the same object.
                    if (ReferenceEquals(joystick, previousJoysticks[i])) {
                        isNew = false;
                        break;
                    }
                }
                if (!isNew) {
                    continue;
                }
                // Only newly created joysticks get this manager as their listener and are started;
                // reused ones keep the registration they already have.
                joystick.SetElementChangedDelegate(this);
                joystick.StartListening();
            }

            for (int i = 0; i < previousJoysticks.Length; i++) {
                HidDevice oldJoystick = previousJoysticks[i];
                if (oldJoystick == null) {
                    continue;
                }
                bool stillPresent = false;
                foreach (HidDevice joystick in newJoysticks) {
                    if (ReferenceEquals(joystick, oldJoystick)) {
                        stillPresent = true;
                        break;
                    }
                }
                if (stillPresent) {
                    continue;
                }
                // For example, with previous {A, B} and current {A, C}, C is started, B is
                // disposed and A is left as it is.
                oldJoystick.Dispose();
            }

            newJoysticks.Sort(new Comparison<HidDevice>(HidDevice.CompareDevices));
            SetJoysticks(newJoysticks.ToArray());
        } catch (Exception) {
            // On an exception SetJoysticks is not reached, so the old array stays in place.
            // Joysticks already started or disposed during this pass are not restored.
            Rewired.Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    /// <summary>
    /// Polls every element of each held joystick and skips null slots.
    /// </summary>
    public void UpdateAllJoystickValues() {
        for (int i = 0; i < joystickCount; i++) {
            HidDevice joystick = joysticks[i];
            if (joystick == null) {
                continue;
            }
            joystick.UpdateValueOfAllElements();
        }
    }

    public void RaiseJoystickAttached() {
        if (joystickAttachedCallback != null) {
            joystickAttachedCallback.Invoke();
        }
    }

    public void RaiseJoystickDetached() {
        if (joystickDetachedCallback != null) {
            joystickDetachedCallback.Invoke();
        }
    }

    public void ElementValueChanged_XAxis(JoystickElement element, int stickIndex, int value) {
        if (elementChangedCallback != null) {
            // The second argument is a kind code: 0 for X axis, 1 for Y axis, 2 for other axis, 3
            // for POV and 4 for button. X and Y pass 0 as the index because the stick index
            // already identifies them.
            elementChangedCallback.Invoke(element, 0, stickIndex, 0, value);
        }
    }

    public void ElementValueChanged_YAxis(JoystickElement element, int stickIndex, int value) {
        if (elementChangedCallback != null) {
            elementChangedCallback.Invoke(element, 1, stickIndex, 0, value);
        }
    }

    public void ElementValueChanged_OtherAxis(JoystickElement element, int stickIndex, int axisIndex, int value) {
        if (elementChangedCallback != null) {
            // The axis index goes in the fourth slot, which X and Y leave at 0.
            elementChangedCallback.Invoke(element, 2, stickIndex, axisIndex, value);
        }
    }

    public void ElementValueChanged_Pov(JoystickElement element, int stickIndex, int povIndex, int value) {
        if (elementChangedCallback != null) {
            elementChangedCallback.Invoke(element, 3, stickIndex, povIndex, value);
        }
    }

    /// <summary>
    /// Buttons have no stick index here, so 0 is passed in that slot.
    /// </summary>
    public void ElementValueChanged_Button(JoystickElement element, int buttonIndex, int value) {
        if (elementChangedCallback != null) {
            elementChangedCallback.Invoke(element, 4, 0, buttonIndex, value);
        }
    }

    /// <summary>
    /// Walks the list from the end so that RemoveAt does not shift entries not yet visited. A known
    /// GUID means the fresh IOKit wrapper is disposed and the existing joystick object is reused.
    /// Otherwise a new joystick is created, and the wrapper is disposed if creation fails.
    /// </summary>
    private List<HidDevice> GetCurrentJoysticks() {
        List<IoKitHidDevice> devices = GetAllDevices();
        List<HidDevice> result = new List<HidDevice>();

        for (int i = devices.Count - 1; i >= 0; i--) {
            IoKitHidDevice device = devices[i];
            if (device == null) {
                continue;
            }

            // Matches against the array from the previous refresh. On the first call that array is
            // null, so every device goes to CreateJoystick.
            int existingIndex = FindJoystickIndex(joysticks, device.UniqueGuid);
            if (existingIndex >= 0) {
                device.Dispose();
                devices.RemoveAt(i);
                result.Add(joysticks[existingIndex]);
                continue;
            }

            HidDevice joystick = CreateJoystick(device);
            if (joystick != null) {
                result.Add(joystick);
            } else {
                device.Dispose();
                devices.RemoveAt(i);
            }
        }

        result.Sort(new Comparison<HidDevice>(HidDevice.CompareDevices));
        return result;
    }

    private List<IoKitHidDevice> GetAllDevices() {
        // Prepares the ignore list before AddDevice queries it.
        ControllerIgnoreList.EnsureInitialized();
        // Usage page 1 is Generic Desktop, and usages 4, 5 and 8 are Joystick, Game Pad and
        // Multi-axis Controller. One physical device can show up in more than one of these lists.
        List<IoKitHidDevice> joystickDevices = GetDevicesByUsage(1u, 4u, false);
        List<IoKitHidDevice> gamePadDevices = GetDevicesByUsage(1u, 5u, false);
        List<IoKitHidDevice> multiAxisDevices = GetDevicesByUsage(1u, 8u, false);

        List<DeviceRef> knownDevices = new List<DeviceRef>();
        // The three calls share knownDevices, so their order matters. A device that appears as
        // both joystick and gamepad stays in the joystick list and is disposed from the gamepad
        // list.
        RemoveDuplicateDevices(joystickDevices, knownDevices);
        RemoveDuplicateDevices(gamePadDevices, knownDevices);
        RemoveDuplicateDevices(multiAxisDevices, knownDevices);

        // Sized to the counts left after duplicates were removed.
        List<IoKitHidDevice> devices = new List<IoKitHidDevice>(joystickDevices.Count + gamePadDevices.Count + multiAxisDevices.Count);
        for (int i = 0; i < joystickDevices.Count; i++) {
            if (joystickDevices[i] == null) {
                continue;
            }
            devices.Add(joystickDevices[i]);
        }
        for (int i = 0; i < gamePadDevices.Count; i++) {
            if (gamePadDevices[i] == null) {
                continue;
            }
            devices.Add(gamePadDevices[i]);
        }
        for (int i = 0; i < multiAxisDevices.Count; i++) {
            if (multiAxisDevices[i] == null) {
                continue;
            }
            devices.Add(multiAxisDevices[i]);
        }

        devices.Sort(new Comparison<IoKitHidDevice>(IoKitHidDevice.CompareDevices));
        return devices;
    }

    /// <summary>
    /// Identity is the service handle plus the logical device index. Because each list is walked
    /// from the end, the entry with the higher index is kept when one list holds duplicates.
    /// </summary>
    private static void RemoveDuplicateDevices(List<IoKitHidDevice> devices, List<DeviceRef> knownDevices) {
        for (int i = devices.Count - 1; i >= 0; i--) {
            IoKitHidDevice device = devices[i];
            if (device == null) {
                continue;
            }
            if (knownDevices.FindIndex(x => x.DeviceService == device.DeviceService && x.LogicalDeviceIndex == device.LogicalDeviceIndex) >= 0) {
                device.Dispose();
                devices.RemoveAt(i);
            } else {
                knownDevices.Add(new DeviceRef(device.DeviceService, device.LogicalDeviceIndex));
            }
        }
    }

    /// <summary>
    /// Every caller here passes requireLocation as false.
    /// </summary>
    private List<IoKitHidDevice> GetDevicesByUsage(uint usagePage, uint usage, bool requireLocation) {
        // Matches every HID device service; AddDevice keeps the collections with this usage. The
        // dictionary is consumed by IOServiceGetMatchingServices.
        IntPtr matchingDictionary = IOKitNative.IOServiceMatching("IOHIDDevice");
        if (matchingDictionary == IntPtr.Zero) {
            return new List<IoKitHidDevice>();
        }
        return GetMatchingDevices(matchingDictionary, usagePage, usage, requireLocation);
    }

    /// <summary>
    /// Each service from the iterator is released after AddDevice, whatever the result. Exceptions
    /// from AddDevice are swallowed, so one failing device does not stop the loop. The finally
    /// block releases the iterator even if the sort throws.
    /// </summary>
    private List<IoKitHidDevice> GetMatchingDevices(IntPtr matchingDictionary, uint usagePage, uint usage, bool requireLocation) {
        uint iterator = 0u;
        List<IoKitHidDevice> devices = new List<IoKitHidDevice>();
        try {
            // MasterPortDefault selects the default port. An iterator of 0 means no services
            // matched, and nothing is released then.
            IOKitNative.IOServiceGetMatchingServices(HidConstants.MasterPortDefault, matchingDictionary, out iterator);
            if (iterator == 0u) {
                return new List<IoKitHidDevice>();
            }

            uint service;
            // IOIteratorNext returns 0 once the iterator is exhausted.
            while ((service = IOKitNative.IOIteratorNext(iterator)) != 0u) {
                try {
                    AddDevice(service, usagePage, usage, requireLocation, devices);
                } catch {
                }
                IOKitNative.IOObjectRelease(service);
            }

            devices.Sort(new Comparison<IoKitHidDevice>(IoKitHidDevice.CompareDevices));
        } finally {
            if (iterator != 0u) {
                IOKitNative.IOObjectRelease(iterator);
            }
        }
        return devices;
    }

    private void AddDevice(uint service, uint usagePage, uint usage, bool requireLocation, List<IoKitHidDevice> results) {
        if (results == null) {
            results = new List<IoKitHidDevice>();
        }

        // Index -1 gives a wrapper for the whole device, used to read its kind and elements. It is
        // disposed in the finally block whatever path is taken.
        IoKitHidDevice device = IoKitHidDevice.Create(service, -1);
        if (device == null) {
            return;
        }

        try {
            // Location and vendor/product checks apply only to devices of unknown kind.
            if (device.DeviceKind == ControllerKind.Unknown) {
                // A location ID of 0 rules out an unknown-kind device only when requireLocation is
                // set.
                if (requireLocation && device.LocationId == 0L) {
                    return;
                }
                if (ControllerIgnoreList.IsDeviceIgnored((ushort)device.VendorId, (ushort)device.ProductId)) {
                    return;
                }
            }

            bool anyHasElements = false;
            List<IoKitHidDevice> logicalDevices = new List<IoKitHidDevice>();
            for (int i = 0; i < device.ElementCount; i++) {
                IoKitHidElement element = device.Elements[i];
                if (element.Usage.UsagePage != usagePage || element.Usage.UsageId != usage) {
                    continue;
                }
                // The element index i becomes the logical device index, which
                // RemoveDuplicateDevices pairs with the service to spot duplicates.
                IoKitHidDevice logicalDevice = IoKitHidDevice.Create(service, i);
                if (logicalDevice == null) {
                    continue;
                }
                logicalDevices.Add(logicalDevice);
                anyHasElements |= logicalDevice.HasElements;
            }

            // If no logical device has elements, all of them are disposed and nothing is added.
            if (!anyHasElements) {
                foreach (IoKitHidDevice logicalDevice in logicalDevices) {
                    logicalDevice.Dispose();
                }
                return;
            }

            foreach (IoKitHidDevice logicalDevice in logicalDevices) {
                if (logicalDevice.HasElements) {
                    results.Add(logicalDevice);
                } else {
                    logicalDevice.Dispose();
                }
            }
        } finally {
            device.Dispose();
        }
    }

    /// <summary>
    /// Returns null for a non-joystick usage unless custom drivers are on and a matching driver
    /// builds it. Every other path ends at the fallback factory in Reader mode.
    /// </summary>
    private HidDevice CreateJoystick(IoKitHidDevice device) {
        if (device == null) {
            return null;
        }
        bool isNotJoystick = device.PrimaryUsagePage != 1 || !HidUsagePages.GenericDesktop.IsJoystick(device.PrimaryUsage);
        if (isNotJoystick && !useCustomDrivers) {
            return null;
        }
        try {
            if (useCustomDrivers) {
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.VendorId, device.ProductId);
                if (driverId >= 0) {
                    Rewired.HID.HidOutputReportHandler outputReportHandler = new Rewired.HID.HidOutputReportHandler(new Rewired.HID.HidOutputReportHandler.WriteReportDelegate(device.WriteOutputReport));
                    // Listener mode is set before the driver is built; the code after the catch
                    // undoes it if this path fails.
                    device.Mode = IoKitHidDevice.OperationMode.Listener;
                    Rewired.HID.Drivers.HIDDeviceDriver driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(Rewired.ReInput.configVars.updateLoop, device.ConnectionType, 65535, -65535, -1, 4500, device.InputReportSize, device.OutputReportSize, new Func<Rewired.HID.OutputReport, bool>(device.WriteOutputReport), new Action<Rewired.HID.OutputReport>(outputReportHandler.WriteReport)));
                    if (driver != null) {
                        HidJoystickFactory joystick = HidJoystickFactory.Create(device, driver, outputReportHandler);
                        if (joystick != null) {
                            return joystick;
                        }
                        // Thrown only to leave the try. The empty catch then sends control to the
                        // fallback factory, so a device with a matching driver still gets a
                        // fallback joystick even if its usage is not a joystick usage.
                        throw new Exception();
                    }
                }
                // No driver was found and the usage is not a joystick usage, so the device is
                // rejected.
                if (isNotJoystick) {
                    return null;
                }
            }
        } catch {
        }
        // A device left in another mode, such as Listener from a failed driver attempt, is put back in
        // Reader mode before the fallback factory uses it.
        if (device.Mode != IoKitHidDevice.OperationMode.Reader) {
            device.Mode = IoKitHidDevice.OperationMode.Reader;
        }
        return FallbackJoystickFactory.Create(device);
    }

    /// <summary>
    /// Compares by reference; the count is then read from the newly assigned array.
    /// </summary>
    private void SetJoysticks(HidDevice[] newJoysticks) {
        if (joysticks == newJoysticks) {
            return;
        }
        joysticks = newJoysticks;
        joystickCount = Joysticks.Length;
    }

    /// <summary>
    /// Linear search by reference over the first joystickCount slots. Returns -1 when nothing
    /// matches or before the first refresh.
    /// </summary>
    private int FindJoystickIndex(JoystickElement element) {
        if (joysticks == null) {
            return -1;
        }
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i] == element) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Searches the whole array, skips null entries and returns the first GUID match, or -1.
    /// </summary>
    private int FindJoystickIndex(HidDevice[] devices, Guid guid) {
        if (devices == null) {
            return -1;
        }
        for (int i = 0; i < devices.Length; i++) {
            if (devices[i] != null && devices[i].UniqueGuid == guid) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Clearing first disposes every held joystick and sets the array to null, so the refresh finds
    /// no known GUIDs and creates every device anew.
    /// </summary>
    private void ResetJoysticks() {
        ClearJoysticks();
        RefreshJoysticks();
    }

    private void ClearJoysticks() {
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i] == null) {
                continue;
            }
            joysticks[i].Dispose();
        }
        joysticks = null;
        joystickCount = 0;
    }

    /// <summary>
    /// Passes false, so ClearJoysticks does not run here. Held joysticks are disposed only through
    /// an explicit Dispose call.
    /// </summary>
    ~JoystickManager() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        if (disposing) {
            ClearJoysticks();
        }
        disposed = true;
    }

    /// <summary>
    /// Duplicate key that pairs an IOKit service handle with the element index used to create the
    /// logical device.
    /// </summary>
    private struct DeviceRef {
        public uint DeviceService;
        public int LogicalDeviceIndex;

        public DeviceRef(uint deviceSvc, int logicalDeviceIndex) {
            DeviceService = deviceSvc;
            LogicalDeviceIndex = logicalDeviceIndex;
        }
    }
}
