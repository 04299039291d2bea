// Stand-in loader: makes the plug-in's P/Invokes to the macOS framework paths (IOKit,
// CoreFoundation, ForceFeedback, OSServices) load libmacos.so, the native stand-in of those
// frameworks built from stubs/macos/macos.c, and wraps its stub_* control functions (virtual HID
// devices and the records of what the code sent) and the run loop for the host's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace StandIn {

	public static class MacOS {
		private const string Library = "libmacos.so";
		private static readonly string[] LibraryNames = {
			"/System/Library/Frameworks/IOKit.framework/IOKit",
			"/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
			"/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback",
			"/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices",
			Library,
		};
		private static readonly object sync = new object();
		private static IntPtr handle;

		/// <summary>
		/// Lets the framework paths (and libmacos.so itself) resolve to libmacos.so next to this
		/// assembly. Call before the first call into the plug-in; later calls do nothing.
		/// </summary>
		public static void Install() {
			lock (sync) {
				if (handle != IntPtr.Zero) return;
				string path = Path.Combine(Path.GetDirectoryName(typeof(MacOS).Assembly.Location), Library);
				handle = NativeLibrary.Load(path);
				AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;
			}
		}

		private static IntPtr Resolve(Assembly assembly, string name) {
			return Array.IndexOf(LibraryNames, name) >= 0 ? handle : IntPtr.Zero;
		}

		/// <summary>
		/// One pass of the calling thread's run loop: delivers what is pending for the sources
		/// scheduled on it (device matching and removal, queue values, input reports).
		/// </summary>
		public static void RunLoopOnce() {
			Install();
			IntPtr mode = Marshal.ReadIntPtr(NativeLibrary.GetExport(handle, "kCFRunLoopDefaultMode"));
			CFRunLoopRunInMode(mode, 0.0, 0);
		}

		/// <summary>Unplugs and removes every device and clears the records.</summary>
		public static void Reset() { Install(); stub_reset(); }

		/// <summary>Creates the device (not plugged) and returns its service id.</summary>
		public static uint AddDevice(DeviceSpec spec) {
			Install();
			uint device = stub_device_create();
			if (spec.Strings == null || !spec.Strings.ContainsKey("Product")) SetString(device, "Product", spec.Name);
			if (spec.Strings != null) foreach (var p in spec.Strings) SetString(device, p.Key, p.Value);
			if (spec.Numbers != null) foreach (var p in spec.Numbers) stub_device_set_number(device, p.Key, p.Value);
			if (spec.Classes != null) foreach (string c in spec.Classes) stub_device_add_class(device, c);
			stub_device_set_motors(device, spec.Motors);
			AddElements(device, 0, spec.Elements);
			return device;
		}

		private static void SetString(uint device, string key, string value) {
			if (value != null) stub_device_set_string(device, key, value, value.Length);
		}

		private static void AddElements(uint device, int parent, List<ElementSpec> elements) {
			if (elements == null) return;
			foreach (ElementSpec e in elements) {
				int cookie = stub_device_add_element(device, parent, e.Type, (uint)e.UsagePage, (uint)e.Usage, e.Min, e.Max, (uint)e.ReportSize);
				if (cookie < 0) throw new InvalidOperationException("Cannot add element " + e.UsagePage + ":" + e.Usage);
				AddElements(device, cookie, e.Children);
			}
		}

		public static void Plug(uint device) { Check(stub_plug(device), device); }
		public static void Unplug(uint device) { Check(stub_unplug(device), device); }

		/// <summary>Sets the element's value; started queues holding it get a value.</summary>
		public static void SetValue(uint device, int cookie, long value) {
			if (stub_set_value(device, cookie, value) < 0) throw new ArgumentException("No element " + cookie + " on device " + device);
		}

		/// <summary>Sends an input report (byte 0 is its report id) to the open device refs.</summary>
		public static void SendReport(uint device, byte[] report) {
			Check(stub_send_report(device, report, report.Length), device);
		}

		private static void Check(int result, uint device) {
			if (result < 0) throw new ArgumentException("No device " + device);
		}

		/// <summary>FFDeviceEscape calls in order: command and input bytes.</summary>
		public static List<KeyValuePair<uint, byte[]>> Escapes() {
			var list = new List<KeyValuePair<uint, byte[]>>();
			int count = stub_escape_count();
			for (int i = 0; i < count; i++) {
				uint command;
				byte[] bytes = new byte[stub_escape_get(i, out command, null, 0)];
				stub_escape_get(i, out command, bytes, bytes.Length);
				list.Add(new KeyValuePair<uint, byte[]>(command, bytes));
			}
			return list;
		}

		/// <summary>IOHIDDeviceSetReport calls in order: byte 0 is the report id, then the bytes.</summary>
		public static List<byte[]> OutputReports() {
			var list = new List<byte[]>();
			int count = stub_output_report_count();
			for (int i = 0; i < count; i++) {
				byte[] bytes = new byte[stub_output_report_get(i, null, 0)];
				stub_output_report_get(i, bytes, bytes.Length);
				list.Add(bytes);
			}
			return list;
		}

		public static int AssertionsCreated() { return stub_assertions_created(); }
		public static int AssertionsReleased() { return stub_assertions_released(); }
		public static int ActivityCalls() { return stub_activity_calls(); }

		[DllImport(Library)] private static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, byte returnAfterSourceHandled);
		[DllImport(Library)] private static extern void stub_reset();
		[DllImport(Library)] private static extern uint stub_device_create();
		[DllImport(Library, CharSet = CharSet.Unicode)] private static extern int stub_device_set_string(uint device, [MarshalAs(UnmanagedType.LPStr)] string key, string value, long length);
		[DllImport(Library)] private static extern int stub_device_set_number(uint device, [MarshalAs(UnmanagedType.LPStr)] string key, long value);
		[DllImport(Library)] private static extern int stub_device_add_class(uint device, [MarshalAs(UnmanagedType.LPStr)] string className);
		[DllImport(Library)] private static extern int stub_device_set_motors(uint device, int motors);
		[DllImport(Library)] private static extern int stub_device_add_element(uint device, int parentCookie, int type, uint usagePage, uint usage, long min, long max, uint reportSize);
		[DllImport(Library)] private static extern int stub_plug(uint device);
		[DllImport(Library)] private static extern int stub_unplug(uint device);
		[DllImport(Library)] private static extern int stub_set_value(uint device, int cookie, long value);
		[DllImport(Library)] private static extern int stub_send_report(uint device, byte[] bytes, long length);
		[DllImport(Library)] private static extern int stub_escape_count();
		[DllImport(Library)] private static extern long stub_escape_get(int index, out uint command, [Out] byte[] buffer, long capacity);
		[DllImport(Library)] private static extern int stub_output_report_count();
		[DllImport(Library)] private static extern long stub_output_report_get(int index, [Out] byte[] buffer, long capacity);
		[DllImport(Library)] private static extern int stub_assertions_created();
		[DllImport(Library)] private static extern int stub_assertions_released();
		[DllImport(Library)] private static extern int stub_activity_calls();
	}

	/// <summary>
	/// A virtual HID device: string and number properties (IOKit keys such as "Product",
	/// "VendorID", "LocationID"), IOKit classes it conforms to besides IOHIDDevice, force-feedback
	/// motor count and element tree. Product defaults to Name; PrimaryUsagePage/PrimaryUsage and
	/// DeviceUsagePage/DeviceUsage default to the first top-level collection's usage.
	/// </summary>
	public sealed class DeviceSpec {
		public string Name;
		public Dictionary<string, string> Strings = new Dictionary<string, string>();
		public Dictionary<string, long> Numbers = new Dictionary<string, long>();
		public List<string> Classes = new List<string>();
		public int Motors;
		public List<ElementSpec> Elements = new List<ElementSpec>();
	}

	/// <summary>
	/// An element. Type holds the IOKit value (1 Input_Misc, 2 Input_Button, 3 Input_Axis,
	/// 129 Output, 257 Feature, 513 Collection); cookies are numbered from 1 in order (depth first).
	/// </summary>
	public sealed class ElementSpec {
		public int Type;
		public int UsagePage;
		public int Usage;
		public long Min;
		public long Max;
		public int ReportSize;
		public List<ElementSpec> Children = new List<ElementSpec>();
	}
}
