/*
 * Shared declarations for the macOS input layer: P/Invoke bindings into CoreFoundation and IOKit,
 * enums and structs that mirror native force-feedback layouts, and interfaces for HID devices and
 * joysticks. JoystickElement extends IHidDevice with element counts and vibration, and reports
 * element changes to an IJoystickElementListener. EffectParameters carries raw pointers to an
 * FFEnvelope and to a type-specific block such as FFPeriodic or FFCondition, so those structs must
 * keep their field order to match the native layout.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
/// <summary>
/// Each Retain on a CoreFoundation object must be balanced by exactly one Release of the same
/// pointer, or the object leaks or is freed early.
/// </summary>
internal static class CoreFoundationInterop
{
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
	internal static extern void Release(IntPtr cfObject);
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
	internal static extern IntPtr Retain(IntPtr cfObject);
}
/// <summary>
/// JoystickElement.State reports one of these values.
/// </summary>
internal enum JoystickDeviceType
{
	Off,
	On,
	Hid,
	Native
}
/// <summary>
/// Each command is a single bit, so several can be combined with a bitwise OR.
/// </summary>
internal enum FFSendCommandFlags : uint
{
	Reset = 1u,
	StopAll = 2u,
	Pause = 4u,
	Continue = 8u,
	SetActuatorsOn = 0x10u,
	SetActuatorsOff = 0x20u
}
internal interface IForceFeedbackDevice
{
	void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
	void StopVibration();
}
/// <summary>
/// Structs are laid out sequentially by default, so reordering these fields changes what native
/// code reads.
/// </summary>
internal struct FFEnvelope
{
	public uint Size;
	public uint AttackLevel;
	public uint AttackTime;
	public uint FadeLevel;
	public uint FadeTime;
}
/// <summary>
/// Every failure code has its high bit set, so it is negative as an int, while Ok and False stay
/// non-negative.
/// </summary>
internal enum FFResult
{
	Ok = 0,
	False = 1,
	/// <summary>
	/// unchecked is required because the uint literal is above int.MaxValue; without it the cast
	/// does not compile.
	/// </summary>
	Unexpected = unchecked((int)0x8000FFFFu),
	NotImplemented = unchecked((int)0x80000001u),
	OutOfMemory = unchecked((int)0x80000002u),
	InvalidArgument = unchecked((int)0x80000003u),
	NoInterface = unchecked((int)0x80000004u),
	InvalidPointer = unchecked((int)0x80000005u),
	InvalidHandle = unchecked((int)0x80000006u),
	Abort = unchecked((int)0x80000007u),
	Fail = unchecked((int)0x80000008u),
	AccessDenied = unchecked((int)0x80000009u)
}
internal enum FFPropertyId : uint
{
	Gain = 1u,
	AutoCenter = 3u
}
internal delegate void DetachedCallback();
internal static class HidConstants
{
	/// <summary>
	/// The four bytes are private and never read here; they only fill four bytes inside the
	/// DeviceCapabilities layout.
	/// </summary>
	internal struct VersionNumber
	{
		private byte majorRevision;

		private byte minorAndBugRevision;

		private byte stage;

		private byte nonReleaseRevision;
	}

	/// <summary>
	/// Zero, for use as the masterPort argument of IOServiceGetMatchingServices.
	/// </summary>
	public const uint MasterPortDefault = 0u;
}
/// <summary>
/// Identity properties come alongside an update cycle (Update, then UpdateFinished) and a listening
/// switch (StartListening and StopListening).
/// </summary>
internal interface IHidDevice
{
	uint Id { get; }

	DeviceConnectionType ConnectionType { get; }

	string ProductName { get; }

	string ManufacturerName { get; }

	int VendorId { get; }

	int ProductId { get; }

	Guid ProductGuid { get; }

	Guid InstanceGuid { get; }

	HIDDeviceDriver Driver { get; }

	Controller.Extension Extension { get; }

	string SerialNumber { get; }

	string DevicePath { get; }

	long LocationId { get; }

	ushort UsagePage { get; }

	ushort Usage { get; }

	long VersionNumber { get; }

	void Update();

	void Update(UpdateLoopType updateLoop);

	void UpdateFinished();

	void StartListening();

	void StopListening();

	void Dispose();
}
internal enum FFDeviceSubType : uint
{
	Kinesthetic = 1u,
	Vibration = 2u
}
internal enum ControllerKind
{
	Unknown = 0,
	GamePad = 1,
	StreamingGamePad = 2
}
/// <summary>
/// The coefficients and offset are signed, while the saturations are unsigned.
/// </summary>
internal struct FFCondition
{
	public int Offset;

	public int PositiveCoefficient;

	public int NegativeCoefficient;

	public uint PositiveSaturation;

	public uint NegativeSaturation;

	public int DeadBand;
}
internal enum RotationDirection
{
	CounterClockwise = -1,
	None = 0,
	Clockwise = 1
}
internal struct NativeExtent
{
	public int Start;

	public int End;
}
internal enum ValueSource : uint
{
	Default = 0u,
	Primary = 1u,
	Secondary = 2u
}
internal enum EffectStartFlags : uint
{
	Solo = 1u,
	/// <summary>
	/// NoDownload is the high bit, the same value as FFEffectParameterFlags.NoDownload.
	/// </summary>
	NoDownload = 2147483648u
}
internal struct FFConstantForce
{
	public int Magnitude;
}
/// <summary>
/// ForceData is copied as a raw address, so the sample buffer it points to must stay valid while
/// native code reads it.
/// </summary>
internal struct FFCustomForce
{
	public uint ChannelCount;

	public uint SamplePeriod;

	public uint SampleCount;

	public IntPtr ForceData;
}
internal struct FFPeriodic
{
	public uint Magnitude;

	public int Offset;

	public uint Phase;

	public uint Period;
}
internal enum FFCooperativeFlags : uint
{
	Exclusive = 1u,
	NonExclusive = 2u,
	Foreground = 4u,
	Background = 8u
}
/// <summary>
/// TypeSpecificParamsSize must match the struct that TypeSpecificParams points at: 4 bytes for
/// FFConstantForce, 16 for FFPeriodic (four 4-byte fields) and 24 for FFCondition.
/// </summary>
internal struct EffectParameters
{
	public uint Size;

	public uint Flags;

	public uint Duration;

	public uint SamplePeriod;

	public uint Gain;

	public uint TriggerButton;

	public uint TriggerRepeatInterval;

	public uint AxisCount;

	public IntPtr Axes;

	public IntPtr Direction;

	public IntPtr Envelope;

	public uint TypeSpecificParamsSize;

	public IntPtr TypeSpecificParams;

	public uint StartDelay;
}
internal struct DeviceCapabilities
{
	public HidConstants.VersionNumber SpecVersion;

	public FFEffectTypeFlags SupportedEffects;

	public FFEffectTypeFlags EmulatedEffects;

	public FFDeviceSubType SubType;

	public uint AxisCount;

	/// <summary>
	/// Axes always takes exactly 32 bytes inline in the native layout, whatever AxisCount holds.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
	public byte[] Axes;

	public uint StorageCapacity;

	public uint PlaybackCapacity;

	public HidConstants.VersionNumber FirmwareVersion;

	public HidConstants.VersionNumber HardwareVersion;

	public HidConstants.VersionNumber DriverVersion;
}
/// <summary>
/// There are twelve effect types, one bit each, from 0x1 to 0x800, so a mask can hold any mix of
/// them.
/// </summary>
internal enum FFEffectTypeFlags : uint
{
	ConstantForce = 1u,
	RampForce = 2u,
	Square = 4u,
	Sine = 8u,
	Triangle = 0x10u,
	SawtoothUp = 0x20u,
	SawtoothDown = 0x40u,
	Spring = 0x80u,
	Damper = 0x100u,
	Inertia = 0x200u,
	Friction = 0x400u,
	CustomForce = 0x800u
}
/// <summary>
/// The element type is a plain int here.
/// </summary>
internal delegate void ElementChangedCallback(JoystickElement joystick, int elementType, int stickIndex, int elementIndex, int value);
internal interface IPollableDevice : IDisposable
{
	int MotorCount { get; }

	void Update();
}
/// <summary>
/// AllParams is the OR of the ten flags from Duration to StartDelay: 1+2+4+...+512 = 1023 = 0x3FF.
/// All sets every bit, so it also includes Start, NoRestart and NoDownload.
/// </summary>
internal enum FFEffectParameterFlags : uint
{
	Duration = 1u,
	SamplePeriod = 2u,
	Gain = 4u,
	TriggerButton = 8u,
	TriggerRepeatInterval = 0x10u,
	Axes = 0x20u,
	Direction = 0x40u,
	Envelope = 0x80u,
	TypeSpecificParams = 0x100u,
	StartDelay = 0x200u,
	AllParams = 0x3FFu,
	Start = 0x20000000u,
	NoRestart = 0x40000000u,
	NoDownload = 0x80000000u,
	All = uint.MaxValue
}
internal enum FFCoordinateSystemFlags : uint
{
	Cartesian = 0x10u,
	Polar = 0x20u,
	Spherical = 0x40u
}
/// <summary>
/// Most states come as on/off pairs in adjacent bits. DeviceLost sits alone in the high bit.
/// </summary>
internal enum FFStateFlags : uint
{
	Empty = 1u,
	Stopped = 2u,
	Paused = 4u,
	ActuatorsOn = 0x10u,
	ActuatorsOff = 0x20u,
	PowerOn = 0x40u,
	PowerOff = 0x80u,
	SafetySwitchOn = 0x100u,
	SafetySwitchOff = 0x200u,
	UserSwitchOn = 0x400u,
	UserSwitchOff = 0x800u,
	DeviceLost = 0x80000000u
}
internal delegate void AttachedCallback();
/// <summary>
/// On this scale One equals MaxValue, 65536, so a level of 0.5 is 32768 and -1.0 is MinValue.
/// </summary>
internal static class FixedPointConstants
{
	public const int MinValue = -65536;

	public const int MaxValue = 65536;

	public const int Zero = 0;

	public const int One = 65536;

	public const uint None = 0u;
}
/// <summary>
/// X and Y axes each have their own callback, while other axes are told apart by axisIndex. Button
/// callbacks carry no stick index.
/// </summary>
internal interface IJoystickElementListener
{
	void ElementValueChanged_XAxis(JoystickElement joystick, int stickIndex, int value);

	void ElementValueChanged_YAxis(JoystickElement joystick, int stickIndex, int value);

	void ElementValueChanged_OtherAxis(JoystickElement joystick, int stickIndex, int axisIndex, int value);

	void ElementValueChanged_Pov(JoystickElement joystick, int stickIndex, int povIndex, int value);

	void ElementValueChanged_Button(JoystickElement joystick, int buttonIndex, int value);
}
/// <summary>
/// SetVibration and StopVibration have the same signatures as IForceFeedbackDevice, but this
/// interface does not inherit it.
/// </summary>
internal interface JoystickElement : IHidDevice
{
	int JoystickId { get; }

	JoystickDeviceType State { get; }

	InputSource Source { get; }

	int AxisCount { get; }

	int ButtonCount { get; }

	int PovCount { get; }

	bool SupportsVibration { get; }

	int MotorCount { get; }

	string Identifier { get; }

	void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);

	void StopVibration();

	void SetElementChangedDelegate(IJoystickElementListener listener);

	void UpdateValueOfAllElements();
}
internal interface INativeHandleOwner
{
	IntPtr NativeHandle { get; }
}
internal static class IOKitNative
{
	/// <summary>
	/// Each DllImport repeats this path as a literal, so changing the constant alone does not
	/// change which library is bound.
	/// </summary>
	public const string LibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectRetain")]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRetain([In] uint obj);

	/// <summary>
	/// Every object handed out by IOIteratorNext or IOServiceGetMatchingServices needs one
	/// IOObjectRelease.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectRelease")]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRelease([In] uint obj);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOServiceMatching")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPStr)] string c_StringName);

	/// <summary>
	/// The matching dictionary is consumed by this call, so it must not be released with CFRelease
	/// afterwards.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOServiceGetMatchingServices")]
	[CustomObfuscation(rename = false)]
	public static extern int IOServiceGetMatchingServices([In] uint masterPort, [In] IntPtr matching, out uint existing);

	/// <summary>
	/// Returns 0 once the iterator has no more objects, which ends an enumeration loop.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOIteratorNext")]
	[CustomObfuscation(rename = false)]
	public static extern uint IOIteratorNext(uint iterator);

	/// <summary>
	/// Follows the CoreFoundation Create rule: the caller owns a non-zero result and must free it
	/// with CoreFoundationInterop.Release.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IORegistryEntryCreateCFProperty")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IORegistryEntryCreateCFProperties")]
	[CustomObfuscation(rename = false)]
	public static extern int IORegistryEntryCreateCFProperties(uint entry, out IntPtr properties, IntPtr allocator, uint options);

	/// <summary>
	/// These retain-count queries only report counts and do not change them.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectGetKernelRetainCount")]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetKernelRetainCount(uint @object);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectGetUserRetainCount")]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetUserRetainCount(uint @object);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectGetRetainCount")]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetRetainCount(uint @object);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOObjectConformsTo")]
	[CustomObfuscation(rename = false)]
	public static extern bool IOObjectConformsTo(uint @object, [MarshalAs(UnmanagedType.LPStr)] string className);
}
/// <summary>
/// The sixteen bytes are passed in order, byte0 to byte15. The returned UUID is a constant object
/// and is not released.
/// </summary>
internal static class CoreFoundationUuid
{
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFUUIDGetConstantUUIDWithBytes")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFUUIDGetConstantUUIDWithBytes(IntPtr alloc, byte byte0, byte byte1, byte byte2, byte byte3, byte byte4, byte byte5, byte byte6, byte byte7, byte byte8, byte byte9, byte byte10, byte byte11, byte byte12, byte byte13, byte byte14, byte byte15);
}
