/*
 * Models elements of a HID report and converts their raw values into usable readings. HidElement
 * records where an element sits in a report. HidAxisElement normalizes its declared logical range
 * at construction, and its Value getter sign-extends signed data and rescales it to -65535..65535.
 * HidRawAxisElement returns the raw bits unchanged, and HidHatElement turns a hat position into an
 * angle in hundredths of a degree. Callers store report data in RawValue and read Value or
 * HatAngle. Clear resets RawValue to the element's neutral value.
 */
using System;
using Rewired.Utils;

// This class describes a controller element on a HID controller

internal abstract class HidElement {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex; // the position in the raw data where this element resides
    public readonly int BitSize; // the size in bits of the value
    public readonly byte ReportId;
    public abstract void Clear();

    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}

internal class HidAxisElement : HidElement {

    public readonly bool IsSigned;
    private int zeroPoint;
    private int zeroAdjust;
    private bool useZeroAdjust;

    /// <summary>
    /// Logical minimum value.
    /// </summary>
    public readonly int LogicalMin;
    /// <summary>
    /// Logical maximum value.
    /// </summary>
    public readonly int LogicalMax;
    public readonly int NeutralValue;
    public readonly int DeltaMin;
    public readonly int DeltaMax;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;

    public uint RawValue;

    public virtual int Value {
        get {
            // Example for signed 8 bits (-128..127): zeroPoint is 127 and zeroAdjust is -256, so
            // raw 200 becomes -56. That maps to (-56 + 128) * 131070 / 255 - 65535 = -28527.
            int value = (int)RawValue;
            if(IsSigned && useZeroAdjust && value > zeroPoint) {
                value += zeroAdjust;
            }
            // A reading equal to NeutralValue returns DefaultValue (0) without being scaled.
            if(value == NeutralValue) return DefaultValue;
            return (int)Converter((float)value, (float)LogicalMin, (float)LogicalMax, (float)DeltaMin, (float)DeltaMax);
        }
    }

    private static float Converter(float input, float inputMin, float inputMax, float outputMin, float outputMax) {
        float returnValue;
        float outputRangeSize = outputMax - outputMin;
        float inputRangeSize = inputMax - inputMin;

        // A zero-width input range would divide by zero, so the lower output bound is returned
        // instead.
        if(Rewired.Utils.MathTools.Approximately(inputRangeSize, 0.0f)) { return outputMin; }

        returnValue = (input - inputMin) * outputRangeSize / inputRangeSize + outputMin;

        return returnValue;
    }

    private static int Converter(int input, int inputMin, int inputMax, int outputMin, int outputMax) {
        long returnValue; // the product sometimes overflows int
        int outputRangeSize = outputMax - outputMin;
        int inputRangeSize = inputMax - inputMin;

        if(inputRangeSize == 0) { return outputMin; }

        int scale = outputRangeSize;
        returnValue = (input - inputMin) * (long)scale / inputRangeSize + outputMin;

        return (int)returnValue;
    }

    private void SetZeroPoint()
    {
        int bitRange;

        if (BitSize > 0)
        {
            bitRange = BitSize;
            if (bitRange > 31) {
                return;
            }// trying to shift further will cause undefined result
        }
        else
        {
            return;
        } // bitSize 0 means undefined, anyways can't get zero from that

        // For 8 bits, bitMaxVal is 256, zeroPoint is 127 and zeroAdjust is -256. Value subtracts
        // 256 from raw values above 127 to recover the two's-complement sign. Widths of 0 or above
        // 31 return early and leave useZeroAdjust false.
        int bitMaxVal = 1 << bitRange;
        int halfMaxVal = bitMaxVal >> 1;
        zeroPoint = halfMaxVal - 1;
        zeroAdjust = bitMaxVal * -1;
        useZeroAdjust = true;
    }

    public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
        int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : 
        base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        IsSigned = (logicalMin < 0 || logicalMax < 0);

        // Some HIDs are wrong about their LogicalMin or LogicalMax ranges.
        if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
        {
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) { IsSigned = false; }
            if (bitSize > 1 && bitSize < 32)
            {
                const int one = 1;
                // range = 2^bitSize. Example for 8 bits unsigned: 0..255 with neutral 128, signed:
                // -128..127.
                int range = one << bitSize;
                if (IsSigned)
                {
                    NeutralValue = 0;
                    this.LogicalMin = (range >> 1) * -1;
                    this.LogicalMax = (range >> 1) - 1;
                }
                else
                {
                    NeutralValue = range >> 1;
                    this.LogicalMin = 0;
                    this.LogicalMax = range - 1;
                }
            }
            else if (IsSigned)
            {
                NeutralValue = 0;
                this.LogicalMin = (short.MinValue);
                this.LogicalMax = (short.MaxValue);
            }
            else
            {
                NeutralValue = 1 << 15;
                this.LogicalMin = (ushort.MinValue);
                this.LogicalMax = (ushort.MaxValue);
            }
        }
        else
        {
            // This is half the span, not offset by LogicalMin: 0..255 gives 127, and 10..20 gives
            // 5.
            NeutralValue = (this.LogicalMax - this.LogicalMin) / 2;
        }

        DefaultValue = 0;
        DeltaMin = -65535;
        DeltaMax = 65535;

        // Signed elements recompute NeutralValue from the constructor arguments rather than the
        // adjusted fields, overwriting the value set above. For example, -128..127 gives 128 +
        // -128 = 0.
        if (IsSigned)
        {
            SetZeroPoint();
            NeutralValue = (logicalMax + 1) + logicalMin;
        }

        // Axis buttons rest at zero with a lower output bound of 0, so a raw 0 reads as
        // DefaultValue and higher values scale up toward DeltaMax.
        if(isAxisButton) {
            this.LogicalMin = 0;
            NeutralValue = 0;
            DeltaMin = 0;
        }

        // Clear runs last so that RawValue starts from the final NeutralValue, after the
        // isAxisButton override.
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)NeutralValue;
    }
}

internal class HidRawAxisElement : HidAxisElement {
    /// <summary>
    /// Skips zero adjustment, the neutral check and scaling, and reinterprets the raw bits as int.
    /// </summary>
    public override int Value {
        get {
            return (int)RawValue;
        }
    }


    /// <summary>
    /// All-zero arguments take the fallback path of the base constructor. With no bit size and
    /// unsigned, LogicalMax becomes 65535 and NeutralValue becomes 32768, which Clear stores in
    /// RawValue.
    /// </summary>
    public HidRawAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }

}

internal class HidHatElement : HidElement {

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int NeutralValue;

    public readonly int DeltaMin;
    public readonly int DeltaMax;
    public readonly int DefaultValue;

    public readonly uint Units;
    public readonly uint UnitsExponent;

    public readonly int ReportIndex;

    /// <summary>
    /// Width in raw units of each of eight 45-degree hat positions, never less than 1.
    /// </summary>
    private readonly int stepSize;

    public uint RawValue;

    public int HatAngle {
        get {
            // Raw values outside the logical range, including the neutral value set by the
            // constructor, read as -1.
            if((long)RawValue < LogicalMin || (long)RawValue > LogicalMax)
                return (-1); // special case, no angle
            // Example for 0..7: stepSize is 1, so raw 2 gives 2 * 4500 = 9000, i.e. 90 degrees.
            // For 0..15, raw 5 becomes 5 / 2 = 2 steps, also 9000.
            int angle = (int)(((long)RawValue - LogicalMin) / stepSize * 4500L);
            // A step count of 8 or more would reach 360 degrees, which wraps to 0.
            if(angle >= 36000) angle = 0;
            return angle;
        }
    }

    public HidHatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
        int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : 
            base(reportId, usagePage, usage, dataIndex, bitSize) 
    {
        this.LogicalMin = logicalMin;
        this.LogicalMax = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;

        // Neutral sits just outside the logical range: one below LogicalMin, or one above
        // LogicalMax when that would be negative. So 0..7 gives 8, and 1..8 gives 0.
        NeutralValue = logicalMin - 1;
        if(NeutralValue < 0) NeutralValue = logicalMax + 1;

        this.DefaultValue = (-1);
        int range = logicalMax - logicalMin + 1;
        this.stepSize = Rewired.Utils.MathTools.Clamp(range / 8, 1, int.MaxValue);

        Clear();
    }

    public override void Clear() {
        RawValue = (uint)NeutralValue;
    }
}


/// <summary>
/// Wraps a handle reference in a struct field.
/// </summary>
internal struct NativeHandleHolder {
    public object Handle;
}
