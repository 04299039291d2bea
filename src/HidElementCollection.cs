/*
 * Sorts HID elements into a first X axis, a first Y axis, a list of further axes and a list of hat
 * switches, then hands them back either one group at a time or as a single combined list. Elements
 * arrive through TryAddElement, which picks the group from the element's usage page, its usage ID
 * and whether it has a fixed range. The lists are created empty in the constructor and set to null
 * by ClearReferences, after which the counting, listing and description members can no longer be
 * used.
 */
using System.Collections.Generic;

internal sealed class HidElementCollection {
	private const ushort genericDesktopUsagePage = 0x01;
	private const ushort xUsageId = 0x30;
	private const ushort yUsageId = 0x31;

	/// <summary>
	/// Only the first fixed-range Generic Desktop X element lands here; later ones with the same
	/// usage go to otherAxes.
	/// </summary>
	private IoKitHidElement xAxis;
	private IoKitHidElement yAxis;

	private List<IoKitHidElement> otherAxes;
	private List<IoKitHidElement> hats;
	
	public HidElementCollection() {
		xAxis = null;
		yAxis = null;
		otherAxes = new List<IoKitHidElement>();
		hats = new List<IoKitHidElement>();
	}

	~HidElementCollection() {
		ClearReferences();
	}

	public void ClearReferences() {
		xAxis = null;
		yAxis = null;
		otherAxes = null;
		hats = null;
	}

	// Returns true if the element is handled, otherwise false
	public bool TryAddElement(IoKitHidElement element) {
		var elementUsage = element.Usage;
		ushort usagePage = elementUsage.UsagePage;
		// Elements on unknown pages are rejected before any grouping, so they appear in no list.
		if(!HidUsagePages.IsKnownUsagePage(usagePage)) return false; // invalid usage
		ushort usageId = elementUsage.UsageId;
		bool handled = false;

		// An element without a fixed range is kept only when its usage is an array usage, which
		// makes it a hat; anything else is rejected and the method returns false.
		if(!element.HasFixedRange) {
			if(HidUsagePages.IsArrayUsage(usagePage, usageId)) {
				hats.Add(element); // add the element to hats
				handled = true;
			}
			return handled;
		}

		// Example: two fixed-range elements with page 0x01 and usage 0x30 arrive; the first fills
		// xAxis, while the second finds the slot taken, stays unhandled and falls through to
		// otherAxes at index 0.
		if(usagePage == genericDesktopUsagePage) {
			switch(usageId) {
				case xUsageId:
					if(xAxis == null) {
						xAxis = element;
						handled = true;
					}
					break;
				case yUsageId:
					if(yAxis == null) {
						yAxis = element;
						handled = true;
					}
					break;
			}
		}

		// add the element to the other axes
		if(!handled) {
			// Any fixed-range element on a known page that was not taken as X or Y ends up here,
			// so on this path the method always returns true.
			otherAxes.Add(element);
			handled = true;
		}

		return handled;
	}

	public List<IoKitHidElement> GetAllElements() {
		// A new list is built on each call in the order X, Y, other axes, hats, so positions in it
		// shift whenever X or Y is missing.
		var elements = new List<IoKitHidElement>();
		if(xAxis != null) elements.Add(xAxis);
		if(yAxis != null) elements.Add(yAxis);

		// Add the other axes
		int otherAxesCount = otherAxes.Count;
		for(int i = 0; i < otherAxesCount; i++) {
			elements.Add(otherAxes[i]);
		}

		// Add the hats
		int hatCount = hats.Count;
		for (int i = 0; i < hatCount; i++) {
			elements.Add(hats[i]);
		}

		return elements;
	}

	// X Axis
	public IoKitHidElement XAxis { get { return xAxis; } }

	// Y Axis
	public IoKitHidElement YAxis { get { return yAxis; } }

	// Count of axes in 'otherAxes'
	public int OtherAxisCount { get { return otherAxes.Count; } }

	// Get axis from 'otherAxes'
	public IoKitHidElement GetOtherAxis(int index) {
		return otherAxes[index];
	}

	// Count all axes
	public int AxisCount { get { return (otherAxes.Count + (xAxis == null ? 0 : 1) + (yAxis == null ? 0 : 1)); } }

	// Count of elements in 'hats'
	public int HatCount { get { return hats.Count; } }

	// Get element from 'hats'
	public IoKitHidElement GetHat(int index) {
		return hats[index];
	}

	public bool HasElements {
		get {
			if(xAxis != null) return true;
			if(yAxis != null) return true;
			if(otherAxes.Count > 0) return true;
			if(hats.Count > 0) return true;
			return false;
		}
	}

	public string Describe() {
		string str = "";
		// Each entry shows the page and usage in decimal and in lowercase hex; for example, page 1
		// with usage 48 prints as usagePage = 1 (0x1) and usage = 48 (0x30).
		if(xAxis != null) str += "    X Axis:\n        usagePage = " + xAxis.Usage.UsagePage + " (0x" + xAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + xAxis.Usage.UsageId + " (0x" + xAxis.Usage.UsageId.ToString("x") + ")\n";
		if(yAxis != null) str += "    Y Axis:\n        usagePage = " + yAxis.Usage.UsagePage + " (0x" + yAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + yAxis.Usage.UsageId + " (0x" + yAxis.Usage.UsageId.ToString("x") + ")\n";
		int count = otherAxes.Count;
		for(int i = 0; i < count; i++) {
			var axis = otherAxes[i];
			if(axis != null) {
				str += "    Other Axis " + i + ":\n        usagePage = " + axis.Usage.UsagePage + " (0x" + axis.Usage.UsagePage.ToString("x") + ")\n        usage = " + axis.Usage.UsageId + " (0x" + axis.Usage.UsageId.ToString("x") + ")\n";
			}
		}
		count = hats.Count;
		for(int i = 0; i < count; i++) {
			var hat = hats[i];
			if(hat != null) {
				str += "    POV " + i + ":\n        usagePage = " + hat.Usage.UsagePage + " (0x" + hat.Usage.UsagePage.ToString("x") + ")\n        usage = " + hat.Usage.UsageId + " (0x" + hat.Usage.UsageId.ToString("x") + ")\n";
			}
		}
		return str;
	}
}
