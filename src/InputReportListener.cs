using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;

/// <summary>
/// Receives whole input reports of one device through IOKit's input report callback, on the run
/// loop of the thread that called Start. Reports are kept until Poll hands them on.
/// </summary>
internal sealed class InputReportListener : IDisposable {
	private readonly IntPtr deviceRef;
	private readonly int reportSize;
	/// <summary>
	/// IOKit writes each report here; it must not move while the callback is registered.
	/// </summary>
	private IntPtr reportBuffer;
	/// <summary>
	/// Holds the report being handed on by Poll.
	/// </summary>
	private IntPtr pollBuffer;
	private IntPtr cfRunLoop;
	private readonly Queue<Report> pending = new Queue<Report>();
	/// <summary>
	/// Kept in a field so the delegate stays alive while native code holds its function pointer.
	/// </summary>
	private HidNativeApi.ReportInputCallback callback;
	private bool disposed;

	public event Action<uint, IntPtr, int, double> ReportReceived;

	public InputReportListener(IntPtr deviceRef, int reportSize) {
		if (deviceRef == IntPtr.Zero) throw new ArgumentNullException("deviceRef");
		if (reportSize <= 0) throw new ArgumentOutOfRangeException("reportSize");
		this.deviceRef = deviceRef;
		this.reportSize = reportSize;
		this.reportBuffer = Marshal.AllocHGlobal(reportSize);
		this.pollBuffer = Marshal.AllocHGlobal(reportSize);
	}

	public void Start() {
		if (cfRunLoop != IntPtr.Zero) return; // already started
		if (callback == null) callback = new HidNativeApi.ReportInputCallback(OnReport);
		HidNativeApi.IOHIDDeviceRegisterInputReportCallback(deviceRef, reportBuffer, (CFIndex)reportSize, callback, IntPtr.Zero);
		cfRunLoop = CoreFoundationApi.CFRetain(CoreFoundationApi.CFRunLoopGetCurrent());
		HidNativeApi.IOHIDDeviceScheduleWithRunLoop(deviceRef, cfRunLoop, CoreFoundationApi.kCFRunLoopDefaultMode);
	}

	public void Stop() {
		if (cfRunLoop == IntPtr.Zero) return;
		try {
			HidNativeApi.IOHIDDeviceRegisterInputReportCallback(deviceRef, reportBuffer, (CFIndex)reportSize, null, IntPtr.Zero);
			HidNativeApi.IOHIDDeviceUnscheduleFromRunLoop(deviceRef, cfRunLoop, CoreFoundationApi.kCFRunLoopDefaultMode);
		} finally {
			CoreFoundationApi.CFRelease(cfRunLoop);
			cfRunLoop = IntPtr.Zero;
			pending.Clear();
		}
	}

	/// <summary>
	/// Raises ReportReceived for each report that arrived since the last call, oldest first.
	/// </summary>
	public void Poll() {
		var handler = ReportReceived;
		while (pending.Count > 0) {
			Report report = pending.Dequeue();
			if (handler == null) continue;
			Marshal.Copy(report.bytes, 0, pollBuffer, report.bytes.Length);
			handler(report.reportId, pollBuffer, report.bytes.Length, report.timestamp);
		}
	}

	private void OnReport(IntPtr context, int result, IntPtr sender, HidPropertyKeys.ReportType type, uint reportId, IntPtr report, CFIndex reportLength) {
		if (result != 0 || type != HidPropertyKeys.ReportType.Input) return;
		int length = Math.Min((int)reportLength, reportSize);
		byte[] bytes = new byte[length];
		Marshal.Copy(report, bytes, 0, length);
		pending.Enqueue(new Report { reportId = reportId, bytes = bytes, timestamp = ReInput.realTime });
	}

	public void Dispose() {
		if (disposed) return;
		Stop();
		Marshal.FreeHGlobal(reportBuffer);
		Marshal.FreeHGlobal(pollBuffer);
		reportBuffer = IntPtr.Zero;
		pollBuffer = IntPtr.Zero;
		disposed = true;
	}

	private struct Report {
		public uint reportId;
		public byte[] bytes;
		public double timestamp;
	}
}
