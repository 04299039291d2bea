/*
 * Wraps an IOKit HID queue created for one device, so that elements can be added, the queue can be
 * scheduled on a Core Foundation run loop, and queued values can be read one at a time without
 * blocking. Instances come only from Create, which returns null when the constructor fails. The
 * native callback receives only the instance ID registered with ObjectInstanceTracker, and the
 * static ValueCallback uses that ID to find the queue and invoke the handler given to
 * SetValueHandler, so the handler must be set before scheduling. Dispose unschedules the queue,
 * releases it and unregisters the ID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;

internal sealed class HidQueue : IDisposable {
	private IntPtr queue;
	private IntPtr cfRunLoop;
	private bool registered;
	private Action<HidQueue> queueValueCallback;
	private readonly UInt32 instanceId;
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void ValueAvailableCallback(IntPtr context, Int32 result, IntPtr sender);
	/// <summary>
	/// Kept in a field so the delegate stays reachable for as long as native code holds the
	/// function pointer made from it; a collected delegate would leave that pointer dangling.
	/// </summary>
	private ValueAvailableCallback valueAvailableCallback = null;
	private bool disposed;

	private HidQueue(IntPtr hidDeviceRef, UInt32 size) {

		// Register the instance
		this.instanceId = ObjectInstanceTracker.Default.Register(this);
		// The ID is registered before any native work so that, if anything below fails, Dispose
		// can still unregister it before the exception is rethrown to Create.
		try {
			if (hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");

			// Create queue
			queue = HidNativeApi.IOHIDQueueCreate(CoreFoundationApi.kCFAllocatorDefault, hidDeviceRef, (CFIndex)(int)size, HidNativeApi.NoOptions);
			if (queue != IntPtr.Zero) {

				// Attach the queue to the device
				HidNativeApi.SetDeviceQueueRef(hidDeviceRef, queue);
			}

		} catch {
			Logger.LogWarning("Error creating HID queue!");
			Dispose();
			throw;
		}
	}

	public bool IsScheduled {
		get { return registered; }
	}

	public void AddElement(IoKitHidElement element) {
		if (element == null) return;
		if (element.ElementRef == IntPtr.Zero) return;
		try {
			// Add the element to the queue
			HidNativeApi.IOHIDQueueAddElement(queue, element.ElementRef);
		} catch { }
	}
	
	public void AddElements(List<IoKitHidElement> elements) {
		AddElements(elements, false);
	}

	public void AddElements(List<IoKitHidElement> elements, bool recursive) {
		if (elements == null) return;
		int count = elements.Count;
		for (int i = 0; i < count; i++) {
			var element = elements[i];
			AddElement(element);
			// With recursive set, each element's children are added depth first right after the
			// element itself; a null child list is skipped by the null check above.
			if (recursive) AddElements(element.Children, true);
		}
	}

	public void SetValueHandler(Action<HidQueue> callback) {
		this.queueValueCallback = callback;
	}

	public void ScheduleOnCurrentRunLoop() {
		try {
			ScheduleOnRunLoop(CoreFoundationApi.CFRunLoopGetCurrent());
		} catch { }
	}

	public void ScheduleOnRunLoop(IntPtr runLoop) {
		if (registered) return; // already started
		try {
			// Store the runloop
			this.cfRunLoop = CoreFoundationApi.CFRetain(runLoop);
		} catch {
			return;
		}

		// The delegate is created once and then reused, so rescheduling after Unschedule passes
		// the same function pointer.
		if(valueAvailableCallback == null) valueAvailableCallback = new ValueAvailableCallback(ValueCallback);

		try {

			// Register callback
			HidNativeApi.IOHIDQueueRegisterValueAvailableCallback(queue, Marshal.GetFunctionPointerForDelegate(valueAvailableCallback), new IntPtr((int)instanceId));

			// Schedule with the runloop
			HidNativeApi.IOHIDQueueScheduleWithRunLoop(queue, this.cfRunLoop, CoreFoundationApi.kCFRunLoopDefaultMode);

			// Start the queue
			HidNativeApi.IOHIDQueueStart(queue);

		} catch {
			// On failure the retained run loop is released and registered stays false, so a later
			// call can try again.
			if (cfRunLoop != IntPtr.Zero) CoreFoundationApi.CFRelease(cfRunLoop);
			return;
		}

		this.registered = true; // set as registered
	}

	public void Unschedule() {
		if (!registered) return;
		try {
			
			// Unschedule from runloop
			HidNativeApi.IOHIDQueueUnscheduleFromRunLoop(queue, this.cfRunLoop, CoreFoundationApi.kCFRunLoopDefaultMode);
			
			// Stop the queue
			HidNativeApi.IOHIDQueueStop(queue);

			// Release the runloop
			CoreFoundationApi.CFRelease(this.cfRunLoop);
		} catch { }
		// These resets run even if a native call above threw, so the queue can be scheduled again
		// afterwards.
		this.cfRunLoop = IntPtr.Zero;
		this.registered = false; // set as unregistered
	}

	public bool TryReadValue(ref HidValue hidElementValue) {
		IntPtr elementValue;
		// A zero timeout makes the read a non-blocking poll; when the queue is empty the call
		// yields a zero pointer and the method returns false.
		try {

			// Get the next value
			elementValue = HidNativeApi.IOHIDQueueCopyNextValueWithTimeout(queue, 0.0);

		} catch { return false; }
		// The returned value follows the Core Foundation copy rule and carries a retain; it is
		// handed to hidElementValue through Attach.
		if (elementValue == IntPtr.Zero) return false;

		// Use value
		hidElementValue.Attach(elementValue);
		return true;
	}

	// Callback method
	[MonoPInvokeCallback(typeof(ValueAvailableCallback))]
	private static void ValueCallback(IntPtr context, int result, IntPtr sender) {
		HidQueue hidQueue;
		// The context pointer carries the instance ID passed at registration; if the queue was
		// already disposed and unregistered, the lookup fails and the call is ignored.
		if (!ObjectInstanceTracker.Default.TryGetInstance((UInt32) context.ToInt32(), out hidQueue)) return;
		hidQueue.queueValueCallback(hidQueue);
	}

	~HidQueue() {
		Dispose(false);
	}

	public void Dispose() {
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing) {
		if (disposed) return;
		// The finalizer path skips unscheduling, native release and unregistration, and only marks
		// the object as disposed.
		if (disposing) {
			Unschedule();
			if (queue != IntPtr.Zero) {
				CoreFoundationApi.CFRelease(queue);
				queue = IntPtr.Zero;
			}
			ObjectInstanceTracker.Default.Unregister(instanceId);
		}
		disposed = true;
	}

	public static HidQueue Create(IntPtr hidDeviceRef, UInt32 size) {
		if (hidDeviceRef == IntPtr.Zero) return null;
		try {
			return new HidQueue(hidDeviceRef, size);
		} catch { return null; }
	}
}
