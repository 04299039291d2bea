/*
 * Base for a native force-feedback device: it holds the device handle, capabilities, an effect
 * handle and one level per motor, pushes changes through Commit on Update, and releases the device
 * on disposal.
 */
using System;

internal abstract class FFDeviceBase : IDisposable, IPollableDevice
{
    protected IntPtr deviceHandle;
    protected DeviceCapabilities caps;
    protected IntPtr effectHandle;
    protected float[] motorLevels;
    protected bool dirty;
    private bool disposed;
    protected bool HasDevice { get { return deviceHandle != IntPtr.Zero; } }
    protected bool HasEffect { get { return effectHandle != IntPtr.Zero; } }
    public int MotorCount { get { return (int)caps.AxisCount; } }
    public FFDeviceBase(IntPtr deviceRef, DeviceCapabilities capabilities)
    {
        // motorLevels gets one entry per capability axis, the same count MotorCount reports.
        deviceHandle = deviceRef; caps = capabilities; motorLevels = new float[(int)capabilities.AxisCount];
    }
    public virtual void Update()
    {
        // Commit runs only after something set dirty; the base Commit just clears the flag.
        if (dirty) { Commit(); }
    }
    protected virtual void Commit()
    {
        dirty = false;
    }
    protected virtual bool ReleaseFFDevice()
    {
        // The finally block zeroes the handle even if release fails or throws, so HasDevice turns
        // false and any exception yields false.
        try { try { return ForceFeedbackNative.FFReleaseDevice(deviceHandle) == FFResult.Ok; } catch { } } finally { deviceHandle = IntPtr.Zero; }
        return false;
    }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    ~FFDeviceBase() { Dispose(false); }
    protected virtual void Dispose(bool disposing)
    {
        // Later calls do nothing, so the device is released at most once.
        if (disposed) { return; }
        ReleaseFFDevice(); disposed = true;
    }
}
