/*
 * Builds element dictionaries by hand, wraps them in IoKitHidElement and feeds a collection's
 * children to HidElementCollection, checking how sticks, hats and buttons are sorted. It also
 * checks how a reversed range is replaced and how a multi-bit button is classed.
 */
using System.Collections.Generic;
using Xunit;

// Element classification: dictionaries shaped as HidDeviceDescriptor.BuildElementList makes them,
// wrapped by IoKitHidElement and sorted by HidElementCollection.
public class ClassificationTests {
    /// <summary>
    /// Static and never reset, so every element made in the process gets its own cookie.
    /// </summary>
    private static uint nextCookie = 1;

    private static Dictionary<string, object> Element(uint page, uint usage, long min, long max, uint bits) {
        // Every element is absolute, non-array, non-wrapping and without a null state; page,
        // usage, cookie and bits are uint while the range is long.
        return new Dictionary<string, object> {
            { "UsagePage", page }, { "Usage", usage }, { "ElementCookie", nextCookie++ }, { "ReportSize", bits },
            { "Max", max }, { "Min", min }, { "HasNullState", false }, { "IsArray", false }, { "IsRelative", false }, { "IsWrapping", false },
        };
    }

    [Fact]
    public void SticksHatsAndButtonsAreSortedByUsage() {
        var collection = Element(1, 5, 0, 0, 0);
        // The parent is page 1 usage 5 with an empty range; its children come out of usage order,
        // 0x31 ahead of 0x30.
        collection["Elements"] = new List<object> {
            Element(1, 0x31, 0, 255, 8), Element(1, 0x30, 0, 255, 8), Element(1, 0x32, 0, 65535, 16),
            Element(1, 0x39, 0, 7, 4), Element(9, 1, 0, 1, 1),
        };
        IoKitHidElement pad = IoKitHidElement.CreateChildren(new List<object> { collection })[0];
        var stick = new HidElementCollection();
        var rejected = new List<IoKitHidElement>();
        foreach (IoKitHidElement element in pad.Children) {
            // Whatever TryAddElement refuses is kept; only the page 9 button is expected there.
            if (!stick.TryAddElement(element)) rejected.Add(element);
        }

        // X and Y take 0x30 and 0x31 though added in reverse order, 0x32 becomes the one other
        // axis, and AxisCount is 3 because the hat is counted apart.
        Assert.Equal(0x30, stick.XAxis.Usage.UsageId);
        Assert.Equal(0x31, stick.YAxis.Usage.UsageId);
        Assert.Equal(1, stick.OtherAxisCount);
        Assert.Equal(0x32, stick.GetOtherAxis(0).Usage.UsageId);
        Assert.Equal(1, stick.HatCount);
        Assert.Equal(3, stick.AxisCount);
        IoKitHidElement button = Assert.Single(rejected);
        Assert.True(HidUsagePages.IsButtonUsage(button.Usage.UsagePage, button.Usage.UsageId));
    }

    [Fact]
    public void AReversedAxisRangeIsReplacedByTheFullSpanOfItsBits() {
        // Min 255 above max 0 is replaced by the full 8-bit span 0 to 255, and a wrapped -1 comes
        // back as 255, that is 256 - 1.
        var axis = new IoKitHidElement(Element(1, 0x30, 255, 0, 8));
        Assert.True(axis.HasFixedRange);
        Assert.Equal(0, axis.MinValue);
        Assert.Equal(255, axis.MaxValue);
        Assert.Equal(255, axis.AdjustWrappedValue(-1));

        // A sound signed range is kept, and -1 stays -1.
        var sane = new IoKitHidElement(Element(1, 0x31, -127, 127, 8));
        Assert.Equal(-127, sane.MinValue);
        Assert.Equal(-1, sane.AdjustWrappedValue(-1));
    }

    [Fact]
    public void AMultiBitButtonIsPressureSensitiveAndNotAnAxis() {
        // A page 9 element with max 255 over 8 bits has an unsigned max but no fixed range and is
        // refused by the collection; a 1-bit button with max 1 has no unsigned max.
        var pressure = new IoKitHidElement(Element(9, 2, 0, 255, 8));
        Assert.True(pressure.HasUnsignedMax);
        Assert.False(pressure.HasFixedRange);
        Assert.False(new IoKitHidElement(Element(9, 3, 0, 1, 1)).HasUnsignedMax);
        Assert.False(new HidElementCollection().TryAddElement(pressure));
    }
}
