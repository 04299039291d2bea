/*
 * Bridges managed strings and CoreFoundation strings. An instance creates one CFStringRef from the
 * UTF-16 characters of a managed string, keeps the managed text beside it, and releases the handle
 * exactly once on Dispose. The static ToManagedString goes the other way, copying a CFStringRef it
 * does not own into a new managed string by reading its length and then its characters.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Owns one CFStringRef made from a managed string; Dispose releases it. The conversion to
/// IntPtr gives the handle, which is zero after Dispose.
/// </summary>
internal sealed class CFString : IDisposable {
    private const string LibraryPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private IntPtr handle;
    private readonly string value;

    public CFString(string value) {
        this.value = value;
        // The characters pass as UTF-16 through CharSet.Unicode, and the count is value.Length in
        // UTF-16 units, so no terminator is needed; a null value throws at value.Length.
        this.handle = CFStringCreateWithCharacters(CoreFoundationApi.kCFAllocatorDefault, value, (CFIndex)value.Length);
    }

    public IntPtr Handle { get { return this.handle; } }

    public string Value { get { return this.value; } }

    public static explicit operator IntPtr(CFString cfString) {
        return cfString.handle;
    }

    public void Dispose() {
        // A second Dispose finds the handle already zero and returns, so CFRelease runs only once.
        if (this.handle == IntPtr.Zero) return;
        CoreFoundationApi.CFRelease(this.handle);
        this.handle = IntPtr.Zero;
    }

    /// <summary>
    /// Copies a CFStringRef this code does not own; null gives null.
    /// </summary>
    public static string ToManagedString(IntPtr cfString) {
        if (cfString == IntPtr.Zero) return null;
        // The length is read first, and exactly that many UTF-16 units are copied into a buffer of
        // that size; a string of length zero gives an empty managed string.
        int length = (int)CFStringGetLength(cfString);
        char[] buffer = new char[length];
        CFStringGetCharacters(cfString, new CFRange { location = (CFIndex)0, length = (CFIndex)length }, buffer);
        return new string(buffer);
    }

    public static int GetTypeID() {
        // The type id is narrowed to int through TypeId's unchecked conversion.
        return (int)CFStringGetTypeID();
    }

    private struct CFRange {
        public CFIndex location;
        public CFIndex length;
    }

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string chars, CFIndex numChars);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    private static extern CFIndex CFStringGetLength(IntPtr theString);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern void CFStringGetCharacters(IntPtr theString, CFRange range, [Out] char[] buffer);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    private static extern TypeId CFStringGetTypeID();
}
