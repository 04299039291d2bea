/*
 * Wraps one IOKit HID device service for Rewired. The constructor retains the service, creates an
 * IOHIDDevice reference, copies the device properties and builds an element tree indexed by
 * cookie, then derives a product GUID and a per-instance GUID. Mode picks the input path before
 * the device is opened: Reader schedules a value queue that raises QueueValuesAvailable, and
 * Listener starts a raw report listener that feeds the driver and then raises ReportParsed.
 * StartListening opens the device and starts that path, and StopListening undoes it. Dispose
 * releases the driver, the handler, the listeners and the native references.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

/// <summary>
/// Instances come only from Create, which turns any constructor failure into a null result.
/// </summary>
internal sealed class IoKitHidDevice : IDisposable, IHidDevice {
  /// <summary>
  /// Depth given to the value queue that StartQueueReader creates.
  /// </summary>
  private const uint DefaultQueueDepth = 10;
  /// <summary>
  /// Used when the MaxInputReportSize property is zero or below; the result sizes the
  /// InputReportListener.
  /// </summary>
  private const int DefaultInputReportSize = 512;
  private const int DefaultOutputReportSize = 512;
  /// <summary>
  /// IOKit service handle, retained in the constructor and released in Dispose only when
  /// deviceServiceRetained is set.
  /// </summary>
  private uint deviceService;
  private bool deviceServiceRetained;
  /// <summary>
  /// Owned IOHIDDevice reference, released with CFRelease in Dispose and then reset to zero.
  /// </summary>
  private nint deviceRef;
  /// <summary>
  /// Device properties; integers are read back as long, and the constructor may replace some
  /// entries before the GUIDs are computed.
  /// </summary>
  private Dictionary<string, object> properties;
  private nint auxiliaryRef;
  private HidUsage usage;
  private List<IoKitHidElement> elements;
  /// <summary>
  /// Holds elements at every depth of the tree, not just the top-level list.
  /// </summary>
  private Dictionary<uint, IoKitHidElement> elementsByCookie;
  private bool reportsEnabled = false;
  /// <summary>
  /// Exists only between StartQueueReader and StopQueueReader, in Reader mode with asynchronous
  /// updates.
  /// </summary>
  private HidQueue inputReader;
  private int pendingWriteCount = 0;
  private readonly int logicalDeviceIndex;
  private int elementCount;
  private List<IoKitHidElement> outputElements;
  /// <summary>
  /// Can change only while the device is neither open nor listening.
  /// </summary>
  private OperationMode mode = OperationMode.Reader;
  private bool isOpen = false;
  private bool isListening = false;
  private DeviceConnectionType connectionType;
  private readonly Guid productGuid;
  private readonly Guid uniqueGuid;
  private HIDDeviceDriver hidDriver;
  private Controller.Extension controllerExtension;
  private InputReportListener inputReportListener;
  private HidOutputReportHandler outputReportHandler;
  private ControllerKind deviceKind;
  public event Action<HidQueue> QueueValuesAvailable;
  public event Action ReportParsed;
  private bool disposed;
  /// <summary>
  /// Stays -1 unless a number is parsed from the product name in the constructor.
  /// </summary>
  private int deviceNumber = -1;
  private IoKitHidDevice(uint deviceSvc, int logicalDeviceIndex) {
    this.deviceService = deviceSvc;
    this.logicalDeviceIndex = logicalDeviceIndex;
    // Any failure disposes the partly built object and rethrows, so Create returns null and the
    // service retain is balanced.
    try {
      IOKitNative.IOObjectRetain(deviceSvc);
      this.deviceServiceRetained = true;
      this.deviceRef = HidNativeApi.IOHIDDeviceCreate(CoreFoundationApi.kCFAllocatorDefault, deviceSvc);
      if (this.deviceRef == IntPtr.Zero) throw new Exception();
      if (!LoadDeviceInfo()) throw new Exception();
      DetermineConnectionType();
    } catch {
      Rewired.Logger.LogWarning("Error creating HID device!");
      this.Dispose();
      throw;
    }
    this.reportsEnabled = false;
    this.inputReader = null;
    this.pendingWriteCount = 0;
    // For a matching device, the product name must be one of two prefixes followed by an integer.
    // For example, "GamePad-3" matches the 8-character prefix, Substring(8) gives "3", and
    // deviceNumber becomes 3 with kind GamePad.
    if (this.LocationId == 0L && this.VendorId == 0x45e && this.ProductId == 0x28e && string.Equals(this.Manufacturer, "Microsoft", StringComparison.OrdinalIgnoreCase)) {
      var type = ControllerKind.Unknown;
      int prefixLength = 0;
      if (Product.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase)) {
        type = ControllerKind.GamePad;
        prefixLength = 8;
      } else if (Product.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase)) {
        type = ControllerKind.StreamingGamePad;
        prefixLength = 17;
      }
      int v;
      // The number is parsed from just after the prefix that matched.
      if (type != ControllerKind.Unknown && int.TryParse(Product.Substring(prefixLength), out v)) {
        this.deviceNumber = v;
        this.deviceKind = type;
        // Each key is removed before Add, because Add throws on a duplicate key. Numbers are
        // stored as long so the long-based getters read them back.
        if (properties.ContainsKey("Product")) properties.Remove("Product");
        properties.Add("Product", "Steam Controller " + v);
        if (properties.ContainsKey("VendorID")) properties.Remove("VendorID");
        properties.Add("VendorID", 0x28deL);
        if (properties.ContainsKey("ProductID")) properties.Remove("ProductID");
        properties.Add("ProductID", 0x11fcL);
        if (properties.ContainsKey("Manufacturer")) properties.Remove("Manufacturer");
        properties.Add("Manufacturer", "Valve Corporation");
      }
    }
    // Computed after the property rewrite, so the replaced vendor and product IDs are used.
    this.productGuid = MiscTools.CreateHIDProductGuid(VendorId, ProductId);
    string manufacturer = Manufacturer ?? string.Empty;
    string product = Product ?? string.Empty;
    string serialNumber = SerialNumber ?? string.Empty;
    string transport = Transport ?? string.Empty;
    // Fields are joined with no separators, and numbers are written in decimal. Appending
    // logicalDeviceIndex gives each logical device of one service its own GUID.
    this.uniqueGuid = MiscTools.CreateGuidHashSHA1(manufacturer + product + VendorId + ProductId + serialNumber + VersionNumber.ToString() + transport + logicalDeviceIndex);
  }
  public OperationMode Mode {
    get {
      return this.mode;
    }
    set {
      if(this.mode == value) return;
      // StopListening picks what to stop from the mode, so changing it while listening would stop
      // the wrong input path.
      if(this.isListening || this.isOpen) {
        Rewired.Logger.LogWarning("Mode cannot be changed while device is open!");
        return;
      }
      this.mode = value;
    }
  }
  public int ElementCount {
    get {
      return this.elementCount;
    }
  }
  public int LogicalDeviceIndex {
    get {
      return this.logicalDeviceIndex;
    }
  }
  public Dictionary<string, object> Properties {
    get {
      return this.properties;
    }
  }
  public int InputReportSize {
    get {
      // The stored long is cast to int. For example, a stored 64 returns 64, while a missing or
      // zero value returns 512.
      int v = (int)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "MaxInputReportSize");
      if(v <= 0) v = DefaultInputReportSize;
      return v;
    }
  }
  public int OutputReportSize {
    get {
      int v = (int)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "MaxOutputReportSize");
      if(v <= 0) v = DefaultOutputReportSize;
      return v;
    }
  }
  public List<IoKitHidElement> Elements {
    get {
      return this.elements;
    }
  }
  /// <summary>
  /// Also finds nested child elements, because the cache is filled recursively.
  /// </summary>
  public IoKitHidElement GetElement(uint cookie) {
    return CollectionTools.GetDictionaryValueSafe(this.elementsByCookie, cookie);
  }
  public HidUsage Usage {
    get {
      return this.usage;
    }
  }
  public HidQueue InputReader {
    get {
      return this.inputReader;
    }
  }
  public bool HasElements {
    get {
      if (this.disposed) return false;
      if (this.elements != null && this.elements.Count > 0) return true;
      return false;
    }
  }
  public nint DeviceRef {
    get {
      return this.deviceRef;
    }
  }
  public bool ReportsEnabled {
    get {
      return this.reportsEnabled;
    }
    set {
      this.reportsEnabled = value;
    }
  }
  public bool IsListening {
    get {
      return this.isListening;
    }
  }
  public int PendingWriteCount {
    get {
      return this.pendingWriteCount;
    }
    set {
      this.pendingWriteCount = value;
    }
  }
  public ControllerKind DeviceKind {
    get {
      return this.deviceKind;
    }
  }
  public int DeviceNumber {
    get {
      return this.deviceNumber;
    }
  }
  public int ReadElementValue(IoKitHidElement element) {
    // Returns 0 for a null element and for any exception, so a failed read looks the same as a
    // real zero.
    if (element == null) return 0;
    try {
      IntPtr value;
      HidNativeApi.IOHIDDeviceGetValue(this.deviceRef, element.ElementRef, out value);
      return (int)HidNativeApi.IOHIDValueGetIntegerValue(value);
    } catch {
      return 0;
    }
  }
  public void SetOutputElements(List<IoKitHidElement> elements) {
    this.outputElements = elements;
  }
  public void RefreshInputReader() {
    // Does nothing unless asynchronous updates are on and a queue exists. Elements set through
    // SetOutputElements take precedence; otherwise every element is added with the flag set.
    if (!HidDeviceMonitor.UpdateAsync) return;
    if (this.inputReader == null) return;
    if (this.outputElements != null) this.inputReader.AddElements(this.outputElements);
    else this.inputReader.AddElements(this.Elements, true);
  }
  public void SetDriver(HidOutputReportHandler handler, HIDDeviceDriver driver) {
    this.outputReportHandler = handler;
    this.hidDriver = driver;
    // The driver must be non-null, because its controller extension is created here.
    this.controllerExtension = driver.CreateControllerExtension();
  }
  public bool WriteOutputReport(OutputReport report) {
    if (this.mode != OperationMode.Listener) {
      Rewired.Logger.LogWarning("Cannot write output report in the current device mode.");
      return false;
    }
    // A closed device is opened with no options just for this write and then closed again, so the
    // open state is the same before and after the call.
    bool autoOpenClose = false;
    if (this.isOpen == false) {
      // open the device only for this write
      if (!this.Open()) {
        return false;
      }
      autoOpenClose = true;
    }
    bool result = this.SendOutputReport(ref report);
    if (autoOpenClose) {
      this.Close();
    }
    return result;
  }
  public string GetDeviceDescription() {
    var sb = "";
    // Usage values appear in decimal, followed by hex.
    sb += "Device Primary Usage Page = " + this.Usage.UsagePage + " (0x" + this.Usage.UsagePage.ToString("x") + ")\n";
    sb += "Device Primary Usage = " + this.Usage.UsageId + " (0x" + this.Usage.UsageId.ToString("x") + ")\n";
    sb += "Device Ref = " + this.deviceRef + "\n";
    sb += "Device Service = " + this.deviceService + "\n";
    sb += "Logical Device Number = " + this.logicalDeviceIndex + "\n";
    return sb;
  }
  public uint DeviceService {
    get {
      return this.deviceService;
    }
  }
  public DeviceConnectionType ConnectionType {
    get {
      return this.connectionType;
    }
  }
  public string Product {
    get {
      return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Product"));
    }
  }
  public string Manufacturer {
    get {
      return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Manufacturer"));
    }
  }
  public int VendorId {
    get {
      return (int)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "VendorID");
    }
  }
  public int ProductId {
    get {
      return (int)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "ProductID");
    }
  }
  public Guid ProductGuid {
    get {
      return this.productGuid;
    }
  }
  public Guid UniqueGuid {
    get {
      return this.uniqueGuid;
    }
  }
  public HIDDeviceDriver HidDriver {
    get {
      return this.hidDriver;
    }
    set {
      this.hidDriver = value;
    }
  }
  public Controller.Extension ControllerExtension {
    get {
      return this.controllerExtension;
    }
    set {
      this.controllerExtension = value;
    }
  }
  public long LocationId {
    get {
      return CollectionTools.GetDictionaryValueSafe<long>(this.properties, "LocationID");
    }
  }
  public string SerialNumber {
    get {
      return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this.properties, "SerialNumber"));
    }
  }
  public string Transport {
    get {
      return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this.properties, "Transport"));
    }
  }
  public long VersionNumber {
    get {
      return CollectionTools.GetDictionaryValueSafe<long>(this.properties, "VersionNumber");
    }
  }
  public ushort PrimaryUsagePage {
    get {
      return (ushort)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "PrimaryUsagePage");
    }
  }
  public ushort PrimaryUsage {
    get {
      return (ushort)CollectionTools.GetDictionaryValueSafe<long>(this.properties, "PrimaryUsage");
    }
  }
  public void Update() {
    // Uses the update loop that is current for ReInput.
    this.Update(ReInput.currentUpdateLoop);
  }
  public void Update(UpdateLoopType updateLoop) {
    // The driver updates before the listener polls, so any reports delivered by this poll are
    // parsed after the driver's update.
    if (this.hidDriver != null) this.hidDriver.Update(updateLoop);
    if (this.inputReportListener != null) this.inputReportListener.Poll();
  }
  public void UpdateFinished() {}
  public void StartListening() {
    if (this.isListening) return;
    // The options value is passed on to IOHIDDeviceOpen.
    uint options = this.reportsEnabled ? 1u : 0u;
    // If the open fails, nothing starts and isListening stays false.
    if (!this.Open(options)) {
      Rewired.Logger.LogError("Error opening HID device! This device will not function.");
      return;
    }
    switch (this.mode) {
      case OperationMode.Reader:
        this.StartQueueReader();
        break;
      case OperationMode.Listener:
        this.StartReportListener();
        break;
    }
    // Set only after the start call, because StartQueueReader returns early when isListening is
    // already true. In Reader mode without asynchronous updates, no queue is made, but the device
    // still counts as listening.
    this.isListening = true;
  }
  public void StopListening() {
    if (!this.isListening) return;
    switch (this.mode) {
      case OperationMode.Reader:
        this.StopQueueReader();
        break;
      case OperationMode.Listener:
        this.StopReportListener();
        break;
    }
    // The input path is stopped before the device is closed. isListening is cleared last, because
    // StopQueueReader returns early unless it is true.
    this.Close();
    this.isListening = false;
  }
  private bool LoadDeviceInfo() {
    bool success = false;
    try {
      this.properties = new Dictionary<string, object>();
      // Any exception in these steps is logged and turns the result into false, which makes the
      // constructor throw.
      HidDeviceDescriptor.AddDeviceProperties(deviceRef, this.properties);
      nint[] elementRefs = null;
      // Copies every element, with no matching filter. The result is checked for null and for the
      // CFArray type before it is read, and it is released after its pointers are copied out.
      nint arrayRef = HidNativeApi.IOHIDDeviceCopyMatchingElements(deviceRef, IntPtr.Zero, 0);
      if(arrayRef == IntPtr.Zero) throw new Exception("Error creating all device elements array!");
      if ((int)CoreFoundationApi.CFGetTypeID(arrayRef) != CoreFoundationTypes.CFArrayGetTypeID()) throw new Exception("Error creating all device elements array!");
      CFIndex count = CoreFoundationApi.CFArrayGetCount(arrayRef);
      elementRefs = new nint[(int)count];
      for (int i = 0; i < (int)count; i++) {
        elementRefs[i] = CoreFoundationApi.CFArrayGetValueAtIndex(arrayRef, (CFIndex)i);
      }
      CoreFoundationApi.CFRelease(arrayRef);
      List<object> allElements = HidDeviceDescriptor.BuildElementList(elementRefs, true);
      if (allElements == null) throw new Exception("No elements found in device.");
      this.elements = IoKitHidElement.CreateChildren(allElements);
      this.elementCount = this.elements.Count;
      // Uses the indexer rather than the safe getter, so a missing key throws and the load fails.
      ushort primaryUsagePage = (ushort)(long)properties["PrimaryUsagePage"];
      ushort primaryUsage = (ushort)(long)properties["PrimaryUsage"];
      // Primary usage of the device
      this.usage = new HidUsage(primaryUsagePage, primaryUsage);
      // Cache elements by cookie
      this.elementsByCookie = new Dictionary<uint, IoKitHidElement>();
      this.CacheElementsByCookie(this.elements);
      success = true;
    } catch (Exception ex) {
      var message = "An exception was thrown while trying to communicate with HID devices.\n";
      message += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
      message += ex.ToString();
      Rewired.Logger.LogError(message);
    }
    return success;
  }
  /// <summary>
  /// Walks the tree depth-first. When two elements share a cookie, the one visited later wins.
  /// </summary>
  private void CacheElementsByCookie(List<IoKitHidElement> list) {
    int i = 0;
    while (i < list.Count) {
      var element = list[i];
      this.elementsByCookie[element.Cookie] = element;
      var children = element.Children;
      if (children != null) this.CacheElementsByCookie(children);
      i++;
    }
  }
  private void StartQueueReader() {
    if (this.isListening) return;
    if (!HidDeviceMonitor.UpdateAsync) return;
    // If the queue cannot be created, the device is closed and no handler is attached.
    this.inputReader = this.CreateQueue(IoKitHidDevice.DefaultQueueDepth);
    if (this.inputReader == null) {
      this.Close();
      return;
    }
    // The handler and the elements are set before the queue is scheduled on the run loop.
    this.inputReader.SetValueHandler(this.OnQueueValue);
    this.RefreshInputReader();
    this.inputReader.ScheduleOnCurrentRunLoop();
  }
  private void StopQueueReader() {
    if (!this.isListening) return;
    if (!HidDeviceMonitor.UpdateAsync) return;
    if (this.inputReader == null) return;
    // The queue is disposed and cleared, so a later start creates a new one.
    this.inputReader.Dispose();
    this.inputReader = null;
  }
  private void StartReportListener() {
    if (this.IsListening) return;
    // The listener is created lazily with InputReportSize. Failures to create or start it return
    // quietly without marking the device as listening.
    if (this.inputReportListener == null) {
      try {
        this.inputReportListener = new InputReportListener(this.deviceRef, this.InputReportSize);
      } catch {
        return;
      }
    }
    try {
      this.inputReportListener.Start();
    } catch {
      return;
    }
    // The handler is attached only after Start succeeds.
    this.inputReportListener.ReportReceived += this.OnInputReport;
    this.isListening = true;
  }
  private void StopReportListener() {
    if (!this.isListening) return;
    if (this.inputReportListener == null) return;
    // Errors from Stop and Dispose are ignored, so the handler is still detached and the fields
    // still reset.
    try {
      this.inputReportListener.Stop();
    } catch {}
    this.inputReportListener.ReportReceived -= this.OnInputReport;
    try {
      this.inputReportListener.Dispose();
    } catch {}
    this.inputReportListener = null;
    this.isListening = false;
  }
  private bool SendOutputReport(ref OutputReport report) {
    if (!report.IsValid) return false;
    if (this.mode != OperationMode.Listener) return false;
    if (!this.isOpen) return false;
    try {
      // The report ID and length are passed as CFIndex, and a return code of 0 means success.
      int result = HidNativeApi.IOHIDDeviceSetReport(this.deviceRef, HidPropertyKeys.ReportType.Output, (CFIndex)report.reportId, report.buffer, (CFIndex)report.reportLength);
      return result == 0;
    } catch {
      return false;
    }
  }
  private void DetermineConnectionType() {
    string s = Transport;
    // Matching ignores case, and both Bluetooth transport names map to Bluetooth.
    if (s.Equals("USB", StringComparison.OrdinalIgnoreCase)) {
      connectionType = DeviceConnectionType.USB;
      return;
    } else if (s.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || s.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase)) {
      connectionType = DeviceConnectionType.Bluetooth;
      return;
    }
    connectionType = DeviceConnectionType.Unknown;
  }
  private void LogElements() {
    // Logs usage page, usage, array flag, type, collection type and cookie for each element, then
    // releases the copied array.
    if (deviceRef == IntPtr.Zero) return;
    IntPtr elementsRef = HidNativeApi.IOHIDDeviceCopyMatchingElements(deviceRef, IntPtr.Zero, 0);
    if (elementsRef == IntPtr.Zero) throw new Exception("Cannot get elements from device!");
    CFIndex count = CoreFoundationApi.CFArrayGetCount(elementsRef);
    for (int i = 0; i < (int)count; i++) {
      IntPtr elementRef = CoreFoundationApi.CFArrayGetValueAtIndex(elementsRef, (CFIndex)i);
      Rewired.Logger.Log("Element " + i + " usagePage = " + HidNativeApi.IOHIDElementGetUsagePage(elementRef) + " usage = " + HidNativeApi.IOHIDElementGetUsage(elementRef) + " isArray = " + HidNativeApi.IOHIDElementIsArray(elementRef) + " elementType = " + HidNativeApi.IOHIDElementGetType(elementRef) + " collectionType = " + HidNativeApi.IOHIDElementGetCollectionType(elementRef) + "cookie = " + HidNativeApi.WrapElementCookie(elementRef));
    }
    CoreFoundationApi.CFRelease(elementsRef);
  }
  private bool Open() {
    return this.Open(HidNativeApi.NoOptions);
  }
  private bool Open(uint options) {
    // already open
    if (this.isOpen) return true;
    try {
      int openResult = HidNativeApi.IOHIDDeviceOpen(this.deviceRef, options);
      if (openResult != 0) return false;
      this.isOpen = true;
      return true;
    } catch {
      return false;
    }
  }
  private void Close() {
    if(!this.isOpen) return;
    try {
      // Closes only if the reference is still of the IOHIDDevice type. isOpen is cleared even when
      // the close call throws.
      if((int)HidNativeApi.IOHIDDeviceGetTypeID() == (int)CoreFoundationApi.CFGetTypeID(this.deviceRef)) {
        HidNativeApi.IOHIDDeviceClose(this.deviceRef, HidNativeApi.NoOptions);
      }
    } catch {}
    this.isOpen = false;
  }
  private HidQueue CreateQueue(uint depth) {
    return HidQueue.Create(this.deviceRef, depth);
  }
  private void OnQueueValue(HidQueue queue) {
    // The event is copied to a local before the null check, so an unsubscribe in between cannot
    // cause a null call.
    var d = this.QueueValuesAvailable;
    if(d != null) d(queue);
  }
  private void OnInputReport(uint reportId, nint reportBuffer, int reportLength, double timestamp) {
    // The report ID is not passed on. The driver parses the report before ReportParsed fires, so
    // subscribers see the parsed state.
    if(this.hidDriver != null) this.hidDriver.ParseInputReport(reportBuffer, reportLength, timestamp);
    var e = this.ReportParsed;
    if(e != null) e();
  }
  ~IoKitHidDevice() {
    // With disposing false, only the disposed flag is set, and native references are released only
    // through Dispose().
    this.Dispose(false);
  }
  public void Dispose() {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }
  private void Dispose(bool disposing) {
    if(this.disposed) return;
    if(disposing) {
      // Runs once. StopListening closes the device before its reference is released, because Close
      // still uses deviceRef.
      if(this.hidDriver != null) this.hidDriver.Dispose();
      if(this.outputReportHandler != null) this.outputReportHandler.Dispose();
      this.StopListening();
      if(this.deviceRef != IntPtr.Zero) {
        CoreFoundationApi.CFRelease(this.deviceRef);
        this.deviceRef = IntPtr.Zero;
      }
      if(this.deviceService != 0 && this.deviceServiceRetained) {
        IOKitNative.IOObjectRelease(this.deviceService);
        this.deviceService = 0;
      }
      if(this.auxiliaryRef != IntPtr.Zero) {
        CoreFoundationApi.CFRelease(this.auxiliaryRef);
        this.auxiliaryRef = IntPtr.Zero;
      }
      this.properties = null;
    }
    this.disposed = true;
  }
  /// <summary>
  /// Returns null if the constructor throws, including when device info fails to load.
  /// </summary>
  public static IoKitHidDevice Create(uint deviceService, int logicalDeviceIndex) {
    try {
      return new IoKitHidDevice(deviceService, logicalDeviceIndex);
    } catch {
      return null;
    }
  }
  /// <summary>
  /// Orders devices by LocationId, then LogicalDeviceIndex, then by parsed device number when both
  /// kinds match, with numbered devices first. For example, with equal location and index, GamePad
  /// numbers 1 and 2 return -1. A numbered left against an unnumbered right also returns -1, and an
  /// Unknown left kind returns 0.
  /// </summary>
  public static int CompareDevices(IoKitHidDevice left, IoKitHidDevice right) {
    if (left.LocationId > right.LocationId) return 1;
    if (left.LocationId < right.LocationId) return -1;
    if (left.LogicalDeviceIndex > right.LogicalDeviceIndex) return 1;
    if (left.LogicalDeviceIndex < right.LogicalDeviceIndex) return -1;
    if (left.DeviceKind != ControllerKind.Unknown) {
      if (left.DeviceKind == right.DeviceKind) {
        if (left.DeviceNumber >= 0) {
          if (right.DeviceNumber < 0) return -1;
          return left.DeviceNumber.CompareTo(right.DeviceNumber);
        } else {
          if (right.DeviceNumber < 0) return left.DeviceNumber.CompareTo(right.DeviceNumber);
          return 1;
        }
      }
      return -1;
    }
    return 0;
  }
  /// <summary>
  /// The IOKit service handle serves as the device ID.
  /// </summary>
  uint IHidDevice.Id { get { return this.deviceService; } }
  string IHidDevice.ProductName { get { return this.Product; } }
  string IHidDevice.ManufacturerName { get { return this.Manufacturer; } }
  Guid IHidDevice.InstanceGuid { get { return this.UniqueGuid; } }
  HIDDeviceDriver IHidDevice.Driver { get { return this.hidDriver; } }
  Controller.Extension IHidDevice.Extension { get { return this.controllerExtension; } }
  ushort IHidDevice.UsagePage { get { return this.PrimaryUsagePage; } }
  ushort IHidDevice.Usage { get { return this.PrimaryUsage; } }
  /// <summary>
  /// The IOKit service and the logical device within it.
  /// </summary>
  string IHidDevice.DevicePath { get { return "IOService:" + this.deviceService + "/" + this.logicalDeviceIndex; } }
  /// <summary>
  /// Reader delivers input through a value queue. Listener delivers raw input reports and is the
  /// only mode that allows writing output reports.
  /// </summary>
  public enum OperationMode {
    Reader,
    Listener
  }
}
