/*
 * Gathers fixed numbers and UUID lookups in one static class. UInt32 constants cover small sizes,
 * powers of ten and a contiguous run of codes from 0x30 to 0x4F. Int32 constants repeat some small
 * values and list negative error codes. Twelve properties build UUID references from fixed
 * sixteen-byte sequences through CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes. Three helpers
 * compute offsets: two step by four bytes from 24 or 32, and one adds to the 0x30 base.
 */
using System;

internal static class NativeConstants {
    /// <summary>
    /// Equals 4294967295; adding one wraps to Zero in unchecked code.
    /// </summary>
    public const UInt32 MaxUInt32 = UInt32.MaxValue;
    /// <summary>
    /// Hundred, TenThousand and OneMillion are 100, 10000 and 1000000 in hex, each a hundred times
    /// the one before.
    /// </summary>
    public const UInt32 Hundred = 0x00000064;
    public const UInt32 TenThousand = 0x00002710;
    public const UInt32 OneMillion = 0x000f4240;
    public const UInt32 Two = 0x00000002;
    public const UInt32 Zero = 0x00000000;
    public const UInt32 Four = 0x00000004;
    public const UInt32 Eight = 0x00000008;
    public const UInt32 Twelve = 0x0000000c;
    public const UInt32 Sixteen = 0x00000010;
    public const UInt32 Twenty = 0x00000014;
    /// <summary>
    /// CodeBase is 48 and each CodeN equals N, so Code49 through Code79 is contiguous;
    /// OffsetFromBase(7) = 0x37 = Code55.
    /// </summary>
    public const UInt32 CodeBase = 0x00000030;
    public const UInt32 Code49 = 0x00000031;
    public const UInt32 Code50 = 0x00000032;
    public const UInt32 Code51 = 0x00000033;
    public const UInt32 Code52 = 0x00000034;
    public const UInt32 Code53 = 0x00000035;
    public const UInt32 Code54 = 0x00000036;
    public const UInt32 Code55 = 0x00000037;
    public const UInt32 Code56 = 0x00000038;
    public const UInt32 Code57 = 0x00000039;
    public const UInt32 Code58 = 0x0000003a;
    public const UInt32 Code59 = 0x0000003b;
    public const UInt32 Code60 = 0x0000003c;
    public const UInt32 Code61 = 0x0000003d;
    public const UInt32 Code62 = 0x0000003e;
    public const UInt32 Code63 = 0x0000003f;
    public const UInt32 Code64 = 0x00000040;
    public const UInt32 Code65 = 0x00000041;
    public const UInt32 Code66 = 0x00000042;
    public const UInt32 Code67 = 0x00000043;
    public const UInt32 Code68 = 0x00000044;
    public const UInt32 Code69 = 0x00000045;
    public const UInt32 Code70 = 0x00000046;
    public const UInt32 Code71 = 0x00000047;
    public const UInt32 Code72 = 0x00000048;
    public const UInt32 Code73 = 0x00000049;
    public const UInt32 Code74 = 0x0000004a;
    public const UInt32 Code75 = 0x0000004b;
    public const UInt32 Code76 = 0x0000004c;
    public const UInt32 Code77 = 0x0000004d;
    public const UInt32 Code78 = 0x0000004e;
    public const UInt32 Code79 = 0x0000004f;
    /// <summary>
    /// SignedZero, SignedFour, SignedEight and SignedTwelve match Zero, Four, Eight and Twelve as
    /// Int32; SignedOne and SignedThree have no unsigned twin here.
    /// </summary>
    public const Int32 SignedZero = 0;
    public const Int32 SignedOne = 1;
    public const Int32 SignedThree = 3;
    public const Int32 SignedFour = 4;
    public const Int32 SignedEight = 8;
    public const Int32 SignedTwelve = 12;
    /// <summary>
    /// The numbering does not follow value order (ErrorCode6 is the smallest); compare these
    /// against signed results, since a UInt32 with the same bits does not equal them without a
    /// cast.
    /// </summary>
    public const Int32 ErrorCode1 = -2147221164;
    public const Int32 ErrorCode2 = -2147483645;
    public const Int32 ErrorCode3 = -2147483644;
    public const Int32 ErrorCode4 = -2147483640;
    public const Int32 ErrorCode5 = -2147483646;
    public const Int32 ErrorCode6 = -2147483647;
    public const Int32 ErrorCode7 = -2147483638;
    /// <summary>
    /// ErrorCode8 through ErrorCode14 climb from -2147220991, skipping one value after ErrorCode11
    /// and one after ErrorCode12.
    /// </summary>
    public const Int32 ErrorCode8 = -2147220991;
    public const Int32 ErrorCode9 = -2147220990;
    public const Int32 ErrorCode10 = -2147220989;
    public const Int32 ErrorCode11 = -2147220988;
    public const Int32 ErrorCode12 = -2147220986;
    public const Int32 ErrorCode13 = -2147220984;
    public const Int32 ErrorCode14 = -2147220983;
    /// <summary>
    /// ErrorCode15 through ErrorCode22 are eight consecutive values, so ErrorCode15 + k equals
    /// ErrorCode(15 + k) for k from 0 to 7.
    /// </summary>
    public const Int32 ErrorCode15 = -2147220736;
    public const Int32 ErrorCode16 = -2147220735;
    public const Int32 ErrorCode17 = -2147220734;
    public const Int32 ErrorCode18 = -2147220733;
    public const Int32 ErrorCode19 = -2147220732;
    public const Int32 ErrorCode20 = -2147220731;
    public const Int32 ErrorCode21 = -2147220730;
    public const Int32 ErrorCode22 = -2147220729;
    /// <summary>
    /// Each UUID property calls CFUUIDGetConstantUUIDWithBytes again on every read, with
    /// IntPtr.Zero first and sixteen bytes after; nothing is cached here, and the IntPtr is
    /// returned as is.
    /// </summary>
    public static IntPtr ConstantForceEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x60, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    /// <summary>
    /// The twelve effect type identifiers, in the order of FFEffectTypeFlags, differ only in the
    /// fourth byte, which counts up from 0x60 to 0x6B.
    /// </summary>
    public static IntPtr RampForceEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x61, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr SquareEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x62, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr SineEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x63, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr TriangleEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x64, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr SawtoothUpEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x65, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr SawtoothDownEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x66, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr SpringEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x67, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr DamperEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x68, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr InertiaEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x69, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr FrictionEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x6A, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    public static IntPtr CustomForceEffectUuid { get { return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(
        IntPtr.Zero, 0xE5, 0x59, 0xC4, 0x6B, 0xC5, 0xCD, 0x11,
        0xD6, 0x8A, 0x1C, 0x00, 0x03, 0x93, 0x53, 0xBD,
        0x00); } }
    /// <summary>
    /// Returns 24 + 4a, so EntryOffset24(2) = 32, which equals EntryOffset32(0); in unchecked code
    /// a = 1073741818 wraps the sum past UInt32.MaxValue to 0.
    /// </summary>
    public static UInt32 EntryOffset24(UInt32 a) {
        return (UInt32)(24 + (a * 4));
    }

    /// <summary>
    /// Same four-byte stride starting at 32, so the result is eight above EntryOffset24 for the
    /// same a, barring wrap; EntryOffset32(1) = 36.
    /// </summary>
    public static UInt32 EntryOffset32(UInt32 a) {
        return (UInt32)(32 + (a * 4));
    }

    /// <summary>
    /// There is no bounds check: only a from 1 to 31 lands on a named CodeN, and a = 0 gives
    /// CodeBase.
    /// </summary>
    public static UInt32 OffsetFromBase(UInt32 a) {
        return (UInt32)(0x00000030 + a);
    }
}
