/*
 * Copies values out of Core Foundation dictionaries, numbers, booleans, strings and arrays into
 * managed .NET values. The Add*Entry methods check their arguments, test whether the native
 * dictionary holds the key, then call the matching Get*Value method and store its result under a
 * managed string key, optionally inserting a type default when the key is absent. The Get*Value
 * methods look up a key and convert the found object, throwing when it is missing if asked to. The
 * Read* methods instead convert a bare object and fall back to a default on a null pointer or a
 * mismatched type, while ToPointerArray copies a native array's elements into a managed array.
 */
using Rewired;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

/// <summary>
/// Holds no state; every member works only on the pointers and dictionary passed in.
/// </summary>
internal static class CoreFoundationHelpers
{
    /// <summary>
    /// Every failed precondition (null managed dictionary, null or empty key, zero native
    /// dictionary, null or zero cfKey) ends in the same ArgumentNullException, even an empty key,
    /// which is not null. Dictionary.Add throws if the key is already present, so each managed key
    /// can be added once per dictionary.
    /// </summary>
    public static void AddUIntEntry(Dictionary<string, object> dictionary, IntPtr cfDictionary, string key, CFString cfKey, bool addDefaultIfMissing = false)
    {
        if (dictionary != null && key != null && !String.Equals(key, String.Empty) && cfDictionary != IntPtr.Zero)
        {
            if (cfKey != null && (IntPtr)cfKey != IntPtr.Zero)
            {
                // Testing membership first lets a missing key be skipped or defaulted quietly,
                // while the Get call below is still told to throw, since the key is known to
                // exist.
                if (CoreFoundationApi.CFDictionaryContainsKey(cfDictionary, (IntPtr)cfKey))
                {
                    dictionary.Add(key, CoreFoundationHelpers.GetUIntValue(cfDictionary, cfKey, true));
                }
                else if (addDefaultIfMissing)
                {
                    // The cast keeps the boxed default a uint, matching what the found branch
                    // stores, so readers can unbox the entry as uint either way.
                    dictionary.Add(key, (uint)0);
                }
                // Reached only with valid arguments; with addDefaultIfMissing false and the key
                // absent, nothing is added.
                return;
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Same flow as AddUIntEntry, but stores a long read by GetLongValue, so the 4 or 8 byte rule
    /// there applies.
    /// </summary>
    public static void AddLongEntry(Dictionary<string, object> dictionary, IntPtr cfDictionary, string key, CFString cfKey, bool addDefaultIfMissing = false)
    {
        if (dictionary != null && key != null && !String.Equals(key, String.Empty) && cfDictionary != IntPtr.Zero && cfKey != null)
        {
            if ((IntPtr)cfKey != IntPtr.Zero)
            {
                if (CoreFoundationApi.CFDictionaryContainsKey(cfDictionary, (IntPtr)cfKey))
                {
                    dictionary.Add(key, CoreFoundationHelpers.GetLongValue(cfDictionary, cfKey, true));
                }
                else if (addDefaultIfMissing)
                {
                    // Boxed as long so the entry unboxes as long whether found or defaulted.
                    dictionary.Add(key, (long)0);
                }
                return;
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Same checks and flow, storing a bool; a missing key defaults to false when requested.
    /// </summary>
    public static void AddBoolEntry(Dictionary<string, object> dictionary, IntPtr cfDictionary, string key, CFString cfKey, bool addDefaultIfMissing = false)
    {
        if (dictionary != null && key != null)
        {
            if (!String.Equals(key, String.Empty) && cfDictionary != IntPtr.Zero)
            {
                if (cfKey != null && (IntPtr)cfKey != IntPtr.Zero)
                {
                    if (CoreFoundationApi.CFDictionaryContainsKey(cfDictionary, (IntPtr)cfKey))
                    {
                        dictionary.Add(key, CoreFoundationHelpers.GetBoolValue(cfDictionary, cfKey, true));
                    }
                    else if (addDefaultIfMissing)
                    {
                        dictionary.Add(key, false);
                    }
                    return;
                }
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Stores the raw IntPtr found under the key, without conversion; the default is IntPtr.Zero.
    /// </summary>
    public static void AddPointerEntry(Dictionary<string, object> dictionary, IntPtr cfDictionary, string key, CFString cfKey, bool addDefaultIfMissing = false)
    {
        if (dictionary != null)
        {
            if (key != null)
            {
                if (!String.Equals(key, String.Empty) && cfDictionary != IntPtr.Zero)
                {
                    if (cfKey != null && (IntPtr)cfKey != IntPtr.Zero)
                    {
                        if (CoreFoundationApi.CFDictionaryContainsKey(cfDictionary, (IntPtr)cfKey))
                        {
                            dictionary.Add(key, CoreFoundationHelpers.GetPointerValue(cfDictionary, cfKey, true));
                        }
                        else if (addDefaultIfMissing)
                        {
                            dictionary.Add(key, IntPtr.Zero);
                        }
                        return;
                    }
                }
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Stores the converted managed string; a missing key defaults to an empty string when
    /// requested.
    /// </summary>
    public static void AddStringEntry(Dictionary<string, object> dictionary, IntPtr cfDictionary, string key, CFString cfKey, bool addDefaultIfMissing = false)
    {
        if (dictionary != null)
        {
            if (key != null)
            {
                if (!String.Equals(key, String.Empty))
                {
                    if (cfDictionary != IntPtr.Zero && cfKey != null)
                    {
                        if ((IntPtr)cfKey != IntPtr.Zero)
                        {
                            if (CoreFoundationApi.CFDictionaryContainsKey(cfDictionary, (IntPtr)cfKey))
                            {
                                dictionary.Add(key, CoreFoundationHelpers.GetStringValue(cfDictionary, cfKey, true));
                            }
                            else if (addDefaultIfMissing)
                            {
                                dictionary.Add(key, String.Empty);
                            }
                            return;
                        }
                    }
                }
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Absence is detected by CFDictionaryGetValue returning IntPtr.Zero; with throwIfNotFound true
    /// the exception message names the key through cfKey.Value.
    /// </summary>
    public static uint GetUIntValue(IntPtr cfDictionary, CFString cfKey, bool throwIfNotFound = true)
    {
        if (cfDictionary != IntPtr.Zero && cfKey != null)
        {
            if ((IntPtr)cfKey != IntPtr.Zero)
            {
                IntPtr value = CoreFoundationApi.CFDictionaryGetValue(cfDictionary, (IntPtr)cfKey);
                if (value == IntPtr.Zero)
                {
                    if (throwIfNotFound)
                    {
                        throw new Exception("Dictionary key \"" + cfKey.Value + "\" not found!");
                    }
                }
                // Reads the number as a 32-bit unsigned value.
                return CoreFoundationApi.CFNumberGetUInt32Value(value);
            }
        }
        throw new ArgumentNullException();
    }

    public static long GetLongValue(IntPtr cfDictionary, CFString cfKey, bool throwIfNotFound = true)
    {
        if (cfDictionary != IntPtr.Zero)
        {
            if (cfKey != null && (IntPtr)cfKey != IntPtr.Zero)
            {
                IntPtr value = CoreFoundationApi.CFDictionaryGetValue(cfDictionary, (IntPtr)cfKey);
                if (value == IntPtr.Zero)
                {
                    if (throwIfNotFound)
                    {
                        throw new Exception("Dictionary key \"" + cfKey.Value + "\" not found!");
                    }
                }
                // The native byte size picks the reader: 8 bytes reads Int64, 4 bytes reads Int32
                // and widens it, so a stored 4-byte -1 comes back as -1L; any other size, say 2,
                // throws with that size in the message.
                long byteSize = (long)CoreFoundationApi.CFNumberGetByteSize(value);
                if (byteSize != 8)
                {
                    if (byteSize == 4)
                    {
                        return CoreFoundationApi.CFNumberGetInt32Value(value);
                    }
                    throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
                }
                return CoreFoundationApi.CFNumberGetInt64Value(value);
            }
        }
        throw new ArgumentNullException();
    }

    public static bool GetBoolValue(IntPtr cfDictionary, CFString cfKey, bool throwIfNotFound = true)
    {
        if (cfDictionary != IntPtr.Zero && cfKey != null)
        {
            if ((IntPtr)cfKey != IntPtr.Zero)
            {
                IntPtr value = CoreFoundationApi.CFDictionaryGetValue(cfDictionary, (IntPtr)cfKey);
                if (value == IntPtr.Zero)
                {
                    if (throwIfNotFound)
                    {
                        throw new Exception("Dictionary key \"" + cfKey.Value + "\" not found!");
                    }
                }
                return CoreFoundationApi.CFBooleanGetValue(value);
            }
        }
        throw new ArgumentNullException();
    }

    public static string GetStringValue(IntPtr cfDictionary, CFString cfKey, bool throwIfNotFound = true)
    {
        if (cfDictionary != IntPtr.Zero)
        {
            if (cfKey != null)
            {
                if ((IntPtr)cfKey != IntPtr.Zero)
                {
                    IntPtr value = CoreFoundationApi.CFDictionaryGetValue(cfDictionary, (IntPtr)cfKey);
                    if (value == IntPtr.Zero)
                    {
                        if (throwIfNotFound)
                        {
                            throw new Exception("Dictionary key \"" + cfKey.Value + "\" not found!");
                        }
                    }
                    // Converts the found object through CFString.ToManagedString.
                    return CFString.ToManagedString(value);
                }
            }
        }
        throw new ArgumentNullException();
    }

    public static IntPtr GetPointerValue(IntPtr cfDictionary, CFString cfKey, bool throwIfNotFound = true)
    {
        if (cfDictionary != IntPtr.Zero)
        {
            if (cfKey != null && (IntPtr)cfKey != IntPtr.Zero)
            {
                IntPtr value = CoreFoundationApi.CFDictionaryGetValue(cfDictionary, (IntPtr)cfKey);
                // Returns the found pointer itself; when throwIfNotFound is false an absent key
                // comes back as IntPtr.Zero.
                if (value == IntPtr.Zero && throwIfNotFound)
                {
                    throw new Exception("Dictionary key \"" + cfKey.Value + "\" not found!");
                }
                return value;
            }
        }
        throw new ArgumentNullException();
    }

    /// <summary>
    /// Unlike GetUIntValue, this never throws: a zero pointer or an object whose type ID is not the
    /// CFNumber type ID gives 0.
    /// </summary>
    public static uint ReadUIntNumber(IntPtr cfNumber)
    {
        if (cfNumber != IntPtr.Zero)
        {
            if ((int)CoreFoundationApi.CFGetTypeID(cfNumber) == (int)CoreFoundationApi.CFNumberGetTypeID())
            {
                return CoreFoundationApi.CFNumberGetUInt32Value(cfNumber);
            }
        }
        return 0;
    }

    public static long ReadLongNumber(IntPtr cfNumber)
    {
        if (cfNumber == IntPtr.Zero || (int)CoreFoundationApi.CFGetTypeID(cfNumber) != (int)CoreFoundationApi.CFNumberGetTypeID())
        {
            return 0;
        }
        // Reads as Int64 directly, without the byte-size check GetLongValue performs.
        return CoreFoundationApi.CFNumberGetInt64Value(cfNumber);
    }

    /// <summary>
    /// Gives false for a zero pointer or a non-boolean object, so a false result cannot tell a
    /// stored false from bad input.
    /// </summary>
    public static bool ReadBooleanValue(IntPtr cfBoolean)
    {
        if (cfBoolean == IntPtr.Zero || (int)CoreFoundationApi.CFGetTypeID(cfBoolean) != (int)CoreFoundationApi.CFBooleanGetTypeID())
        {
            return false;
        }
        return CoreFoundationApi.CFBooleanGetValue(cfBoolean);
    }

    public static string ReadStringValue(IntPtr cfString)
    {
        // The type check compares against CFString's own type ID; a mismatch or a zero pointer
        // gives an empty string.
        if (cfString == IntPtr.Zero || (int)CoreFoundationApi.CFGetTypeID(cfString) != CFString.GetTypeID())
        {
            return String.Empty;
        }
        return CFString.ToManagedString(cfString);
    }

    /// <summary>
    /// Returns null for a zero array pointer but an empty array for a native array with no
    /// elements, so callers can tell the two apart.
    /// </summary>
    public static IntPtr[] ToPointerArray(IntPtr cfArray)
    {
        if (cfArray != IntPtr.Zero)
        {
            // The count is read once to size the result; e.g. a count of 3 gives a 3-element array
            // and the loop fetches indices 0, 1 and 2 in order.
            IntPtr[] result = new IntPtr[(int)CoreFoundationApi.CFArrayGetCount(cfArray)];
            int index = 0;
            while (index < result.Length)
            {
                result[index] = CoreFoundationApi.CFArrayGetValueAtIndex(cfArray, (CFIndex)index);
                index++;
            }
            return result;
        }
        return null;
    }
}
