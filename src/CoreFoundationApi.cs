/*
 * Binds the CoreFoundation functions through P/Invoke to one framework path, and reads the
 * framework's exported constants through NativeLibrary, loading the library on first use and
 * reusing its handle afterwards. The number helpers allocate an unmanaged buffer of the target
 * width, let CFNumberGetValue write into it, read the value back and free the buffer. CFIndex and
 * TypeId are pointer-sized structs that match CoreFoundation's long types in native signatures and
 * convert explicitly to managed integers; CoreFoundationTypes adds the array type id as an int.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Bindings to the CoreFoundation functions and constants the HID code uses. The constants are
/// exported variables, so they are read from the library at first use instead of imported.
/// </summary>
internal static class CoreFoundationApi {
    private const string LibraryPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private static IntPtr library;

    /// <summary>
    /// Address of an exported variable of the library.
    /// </summary>
    private static IntPtr GetSymbol(string name) {
        // The first call loads the framework and stores the handle; later calls only look up the
        // export.
        if (library == IntPtr.Zero) library = NativeLibrary.Load(LibraryPath, typeof(CoreFoundationApi).Assembly, null);
        return NativeLibrary.GetExport(library, name);
    }

    /// <summary>
    /// The allocator and run-loop mode are pointers stored in the exported variables; the call
    /// back structures are passed by the address of the exported variables themselves.
    /// </summary>
    public static IntPtr kCFAllocatorDefault { get { return Marshal.ReadIntPtr(GetSymbol("kCFAllocatorDefault")); } }
    public static IntPtr kCFRunLoopDefaultMode { get { return Marshal.ReadIntPtr(GetSymbol("kCFRunLoopDefaultMode")); } }
    public static IntPtr kCFTypeArrayCallBacks { get { return GetSymbol("kCFTypeArrayCallBacks"); } }
    public static IntPtr kCFTypeDictionaryKeyCallBacks { get { return GetSymbol("kCFTypeDictionaryKeyCallBacks"); } }
    public static IntPtr kCFTypeDictionaryValueCallBacks { get { return GetSymbol("kCFTypeDictionaryValueCallBacks"); } }

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CFRelease(IntPtr cf);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFRetain(IntPtr cf);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern TypeId CFGetTypeID(IntPtr cf);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFRunLoopGetCurrent();

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFArrayCreateMutable(IntPtr allocator, CFIndex capacity, IntPtr callBacks);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CFArrayAppendValue(IntPtr theArray, IntPtr value);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern CFIndex CFArrayGetCount(IntPtr theArray);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFArrayGetValueAtIndex(IntPtr theArray, CFIndex idx);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, CFIndex capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CFDictionarySetValue(IntPtr theDict, IntPtr key, IntPtr value);

    /// <summary>
    /// CoreFoundation's Boolean is one byte, hence I1 marshalling of the result.
    /// </summary>
    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFDictionaryContainsKey(IntPtr theDict, IntPtr key);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFDictionaryGetValue(IntPtr theDict, IntPtr key);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern TypeId CFNumberGetTypeID();

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern TypeId CFBooleanGetTypeID();

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFBooleanGetValue(IntPtr boolean);

    /// <summary>
    /// theType is a CFNumberType, e.g. 3 SInt32, 4 SInt64, 9 int.
    /// </summary>
    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr CFNumberCreate(IntPtr allocator, long theType, IntPtr valuePtr);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFNumberGetValue(IntPtr number, long theType, IntPtr valuePtr);

    [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl)]
    public static extern CFIndex CFNumberGetByteSize(IntPtr number);

    /// <summary>
    /// Reads the value as SInt32 and reinterprets its bits, so -1 comes back as 4294967295.
    /// </summary>
    public static uint CFNumberGetUInt32Value(IntPtr number) {
        return (uint)CFNumberGetInt32Value(number);
    }

    public static int CFNumberGetInt32Value(IntPtr number) {
        // Four bytes for an SInt32; the finally frees the buffer even if the read throws.
        IntPtr buffer = Marshal.AllocHGlobal(4);
        try {
            CFNumberGetValue(number, 3, buffer); // kCFNumberSInt32Type
            return Marshal.ReadInt32(buffer);
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public static long CFNumberGetInt64Value(IntPtr number) {
        // Eight bytes for an SInt64, read as kCFNumberSInt64Type and freed in the finally.
        IntPtr buffer = Marshal.AllocHGlobal(8);
        try {
            CFNumberGetValue(number, 4, buffer); // kCFNumberSInt64Type
            return Marshal.ReadInt64(buffer);
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }
}

internal static class CoreFoundationTypes {
    /// <summary>
    /// EntryPoint lets the raw import take a private name while the public wrapper returns an int.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayGetTypeID", CallingConvention = CallingConvention.Cdecl)]
    private static extern TypeId GetArrayTypeID();

    public static int CFArrayGetTypeID() {
        return (int)GetArrayTypeID();
    }
}

/// <summary>
/// CoreFoundation's signed long: pointer-sized, so it can stand in native signatures.
/// </summary>
internal struct CFIndex {
    /// <summary>
    /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, the size of a C long on macOS.
    /// </summary>
    private IntPtr value;

    public long Value { get { return (long)value; } }

    public static explicit operator CFIndex(int value) {
        // An int widens with its sign kept, so (CFIndex)(-1) holds -1.
        return new CFIndex { value = new IntPtr(value) };
    }

    public static explicit operator long(CFIndex index) {
        return (long)index.value;
    }

    public static explicit operator int(CFIndex index) {
        // Unchecked narrowing keeps only the low 32 bits: a value of 2^32 + 5 becomes 5.
        return unchecked((int)(long)index.value);
    }
}

/// <summary>
/// CoreFoundation's CFTypeID (an unsigned long).
/// </summary>
internal struct TypeId {
    /// <summary>
    /// UIntPtr has the width of an unsigned long on macOS, so it can be a return type in native
    /// signatures.
    /// </summary>
    private UIntPtr value;

    public static explicit operator int(TypeId id) {
        // Unchecked narrowing drops the high bits, so a type id above int.MaxValue comes out
        // negative.
        return unchecked((int)(ulong)id.value);
    }
}
