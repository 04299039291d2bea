/*
 * Adapts one IoKitHidDevice to the IHidDevice and JoystickElement interfaces. Identity properties
 * read straight through to the wrapped device, often exposing the same value under two names,
 * while element counts, vibration and element updates are abstract and left to a subclass. Update,
 * UpdateFinished, StartListening and StopListening forward to the device when there is one.
 * Dispose disposes the device once and marks this object, after which HasValidElements reports
 * false.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;

/// <summary>
/// A joystick built on one IoKitHidDevice. The device's identity is forwarded; the element layout,
/// counts and vibration come from the derived factory.
/// </summary>
internal abstract class HidDevice : IDisposable, IHidDevice, JoystickElement {
    /// <summary>
    /// Owned by this object: Dispose(true) disposes it.
    /// </summary>
    private readonly IoKitHidDevice ioKitDevice;
    /// <summary>
    /// Set by the first Dispose; later calls return at once and HasValidElements turns false.
    /// </summary>
    private bool disposed;

    protected HidDevice(IoKitHidDevice device) {
        this.ioKitDevice = device;
    }

    protected IoKitHidDevice IoKitDevice { get { return this.ioKitDevice; } }

    public abstract JoystickDeviceType DeviceType { get; }
    public abstract Rewired.InputSource InputSource { get; }
    public abstract int ButtonCount { get; }
    /// <summary>
    /// Number of axes over all sticks.
    /// </summary>
    public abstract int TotalStickAxisCount { get; }
    /// <summary>
    /// Number of hats over all sticks.
    /// </summary>
    public abstract int TotalStickHatCount { get; }
    public abstract int ForceFeedbackMotorCount { get; }
    public abstract bool HasForceFeedback { get; }
    public abstract void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    public abstract void StopVibration();
    public abstract void SetElementChangedDelegate(IJoystickElementListener listener);
    public abstract void UpdateValueOfAllElements();
    public abstract bool IsButtonPressureSensitive(int index);

    public virtual bool HasValidElements {
        // False after Dispose, without a device, or when the device has no elements.
        get { return !this.disposed && this.ioKitDevice != null && this.ioKitDevice.HasElements; }
    }

    /// <summary>
    /// True when both stand for the same logical device on the same port; the serial number is
    /// compared only when asked.
    /// </summary>
    public virtual bool Matches(HidDevice other, bool useSerialNumber) {
        // Checks run cheapest first and the first mismatch returns false. Names are compared with
        // ordinal ==, so two null names match. LocationId and LogicalDeviceIndex tell apart two
        // units of one model on other ports, e.g. LocationIDs 0x14100000 and 0x14200000, or two
        // top-level collections of one device.
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (this.VendorId != other.VendorId || this.ProductId != other.ProductId || this.Version != other.Version) return false;
        if (this.ProductName != other.ProductName || this.Manufacturer != other.Manufacturer) return false;
        if (this.LocationId != other.LocationId || this.LogicalDeviceIndex != other.LogicalDeviceIndex) return false;
        if (useSerialNumber && this.SerialNumber != other.SerialNumber) return false;
        return true;
    }

    public static int CompareDevices(HidDevice a, HidDevice b) {
        // Ordering comes entirely from IoKitHidDevice.CompareDevices; a null a or b throws when
        // its device is read.
        return IoKitHidDevice.CompareDevices(a.ioKitDevice, b.ioKitDevice);
    }

    // Identity

    public uint Id { get { return this.ioKitDevice.DeviceService; } }
    public DeviceConnectionType ConnectionType { get { return this.ioKitDevice.ConnectionType; } }
    public string ProductName { get { return this.ioKitDevice.Product; } }
    public string Manufacturer { get { return this.ioKitDevice.Manufacturer; } }
    public string ManufacturerName { get { return this.ioKitDevice.Manufacturer; } }
    public int VendorId { get { return this.ioKitDevice.VendorId; } }
    public int ProductId { get { return this.ioKitDevice.ProductId; } }
    public Guid ProductGuid { get { return this.ioKitDevice.ProductGuid; } }
    public Guid UniqueGuid { get { return this.ioKitDevice.UniqueGuid; } }
    public Guid InstanceGuid { get { return this.ioKitDevice.UniqueGuid; } }
    public HIDDeviceDriver Driver { get { return this.ioKitDevice.HidDriver; } }
    public Controller.Extension Extension { get { return this.ioKitDevice.ControllerExtension; } }
    public string SerialNumber { get { return this.ioKitDevice.SerialNumber; } }
    public string DevicePath { get { return ((IHidDevice)this.ioKitDevice).DevicePath; } }
    public long LocationId { get { return this.ioKitDevice.LocationId; } }
    public ushort UsagePage { get { return this.ioKitDevice.PrimaryUsagePage; } }
    public ushort Usage { get { return this.ioKitDevice.PrimaryUsage; } }
    public long VersionNumber { get { return this.ioKitDevice.VersionNumber; } }
    public long Version { get { return this.ioKitDevice.VersionNumber; } }
    /// <summary>
    /// The IOKit service of the device.
    /// </summary>
    public int SystemId { get { return (int)this.ioKitDevice.DeviceService; } }
    /// <summary>
    /// The index of the logical device (top-level collection) within its physical device.
    /// </summary>
    public int LogicalDeviceIndex { get { return this.ioKitDevice.LogicalDeviceIndex; } }
    /// <summary>
    /// The same value as LocationId.
    /// </summary>
    public long SecondaryId { get { return this.ioKitDevice.LocationId; } }
    /// <summary>
    /// Built from the product GUID, so every unit of one model gives the same text.
    /// </summary>
    public string HardwareIdentifier { get { return this.ioKitDevice.ProductGuid.ToString(); } }

    // JoystickElement

    public int JoystickId { get { return this.SystemId; } }
    /// <summary>
    /// Returns DeviceType.
    /// </summary>
    public JoystickDeviceType State { get { return this.DeviceType; } }
    public Rewired.InputSource Source { get { return this.InputSource; } }
    public int AxisCount { get { return this.TotalStickAxisCount; } }
    public int PovCount { get { return this.TotalStickHatCount; } }
    public bool SupportsVibration { get { return this.HasForceFeedback; } }
    public int MotorCount { get { return this.ForceFeedbackMotorCount; } }
    /// <summary>
    /// The same text as HardwareIdentifier.
    /// </summary>
    public string Identifier { get { return this.HardwareIdentifier; } }

    // Updating

    public void Update() {
        // Uses the update loop ReInput is currently running.
        this.Update(ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// Virtual so a subclass can do more per update; without a device nothing happens.
    /// </summary>
    public virtual void Update(UpdateLoopType updateLoop) {
        if (this.ioKitDevice != null) this.ioKitDevice.Update(updateLoop);
    }

    public void UpdateFinished() {
        if (this.ioKitDevice != null) this.ioKitDevice.UpdateFinished();
    }

    public void StartListening() {
        if (this.ioKitDevice != null) this.ioKitDevice.StartListening();
    }

    public void StopListening() {
        if (this.ioKitDevice != null) this.ioKitDevice.StopListening();
    }

    public void Dispose() {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
        if (this.disposed) return;
        // When disposing is false the device is not disposed, but the object is still marked
        // disposed.
        if (disposing && this.ioKitDevice != null) this.ioKitDevice.Dispose();
        this.disposed = true;
    }
}
