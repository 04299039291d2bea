using System;

/// <summary>
/// Dereferences the event memory.
/// </summary>
internal struct HidValue {

    IntPtr _eventRef;

    uint _cookie;

    /// <summary>
    /// Returns the element cookie of the event.
    /// </summary>
    public uint Cookie { get { return _cookie; } }

    /// <summary>
    /// This will release an _eventRef.
    /// </summary>
    public void Release() {
        if(_eventRef != IntPtr.Zero) {
            try {
                // Clears the pointer even when the release call throws, so a second Release never
                // frees it again.
                CoreFoundationApi.CFRelease(_eventRef);
            } catch {
                // ignored
            }
            _eventRef = IntPtr.Zero;
        }
    }

    public void Attach(IntPtr eventRef) {

        _eventRef = eventRef;
        _cookie = 0;
        // A zero reference leaves the cookie at 0.
        if(_eventRef == IntPtr.Zero) return;

        IntPtr element = Element;
        if(element != IntPtr.Zero) {
            try {
                // The cookie is cached at attach time, so Cookie stays valid after Release.
                _cookie = (uint)HidNativeApi.WrapElementCookie(element);
            } catch {
                // ignored
            }
        }
    }

    /// <summary>
    /// Value of the input as a signed integer.
    /// </summary>
    public int IntegerValue {
        get {
            try {
                // Truncates the native integer to 32 bits; an error returns 0 rather than
                // throwing.
                return unchecked((int)HidNativeApi.IOHIDValueGetIntegerValue(_eventRef));
            } catch {
                // ignored
            }
            return 0;
        }
    }

    /// <summary>
    /// Returns the element that generated the value.
    /// </summary>
    public IntPtr Element {
        get {
            try {
                return HidNativeApi.IOHIDValueGetElement(_eventRef);
            } catch {
                // ignored
            }
            return IntPtr.Zero;
        }
    }
}
