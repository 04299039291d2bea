using UnityEngine;
using System.Collections.Generic; // Needed for Dictionary and List

/// <summary>
/// Defines a HID element.
/// </summary>
internal sealed class IoKitHidElement {

    public const string ElementRefPtrKey = "ElementRefPtr";

    readonly Dictionary<string, object> _properties;

    readonly HidUsage _usage;

    readonly List<IoKitHidElement> _childElements;

    readonly System.IntPtr _elementRef;

    readonly bool _isAxis;
    readonly bool _unsignedMax;
    long _axisMin;
    long _axisMax;
    bool _wrapsNegative;
    readonly int _rangeSize;
    readonly uint _bitSize;

    public string UsageDescription { get { return _usage.FullDescription; } }

    public uint Cookie {
        get {
            if(!_properties.ContainsKey("ElementCookie")) return 0;
            // Unboxing throws if the stored cookie is not a boxed uint.
            return (uint)_properties["ElementCookie"];
        }
    }

    public HidUsage Usage { get { return _usage; } }

    public List<IoKitHidElement> Children { get { return _childElements; } }

    /// <summary>
    /// The element's name.
    /// </summary>
    public string Name { get { return (string)_properties["Name"]; } }

    /// <summary>
    /// Element can contain null state?
    /// </summary>
    public bool HasNullState { get { return (bool)_properties["HasNullState"]; } }

    /// <summary>
    /// Element can contain preferred state?
    /// </summary>
    public bool HasPreferredState { get { return (bool)_properties["HasPreferredState"]; } }

    /// <summary>
    /// Element is an array? Value is bitfield.
    /// </summary>
    public bool IsArray { get { return (bool)_properties["IsArray"]; } }

    /// <summary>
    /// Element's value is relative to its last value?
    /// </summary>
    public bool IsRelative { get { return (bool)_properties["IsRelative"]; } }

    /// <summary>
    /// Element's value wraps around?
    /// </summary>
    public bool IsWrapping { get { return (bool)_properties["IsWrapping"]; } }

    /// <summary>
    /// Logical element bounds.
    /// </summary>
    public long MaxValue { get { if(_isAxis || _unsignedMax) return _axisMax; return (long)_properties["Max"]; } }
    /// <summary>
    /// Repaired bounds replace the reported ones only for forced-range or unsigned-max usages; the
    /// other getters throw if the key is missing.
    /// </summary>
    public long MinValue { get { if(_isAxis || _unsignedMax) return _axisMin; return (long)_properties["Min"]; } }

    /// <summary>
    /// Physical size of this element in bits.
    /// </summary>
    public uint BitSize {  get { return (uint)_properties["ReportSize"]; } }

    public System.IntPtr ElementRef { get { return _elementRef; } }

    public bool HasFixedRange { get { return _isAxis; } }
    public bool HasUnsignedMax { get { return _unsignedMax; } }

    public IoKitHidElement(Dictionary<string, object> properties) {
        _properties = properties;

        uint usagePage = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(_properties, "UsagePage");
        uint usageId = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(_properties, "Usage");
        _usage = new HidUsage((ushort)usagePage, (ushort)usageId);

        if(properties.ContainsKey(ElementRefPtrKey)) {
            System.IntPtr elementRef = (System.IntPtr)properties[ElementRefPtrKey];
            _elementRef = elementRef;
        }
        // See if element has children and add them.
        if(_properties.ContainsKey("Elements")) {
            // Each child is built recursively through its own constructor, so nested trees are
            // wrapped in full.
            List<object> childElements = (List<object>)_properties["Elements"];
            _childElements = CreateChildren(childElements);
        } else {
            _childElements = new List<IoKitHidElement>();
        }

        // Read once here because the constructor steps below rely on it; throws if "ReportSize" is
        // missing.
        _bitSize = BitSize;
        if(_bitSize > 0 && _bitSize < 32) {
            // Holds 2^bitSize, e.g. 256 for an 8-bit element; left at 0 when the size is 0 or 32
            // and above, so a shift never overflows int.
            _rangeSize = 1 << (int)_bitSize;
        }

        // SPECIAL: Certain usages report an improperly set range. These need special treatment.
        bool unsignedMax;
        if(NeedsRangeRepair((ushort)usagePage, (ushort)usageId, out unsignedMax)) {
            // Must run after _rangeSize is set, because the repaired range is built from it.
            // _isAxis and _unsignedMax are still false while this runs, so MinValue and MaxValue
            // read the reported "Min" and "Max" here.
            FixMaxMin();
            _unsignedMax = unsignedMax;
            // Only forced-range usages get HasFixedRange; unsigned-max usages keep the repaired
            // range through HasUnsignedMax instead.
            if(!_unsignedMax) _isAxis = true;
        }
    }

    public static List<IoKitHidElement> CreateChildren(List<object> elements) {
        List<IoKitHidElement> childElements = new List<IoKitHidElement>();
        for(int i = 0; i < elements.Count; i++) {
            Dictionary<string, object> properties = (Dictionary<string, object>)elements[i];
            IoKitHidElement element = new IoKitHidElement(properties);
            childElements.Add(element);
        }
        return childElements;
    }

    public Dictionary<string, object> Properties { get { return _properties; } }

    public string Identity(string label) { return label; }
    public int AdjustWrappedValue(int value) {
        // Undoes a sign extension on elements whose range was repaired, e.g. an 8-bit value read
        // as -1 becomes 255.
        if(_wrapsNegative && value < 0) value += _rangeSize;
        return value;
    }

    /// <summary>
    /// Returns a string that describes the element and its child elements.
    /// </summary>
    public string Describe(string label, string prefix) {
        string s = string.Empty;
        s += label + ":\n";
        s += prefix + "DDHidElement:\n";
        s += prefix + "usagePage = " + _usage.UsagePage + "\n";
        s += prefix + "usage = " + _usage.UsageName + "\n";
        s += prefix + "cookie = " + Cookie + "\n";
        s += prefix + "name = " + Name + "\n";
        s += prefix + "hasNullState = " + HasNullState + "\n";
        s += prefix + "hasPreferredState = " + HasPreferredState + "\n";
        s += prefix + "isArray = " + IsArray + "\n";
        s += prefix + "isRelative = " + IsRelative + "\n";
        s += prefix + "isWrapping = " + IsWrapping + "\n";
        s += prefix + "maxValue = " + MaxValue + "\n";
        s += prefix + "minValue = " + MinValue + "\n";
        s += prefix + "elementRef = " + ElementRef + "\n";
        s += prefix + "bitSize = " + BitSize + "\n";
        // Prints 2^bitSize, not the unsignedMax flag.
        s += prefix + "unsignedMax = " + _rangeSize + "\n";
        int index = 0;
        foreach(IoKitHidElement childElement in _childElements) {
            // Children get a deeper indent so the tree structure shows in the text.
            s += childElement.Describe(prefix + "Child element [" + index + "]", prefix + "    ");
            index++;
        }
        return s;
    }

    public override string ToString() {
        string s = string.Empty;
        s += "DDHidElement:\n";
        s += "usagePage = " + _usage.UsagePage + "\n";
        s += "usage = " + _usage.UsageName + "\n";
        s += "cookie = " + Cookie + "\n";
        s += "name = " + Name + "\n";
        s += "hasNullState = " + HasNullState + "\n";
        s += "hasPreferredState = " + HasPreferredState + "\n";
        s += "isArray = " + IsArray + "\n";
        s += "isRelative = " + IsRelative + "\n";
        s += "isWrapping = " + IsWrapping + "\n";
        s += "maxValue = " + MaxValue + "\n";
        s += "minValue = " + MinValue + "\n";
        s += "elementRef = " + ElementRef + "\n";
        s += "bitSize = " + BitSize + "\n";
        s += "unsignedMax = " + _rangeSize + "\n";
        foreach(IoKitHidElement childElement in _childElements) {
            s += "\n" + childElement.ToString();
        }
        return s;
    }

    bool NeedsRangeRepair(ushort usagePage, ushort usageId, out bool unsignedMax) {
        unsignedMax = false;
        if(HidUsagePages.IsForcedRangeUsage(usagePage, usageId)) return true;
        return CheckUnsignedMax(usagePage, usageId, out unsignedMax);
    }

    bool CheckUnsignedMax(ushort usagePage, ushort usageId, out bool unsignedMax) {
        unsignedMax = false;
        // Single-bit elements never count as unsigned-max, so their reported range is kept.
        if(_bitSize <= 1) return false;
        unsignedMax = HidUsagePages.IsUnsignedMaxUsage(_usage.UsagePage, _usage.UsageId);
        return unsignedMax;
    }

    void FixMaxMin() {
        // A reversed range, or one with fewer than three values, is replaced by the full unsigned
        // span of the report size, e.g. 0..255 for 8 bits, and values are then treated as wrapped
        // negatives.
        if(MinValue > MaxValue || MaxValue - MinValue < 2) {
            if(BitSize > 1 && BitSize < 32) {
                _axisMin = 0;
                _axisMax = _rangeSize - 1;
            } else {
                _axisMin = 0;
                // Used when the size is 1 bit or 32 bits and above, where _rangeSize gives no
                // usable span.
                _axisMax = 65535;
            }
            _wrapsNegative = true;
        } else {
            _axisMin = MinValue;
            _axisMax = MaxValue;
        }
    }

    public static int CompareByUsage(IoKitHidElement x, IoKitHidElement y) {
        uint xPage = x._usage.UsagePage;
        uint xUsage = x._usage.UsageId;
        uint yPage = y._usage.UsagePage;

        // Orders by usage page first and by usage ID only when pages are equal; suitable as a
        // Comparison for List.Sort.
        if(xPage < yPage) return -1;
        if(xPage > yPage) return 1;

        uint yUsage = y._usage.UsageId;
        if(xUsage < yUsage) return -1;
        if(xUsage > yUsage) return 1;

        return 0;
    }

}
