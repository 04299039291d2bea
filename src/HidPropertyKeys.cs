/// <summary>
/// IOKit HID property keys, made once and kept for the whole process, and the IOKit element and
/// report type values.
/// </summary>
internal static class HidPropertyKeys {
    /// <summary>
    /// Each key is made in the static initializer on first use of the class and never disposed, so
    /// its handle stays valid while the process runs.
    /// </summary>
    public static readonly CFString Product = new CFString("Product");
    public static readonly CFString Manufacturer = new CFString("Manufacturer");
    public static readonly CFString SerialNumber = new CFString("SerialNumber");
    public static readonly CFString Transport = new CFString("Transport");
    public static readonly CFString VendorId = new CFString("VendorID");
    public static readonly CFString ProductId = new CFString("ProductID");
    public static readonly CFString VersionNumber = new CFString("VersionNumber");
    public static readonly CFString LocationId = new CFString("LocationID");
    public static readonly CFString PrimaryUsagePage = new CFString("PrimaryUsagePage");
    public static readonly CFString PrimaryUsage = new CFString("PrimaryUsage");
    public static readonly CFString MaxInputReportSize = new CFString("MaxInputReportSize");
    public static readonly CFString MaxOutputReportSize = new CFString("MaxOutputReportSize");
    public static readonly CFString kIOHIDDeviceUsagePageKey = new CFString("DeviceUsagePage");
    public static readonly CFString kIOHIDDeviceUsageKey = new CFString("DeviceUsage");

    /// <summary>
    /// The numbers are IOKit's element type values, so a type number read from an element converts
    /// to this enum directly.
    /// </summary>
    public enum ElementType : int {
        Input_Misc = 1,
        Input_Button = 2,
        Input_Axis = 3,
        Input_ScanCodes = 4,
        Output = 129,
        Feature = 257,
        Collection = 513,
    }

    /// <summary>
    /// The numbers are IOKit's report type values: input, output and feature.
    /// </summary>
    public enum ReportType : int {
        Input = 0,
        Output = 1,
        Feature = 2,
    }
}
