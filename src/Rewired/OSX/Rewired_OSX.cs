/*
 * Collects HID device properties and element trees into managed dictionaries on macOS, and keeps
 * the system from idle display sleep while controller input keeps arriving. HidDeviceDescriptor
 * reads named device properties through IOHIDDeviceGetProperty, converts CFString and CFNumber
 * values to managed strings and Int64, and walks element arrays recursively into nested lists of
 * dictionaries. SystemSleepHelper is driven by its caller: HadInput records the time of the latest
 * input, and Update either holds a power-management assertion or, when assertions are unsupported,
 * pings UpdateSystemActivity. The assertion is released after 30 seconds without input, and on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Utility;

internal static class HidDeviceDescriptor {
	
	/// <summary>
	/// Fills properties with four string and eight number device properties. Because addDefault is
	/// true, a missing or mistyped property still gets an entry (empty string or 0L), so every key
	/// is present. A zero device or a null dictionary throws ArgumentNullException, and a key
	/// already present makes Dictionary.Add throw.
	/// </summary>
	public static void AddDeviceProperties(IntPtr device, Dictionary<String, Object> properties) {
		if(device == IntPtr.Zero) throw new ArgumentNullException();
		if(properties != null) {
			AddStringProperty(device, properties, "Product", HidPropertyKeys.Product, true);
			AddStringProperty(device, properties, "Manufacturer", HidPropertyKeys.Manufacturer, true);
			AddStringProperty(device, properties, "SerialNumber", HidPropertyKeys.SerialNumber, true);
			AddStringProperty(device, properties, "Transport", HidPropertyKeys.Transport, true);
			AddNumberProperty(device, properties, "VendorID", HidPropertyKeys.VendorId, true);
			AddNumberProperty(device, properties, "ProductID", HidPropertyKeys.ProductId, true);
			AddNumberProperty(device, properties, "VersionNumber", HidPropertyKeys.VersionNumber, true);
			AddNumberProperty(device, properties, "LocationID", HidPropertyKeys.LocationId, true);
			AddNumberProperty(device, properties, "PrimaryUsagePage", HidPropertyKeys.PrimaryUsagePage, true);
			AddNumberProperty(device, properties, "PrimaryUsage", HidPropertyKeys.PrimaryUsage, true);
			AddNumberProperty(device, properties, "MaxInputReportSize", HidPropertyKeys.MaxInputReportSize, true);
			AddNumberProperty(device, properties, "MaxOutputReportSize", HidPropertyKeys.MaxOutputReportSize, true);
			return;
		}
		throw new ArgumentNullException();
	}
	
	/// <summary>
	/// Returns one dictionary per HID element, skipping zero pointers and objects whose CF type is
	/// not an element. With topLevelOnly, elements that have a parent are skipped. Collections
	/// recurse with topLevelOnly false, so nested children all appear under "Elements". A null
	/// array yields null, and an empty array yields an empty list.
	/// </summary>
	public static List<object> BuildElementList(IntPtr[] elements, Boolean topLevelOnly) {
		if(elements == null) return null;
		List<object> objects = new List<object>();
		IntPtr element;
		for(Int32 i = 0; i < elements.Length; i++) {
			element = elements[i];
			if(element != IntPtr.Zero) {
				TypeId typeId = CoreFoundationApi.CFGetTypeID(element);
				if((int)typeId == (int)HidNativeApi.IOHIDElementGetTypeID()) {
					Boolean hasParent = HidNativeApi.IOHIDElementGetParent(element) != IntPtr.Zero;
					if(topLevelOnly && hasParent) continue;
					UInt32 usagePage = HidNativeApi.IOHIDElementGetUsagePage(element);
					UInt32 usage = HidNativeApi.IOHIDElementGetUsage(element);
					Dictionary<String, Object> dic = new Dictionary<String, Object>();
					dic.Add("UsagePage", usagePage);
					dic.Add("Usage", usage);
					dic.Add("ElementCookie", HidNativeApi.WrapElementCookie(element).Value);
					dic.Add("ElementRefPtr", element);
					dic.Add("Name", CoreFoundationHelpers.ReadStringValue(HidNativeApi.IOHIDElementGetName(element)));
					dic.Add("HasNullState", HidNativeApi.IOHIDElementHasNullState(element));
					dic.Add("HasPreferredState", HidNativeApi.IOHIDElementHasPreferredState(element));
					dic.Add("IsArray", HidNativeApi.IOHIDElementIsArray(element));
					dic.Add("IsRelative", HidNativeApi.IOHIDElementIsRelative(element));
					dic.Add("IsWrapping", HidNativeApi.IOHIDElementIsWrapping(element));
					dic.Add("ReportSize", HidNativeApi.IOHIDElementGetReportSize(element));
					dic.Add("Max", HidNativeApi.IOHIDElementGetLogicalMax(element).Value);
					dic.Add("Min", HidNativeApi.IOHIDElementGetLogicalMin(element).Value);
					// Children are read only for collection elements. If ToPointerArray returns
					// null, no "Elements" key is added.
					if(HidNativeApi.IOHIDElementGetType(element) == HidPropertyKeys.ElementType.Collection) {
						IntPtr[] children = CoreFoundationHelpers.ToPointerArray(HidNativeApi.IOHIDElementGetChildren(element));
						if(children != null) {
							List<object> childElements = BuildElementList(children, false);
							if(childElements != null) dic.Add("Elements", childElements);
						}
					}
					objects.Add(dic);
				}
			}
		}
		return objects;
	}
	
	/// <summary>
	/// Adds a managed string only when the native value is non-zero and its CF type ID matches
	/// CFString; otherwise it adds String.Empty if addDefault is set. A zero device, a null
	/// dictionary, a null or empty key, or a null or zero property key throws
	/// ArgumentNullException.
	/// </summary>
	public static void AddStringProperty(IntPtr device, Dictionary<String, Object> properties, String key, CFString propertyKey, Boolean addDefault = false) {
		if(device == IntPtr.Zero || properties == null || key == null || key == String.Empty || propertyKey == null || (IntPtr) propertyKey == IntPtr.Zero) throw new ArgumentNullException();
		IntPtr value = HidNativeApi.IOHIDDeviceGetProperty(device, (IntPtr) propertyKey);
		if(value != IntPtr.Zero && (int)CoreFoundationApi.CFGetTypeID(value) == CFString.GetTypeID()) {
			properties.Add(key, CFString.ToManagedString(value));
			return;
		}
		if(!addDefault) return;
		properties.Add(key, String.Empty);
	}
	
	/// <summary>
	/// Reads the value at its stored size: an 8-byte CFNumber through the Int64 getter, and a
	/// 4-byte one through the Int32 getter, widened to Int64. For example, a vendor ID stored in 4
	/// bytes becomes an Int64. Any other size, such as 2 bytes, throws. A missing or non-number
	/// value gives 0L when addDefault is set.
	/// </summary>
	public static void AddNumberProperty(IntPtr device, Dictionary<String, Object> properties, String key, CFString propertyKey, Boolean addDefault = false) {
		if(device == IntPtr.Zero || properties == null || key == null || key == String.Empty || propertyKey == null || (IntPtr) propertyKey == IntPtr.Zero) throw new ArgumentNullException();
		IntPtr value = HidNativeApi.IOHIDDeviceGetProperty(device, (IntPtr) propertyKey);
		if(value == IntPtr.Zero || (int)CoreFoundationApi.CFGetTypeID(value) != (int)CoreFoundationApi.CFNumberGetTypeID()) {
			if(!addDefault) return;
			properties.Add(key, 0L);
			return;
		}
		Int64 byteSize = (Int64)CoreFoundationApi.CFNumberGetByteSize(value);
		Int64 number;
		if(byteSize == sizeof(Int64)) number = CoreFoundationApi.CFNumberGetInt64Value(value);
		else if(byteSize == sizeof(Int32)) number = CoreFoundationApi.CFNumberGetInt32Value(value);
		else throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
		properties.Add(key, number);
	}
}

namespace Rewired.OSX {
	
	
	public class SystemSleepHelper : IDisposable {
		
		private const UInt32 AssertionLevelOff = 0;
		private const UInt32 AssertionLevelOn = 255;
		private enum SleepPriority : byte {
			None = 0,
			Low = 1,
			Normal = 2,
			High = 3,
			Critical = 4
		}
		/// <summary>
		/// Both IOPM calls return their status as a pointer-sized value, and zero is treated as
		/// success.
		/// </summary>
		private static IntPtr ReturnSuccess = IntPtr.Zero;
		[DllImport("/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices", CallingConvention = CallingConvention.Cdecl, EntryPoint = "UpdateSystemActivity")]
		[CustomObfuscation(rename=false)]
		private static extern Int16 UpdateSystemActivity(Byte OverallAct);
		
		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOPMAssertionRelease")]
		[CustomObfuscation(rename=false)]
		private static extern IntPtr IOPMAssertionRelease(UInt32 AssertionID);
		
		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOPMAssertionCreateWithDescription")]
		[CustomObfuscation(rename=false)]
		private static extern IntPtr IOPMAssertionCreateWithDescription(IntPtr AssertionType, IntPtr Name, IntPtr Details, IntPtr HumanReadableReason, IntPtr LocalizationBundlePath, Double Timeout, IntPtr TimeoutAction, out UInt32 AssertionID);
		private static readonly CFString assertionName = new CFString("Controller Input");
		private static readonly CFString assertionType;
		private static readonly Boolean isAssertionSupported;
		/// <summary>
		/// Both times are Stopwatch.Global seconds. Input newer than the last activity mark is what
		/// triggers a new assertion or a legacy ping.
		/// </summary>
		private Double lastInputTime;
		private Double lastActivityTime;
		private Boolean assertionActive;
		private UInt32 assertionId;
		private Boolean disposed = false;
		
		public void HadInput() {
			if(disposed) return;
			lastInputTime = Stopwatch.Global.elapsedSeconds;
		}
		
		public void Update() {
			if(disposed) return;
			if(!isAssertionSupported) {
				UpdateLegacy();
				return;
			}
			UpdateAssertion();
		}
		
		private void UpdateLegacy() {
			Double now = Stopwatch.Global.elapsedSeconds;
			// Nothing happens unless input has arrived since the last ping. Setting
			// lastActivityTime to now ends the loop after one pass. For example, with the last
			// ping at 0 and input at 35, an Update at 35 pings once and moves the mark to 35.
			if(lastInputTime <= lastActivityTime) return;
			while((now - lastActivityTime) >= 30) {
				UpdateSystemActivity((Byte) SleepPriority.None);
				lastActivityTime = now;
			}
		}
		
		private void UpdateAssertion() {
			if(assertionActive) {
				// While the assertion is held, it is released once 30 seconds pass since the last
				// input. ReleaseAssertion moves lastActivityTime to the release time, so only
				// input after that creates a new assertion.
				if((Stopwatch.Global.elapsedSeconds - lastInputTime) >= 30) ReleaseAssertion();
				return;
			}
			if(lastInputTime > lastActivityTime) {
				CreateAssertion();
			}
		}
		
		private void CreateAssertion() {
			if(assertionActive) return;
			// Creates the assertion with no timeout (0.0), setting only the type and the name. The
			// call writes assertionId. On failure assertionActive stays false, so the next Update
			// tries again.
			IntPtr result = IOPMAssertionCreateWithDescription((IntPtr) assertionType, (IntPtr) assertionName, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0.0, IntPtr.Zero, out assertionId);
			if(result != ReturnSuccess) return;
			assertionActive = true;
		}
		
		private void ReleaseAssertion() {
			if(!assertionActive) return;
			IntPtr result = IOPMAssertionRelease(assertionId);
			// On failure the state stays active and the id is kept, so a later Update or Dispose
			// retries the release.
			if(result != ReturnSuccess) return;
			assertionActive = false;
			lastActivityTime = Stopwatch.Global.elapsedSeconds;
			assertionId = 0;
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// The finalizer passes false and skips the native release, so only Dispose releases a held
		/// assertion. Calls after disposal do nothing.
		/// </summary>
		private void Dispose(Boolean disposing) {
			if(disposed) return;
			if(disposing && isAssertionSupported) ReleaseAssertion();
			disposed = true;
		}
		
		~SystemSleepHelper() {
			Dispose(false);
		}
		
		static SystemSleepHelper() {
			Version version = System.Environment.OSVersion.Version;
			// Assertions are used when the reported version is 10.7 or later: 10.6 takes the
			// legacy path, while 10.7 or 11.x uses assertions. assertionType is created only in
			// that case.
			isAssertionSupported = version.Major > 10 || (version.Major == 10 && version.Minor >= 7);
			if(isAssertionSupported) assertionType = new CFString("PreventUserIdleDisplaySleep");
		}
	}
}
