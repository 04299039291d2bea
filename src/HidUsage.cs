// Represents the HID usage
internal sealed class HidUsage {
	private ushort m_usagePage;
	private ushort m_usageId;

	public static HidUsage Create(ushort usagePage, ushort usageId) {
		return new HidUsage(usagePage, usageId);
	}

	public HidUsage(ushort usagePage, ushort usageId) {
		m_usagePage = usagePage;
		m_usageId = usageId;
	}

	public ushort UsagePage { get { return m_usagePage; } }
	public ushort UsageId { get { return m_usageId; } }
	/// <summary>
	/// The name is looked up in HidUsageNames on every access rather than stored.
	/// </summary>
	public string UsageName { get { return HidUsageNames.Instance.GetUsageName(m_usagePage, m_usageId); } }
	/// <summary>
	/// Page 0x01 with ID 0x30 formats as the name followed by (0x1 : 0x30), using uppercase hex
	/// with no zero padding.
	/// </summary>
	public string FullDescription { get { return string.Format("{0} (0x{1:X} : 0x{2:X})", UsageName, m_usagePage, m_usageId); } }
	public string DisplayName { get { return string.Format("HID Usage: {0}", UsageName); } }

	/// <summary>
	/// Both page and ID must be equal; the name plays no part.
	/// </summary>
	public bool Matches(ushort usagePage, ushort usageId) {
		return m_usagePage == usagePage && m_usageId == usageId;
	}
}
