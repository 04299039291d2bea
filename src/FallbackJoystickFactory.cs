/*
 * Wraps one IOKit HID device as a joystick with sticks, buttons and optional vibration. Create
 * runs the constructor, which picks one logical device from the top-level collections, sorts its
 * leaf elements into stick collections and buttons, and subscribes to the device's value queue.
 * OnQueueValues then matches each queued value to an element by cookie and reports it, scaled, to
 * the listener set by SetElementChangedDelegate. That listener must be set before values arrive or
 * UpdateValueOfAllElements is called, because the constructor leaves it null.
 */
using System;
using System.Collections.Generic;

internal sealed class FallbackJoystickFactory : HidDevice, IDisposable, IHidDevice, JoystickElement
{
private const uint UsagePageGenericDesktop = 1;
private const uint UsagePointer = 1;
private const uint UsageJoystick = 4;
private const uint UsageGamePad = 5;
private const uint UsageMultiAxisController = 8;

/// <summary>
/// One entry per nesting level of the chosen logical device that yielded at least one stick
/// element.
/// </summary>
private List<HidElementCollection>            sticks;
private List<IoKitHidElement>            buttons;
/// <summary>
/// Each entry is a one-element list holding a matching top-level collection.
/// IoKitDevice.LogicalDeviceIndex selects one entry.
/// </summary>
private List<List<IoKitHidElement>> logicalDevices;
private IJoystickElementListener             elementListener;
private IPollableDevice                 forceFeedbackDevice;
private bool isDisposed;
/// <summary>
/// Any failure during parsing logs a warning, disposes the half-built object and rethrows, so
/// Create returns null. Force feedback is set up only after parsing succeeds.
/// </summary>
private FallbackJoystickFactory(IoKitHidDevice hidDevice) : base(hidDevice)
{
try
{
buttons = new List<IoKitHidElement>();
sticks = new List<HidElementCollection>();
logicalDevices = new List<List<IoKitHidElement>>();
FindLogicalDevices();
int numLogDevices = logicalDevices.Count;
// No gamepad, joystick or multi-axis collection was found, so the device is not supported.
if(numLogDevices == 0) throw new Exception();
if(IoKitDevice.LogicalDeviceIndex >= numLogDevices)
{
throw new System.ArgumentOutOfRangeException("logicalDeviceNumber");
}
ParseElements(logicalDevices[IoKitDevice.LogicalDeviceIndex]);
// Sorting by usage makes a button's index follow its usage order rather than its report order, so
// indices stay stable for listeners.
buttons.Sort(IoKitHidElement.CompareByUsage);
// The order is the same as CollectAllElements: all stick elements first, then the sorted buttons.
IoKitDevice.SetOutputElements(CollectAllElements());
IoKitDevice.QueueValuesAvailable += OnQueueValues;

} 
catch
{
Rewired.Logger.LogWarning("Error creating HID joystick!");
Dispose();
throw;
}
elementListener = null;
InitializeForceFeedback();
}
public int LogicalDeviceCount { get {
return logicalDevices.Count;
}
}
public List<IoKitHidElement> Buttons { get {
return buttons;
}
}
public int StickCount { get {
return sticks.Count;
}
}
public HidElementCollection GetStick(int index)
{
if((index < 0) || (index >= sticks.Count)) return null;
return sticks[index];
}
public void OnDeviceConnectionChanged(HidQueue queue)
{
}
private void FindLogicalDevices()
{
var topLevelLogElements = IoKitDevice.Elements;
// With no top-level elements, the empty list itself becomes the single logical device.
// LogicalDeviceCount is then 1 and parsing finds nothing, so HasValidElements makes Create reject
// it.
if(topLevelLogElements.Count == 0)
{
logicalDevices.Add(topLevelLogElements);
return;
}
int logElementIndex = 0;
while(logElementIndex < topLevelLogElements.Count)
{
var currElement = topLevelLogElements[logElementIndex];
uint usagePage = currElement.Usage.UsagePage;
uint usage = currElement.Usage.UsageId;
// Only Generic Desktop collections with the GamePad, Joystick or Multi-axis Controller usage
// count. Other top-level collections are skipped.
if((usagePage == UsagePageGenericDesktop) && ((usage == UsageGamePad) || (usage == UsageJoystick) || (usage == UsageMultiAxisController)))
{
List<IoKitHidElement> devices = new List<IoKitHidElement>();
devices.Add(currElement);
logicalDevices.Add(devices);
}
++logElementIndex;
}
}
/// <summary>
/// Recursive. An element with children is not added itself; its children are parsed with a fresh
/// stick. A nested collection therefore produces its own stick rather than extending the parent's.
/// </summary>
private void ParseElements(List<IoKitHidElement> elements)
{
HidElementCollection stick = new HidElementCollection();
bool extractedDeviceInfo = false;
int currLogElementIndex = 0;
while(currLogElementIndex < elements.Count)
{
IoKitHidElement currReportElement = elements[currLogElementIndex];
uint usagePage = currReportElement.Usage.UsagePage;
uint usage = currReportElement.Usage.UsageId;
List<IoKitHidElement> children = currReportElement.Children;
if(children.Count > 0) ParseElements(children);
else if((usagePage != UsagePageGenericDesktop) || (usage != UsagePointer))
{
if(stick.TryAddElement(currReportElement)) extractedDeviceInfo = true;
else if(HidUsagePages.IsButtonUsage((ushort)usagePage, (ushort)usage)) buttons.Add(currReportElement);
}
++currLogElementIndex;
}
// A stick that accepted nothing is discarded, so every entry in sticks has at least one element.
if(extractedDeviceInfo) sticks.Add(stick);
}
/// <summary>
/// Each native call is treated as succeeding when it returns zero. Vibration is only enabled for
/// devices conforming to one of the two Xbox 360 driver classes and reporting a nonzero axis
/// (motor) count. Other force-feedback devices end with isError, which releases the native
/// reference.
/// </summary>
private void InitializeForceFeedback()
{
DeviceCapabilities capabilities = default(DeviceCapabilities);
System.IntPtr ffDeviceRef = System.IntPtr.Zero;
bool isError = false;
try
{
if(ForceFeedbackNative.FFIsForceFeedback(IoKitDevice.DeviceService) == 0)
{
if(ForceFeedbackNative.FFCreateDevice(IoKitDevice.DeviceService, ref ffDeviceRef) == 0)
{
if(ffDeviceRef == System.IntPtr.Zero) throw new Exception("ffDeviceRef was null!");
if(ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(ffDeviceRef, out capabilities) == 0)
{
if(IOKitNative.IOObjectConformsTo(IoKitDevice.DeviceService, "Xbox360ControllerClass") || IOKitNative.IOObjectConformsTo(IoKitDevice.DeviceService, "Wireless360Controller"))
{
if(capabilities.AxisCount == 0)
{
Rewired.Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
}
else
{
// ffDeviceRef is passed on here and is not released by this method when no error follows.
forceFeedbackDevice = new HidVibrationDevice(ffDeviceRef, capabilities);
}
}
if(forceFeedbackDevice == null) isError = true;
}
else
{
isError = true;
}
}
else { isError = true; }
}
}
catch(Exception)
{
isError = true;
}
if(isError)
{
if(forceFeedbackDevice != null)
{
forceFeedbackDevice.Dispose();
forceFeedbackDevice = null;
return;
}
// Releases a native reference that was created but not handed to a vibration device. A failure
// while releasing is swallowed.
if(ffDeviceRef != System.IntPtr.Zero)
{
try
{
ForceFeedbackNative.FFReleaseDevice(ffDeviceRef);
}
catch { /* ignored */}
finally { ffDeviceRef = System.IntPtr.Zero; }
}
}
}
/// <summary>
/// Maps [MinValue, MaxValue] linearly onto [-65536, 65536], or [0, 65536] when positiveRange is
/// set. Example: Min 0, Max 255, value 128, signed gives 128*131072/255 = 65793, minus 65536 = 257.
/// A value of 255 gives 65536.
/// </summary>
private int ScaleAxisValue(IoKitHidElement element, int value, bool positiveRange)
{
value = element.AdjustWrappedValue(value);
int outputMin, outputMax;
if(positiveRange)
{
outputMin = 0;
outputMax = 65536;
}
else
{
outputMin = -65536;
outputMax = 65536;
}
int dOutput = outputMax - outputMin;
long dValue = element.MaxValue - element.MinValue;
return (int)(((value - element.MinValue) * dOutput) / dValue) + outputMin;
}
/// <summary>
/// Divides the circle into (max-min+1) equal steps in hundredths of a degree. Example: min 0, max 7
/// gives 36000/8 = 4500 per step, so value 2 is 9000 (90°). The out-of-range value 8, often the
/// centred state, gives -1.
/// </summary>
private int GetHatAngle(IoKitHidElement hatswitch, int value)
{
int max = (int)hatswitch.MaxValue, min = (int)hatswitch.MinValue;
if((value >= min) && (value <= max))
return (360 * 100) / ((max - min) + 1) * (value - min); // Return angle in hundredths of a degree
else return -1; // no direction
}
/// <summary>
/// The Find methods do a linear search by cookie across sticks in order. They return the first
/// match, with stick and element indices for the listener.
/// </summary>
private bool FindXAxis(out int stickIndex, out IoKitHidElement element, uint cookie)
{
stickIndex = 0;
element = null;
for(int i = 0; i < sticks.Count; i++)
{
IoKitHidElement xAxis = sticks[i].XAxis;
if((xAxis != null) && (xAxis.Cookie == cookie))
{
stickIndex = i;
element = xAxis;
return true;
}
}
return false;
}
private bool FindYAxis(out int stickIndex, out IoKitHidElement element, uint cookie)
{
stickIndex = 0;
element = null;
for(int i = 0; i < sticks.Count; i++)
{
var yAxis = sticks[i].YAxis;
if((yAxis != null) && (yAxis.Cookie == cookie))
{
stickIndex = i;
element = yAxis;
return true;
}
}
return false;
}
private bool FindAxis(out int stickIndex, out int elementIndex, out IoKitHidElement element, uint cookie)
{
stickIndex = 0;
elementIndex = 0;
element = null;
for(int i = 0; i < sticks.Count; ++i)
{
var stick = sticks[i];
for(int j = 0; j < stick.OtherAxisCount; ++j)
{
IoKitHidElement axis = stick.GetOtherAxis(j);
if(axis != null)
{
if(axis.Cookie == cookie)
{
stickIndex = i;
elementIndex = j;
element = axis;
return true;
}
}
}
}
return false;
}
private bool FindHatswitch(out int stickIndex, out int elementIndex, out IoKitHidElement element, uint cookie)
{
stickIndex = 0;
elementIndex = 0;
element = null;
for(int i = 0; i < sticks.Count; ++i)
{
var stick = sticks[i];
for(int j = 0; j < stick.HatCount; ++j)
{
IoKitHidElement hatswitch = stick.GetHat(j);
if((hatswitch != null) && (hatswitch.Cookie == cookie))
{
stickIndex = i;
elementIndex = j;
element = hatswitch;
return true;
}
}
}
return false;
}
/// <summary>
/// Gathers every element of every stick, then the buttons, for SetOutputElements.
/// </summary>
private List<IoKitHidElement> CollectAllElements()
{
List<IoKitHidElement> output = new List<IoKitHidElement>();
for(int i = 0; i < sticks.Count; ++i)
{
output.AddRange(sticks[i].GetAllElements());
}
output.AddRange(buttons); // Add the buttons
return output;
}
/// <summary>
/// Builds a readable text dump: the device's own description, then each stick, then each button's
/// usage page, usage and cookie in hex and decimal.
/// </summary>
private string GetDeviceDescription()
{
string output = (IoKitDevice != null) ? IoKitDevice.GetDeviceDescription() : string.Empty;
output += "Stick Count = " + StickCount + "\n";
for(int i = 0; i < sticks.Count; ++i)
{
output += "Stick " + i + ":\n";
output += sticks[i].Describe();
}
output += "Button Count = " + ButtonCount + "\n";
for(int i = 0; i < buttons.Count; i++)
{
output += "Button " + i + "\n";
output += "    usagePage = " + buttons[i].Usage.UsagePage + " (0x" + buttons[i].Usage.UsagePage.ToString("x") + ")\n";
output += "    usage = " + buttons[i].Usage.UsageId + " (0x" + buttons[i].Usage.UsageId.ToString("x") + ")\n";
output += "    cookie = " + buttons[i].Cookie + "\n";
}
return output;
}
/// <summary>
/// True only if the base agrees, the object is not disposed, and at least one stick has elements or
/// one button exists. Create uses this to reject unsupported devices.
/// </summary>
public override bool HasValidElements
{
get
{
if(!base.HasValidElements) return false;
if(isDisposed) return false;
if(sticks != null)
{
for(int i = 0; i < sticks.Count; i++)
{
if((sticks[i] != null) && sticks[i].HasElements)
{
return true;
}
}
}
if(buttons != null)
{
for(int i = 0; i < buttons.Count; i++)
{
if(buttons[i] != null)
{
return true;
}
}
}
return false;
}
}
/// <summary>
/// Two devices match only if the base comparison passes, both are this type and they have the same
/// number of sticks.
/// </summary>
public override bool Matches(HidDevice other, bool useSerialNumber)
{
if(!base.Matches(other, useSerialNumber)) return false;
FallbackJoystickFactory otherJoystick = other as FallbackJoystickFactory;
if(otherJoystick == null) return false;
if(StickCount != otherJoystick.StickCount) return false;
return true;
}
public override void SetElementChangedDelegate(IJoystickElementListener listener)
{
elementListener = listener;
}
/// <summary>
/// Polls every element once and reports current values with the same scaling and indices as
/// OnQueueValues: buttons raw, axes signed-scaled, hats as angles.
/// </summary>
public override void UpdateValueOfAllElements()
{
for(int i = 0; i < buttons.Count; i++)
{
int value = IoKitDevice.ReadElementValue(buttons[i]);
elementListener.ElementValueChanged_Button(this, i, value);
}
for(int stickIndex = 0; stickIndex < sticks.Count; ++stickIndex)
{
var stick = sticks[stickIndex];
if(stick.XAxis != null)
{
IoKitHidElement element = stick.XAxis;
int value = ScaleAxisValue(element, IoKitDevice.ReadElementValue(element), false);
elementListener.ElementValueChanged_XAxis(this, stickIndex, value);
}
if(stick.YAxis != null)
{
IoKitHidElement element = stick.YAxis;
int value = ScaleAxisValue(element, IoKitDevice.ReadElementValue(element), false);
elementListener.ElementValueChanged_YAxis(this, stickIndex, value);
}
for(int axisIndex = 0; axisIndex < stick.OtherAxisCount; ++axisIndex)
{
IoKitHidElement axis = stick.GetOtherAxis(axisIndex);
int axisValue = ScaleAxisValue(axis, IoKitDevice.ReadElementValue(axis), false);
elementListener.ElementValueChanged_OtherAxis(this, stickIndex, axisIndex, axisValue);
}
for(int j = 0; j < stick.HatCount; ++j)
{
IoKitHidElement hatswitch = stick.GetHat(j);
int hatswitchValue = GetHatAngle(hatswitch, IoKitDevice.ReadElementValue(hatswitch));
elementListener.ElementValueChanged_Pov(this, stickIndex, j, hatswitchValue);
}
}
}
public override bool IsButtonPressureSensitive(int index)
{
if((index < 0) || (index >= ButtonCount)) return false;
// Buttons with an unsigned maximum report analog values; OnQueueValues scales them to 0..65536.
return Buttons[index].HasUnsignedMax;
}
public override void Update(Rewired.UpdateLoopType updateLoop)
{
// Base update runs first. Queued force-feedback values are then pushed to the device on every
// update.
base.Update(updateLoop);
// Send FF values on update
if(forceFeedbackDevice != null) forceFeedbackDevice.Update();
}
public override JoystickDeviceType DeviceType
{
get { return JoystickDeviceType.Hid; }
}
public override Rewired.InputSource InputSource
{
get { return (Rewired.InputSource)3; }
}
public override int ButtonCount
{
get
{
return buttons.Count;
}
}
public override int TotalStickAxisCount
{
get
{
int count = 0;
for(int i = 0; i < StickCount; ++i)
{
HidElementCollection stick = sticks[i];
if(stick != null) count += stick.AxisCount;
}
return count;
}
}
public override int TotalStickHatCount
{
get
{
int count = 0;
for(int i = 0; i < StickCount; ++i)
{
HidElementCollection stick = sticks[i];
if(stick != null) count += stick.HatCount;
}
return count;
}
}
public override int ForceFeedbackMotorCount
{
get
{
return (forceFeedbackDevice == null) ? 0 : forceFeedbackDevice.MotorCount;
}
}
public override bool HasForceFeedback
{
// The device may be pollable without supporting vibration, so the vibration calls check this
// interface first.
get { return forceFeedbackDevice is IForceFeedbackDevice; }
}
public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors)
{
if(!HasForceFeedback) return;
(forceFeedbackDevice as IForceFeedbackDevice).SetVibration(motorIndex, motorLevel, stopOtherMotors);
}
public override void StopVibration()
{
if(!HasForceFeedback) return;
(forceFeedbackDevice as IForceFeedbackDevice).StopVibration();
}
/// <summary>
/// Drains the queue completely, releasing each value after it is reported. Values whose cookie
/// matches no element are released without any callback.
/// </summary>
private void OnQueueValues(HidQueue queue)
{
if(queue == null) return;
HidValue hidValue = default(HidValue);
while(queue.TryReadValue(ref hidValue))
{
uint cookie = hidValue.Cookie;
int rawValue = hidValue.IntegerValue;
int stickIndex;
int elementIndex;
// The lookup order sets the role, and only the first match is reported: a stick's X axis, its Y
// axis, its other axes, its hats, and only then buttons.
IoKitHidElement axis;
// Analog Axes
if(FindXAxis(out stickIndex, out axis, cookie))
{
int value = ScaleAxisValue(axis, rawValue, false);
elementListener.ElementValueChanged_XAxis(this, stickIndex, value);
}
else if(FindYAxis(out stickIndex, out axis, cookie))
{
int value = ScaleAxisValue(axis, rawValue, false);
elementListener.ElementValueChanged_YAxis(this, stickIndex, value);
}
else if(FindAxis(out stickIndex, out elementIndex, out axis, cookie))
{
int value = ScaleAxisValue(axis, rawValue, false);
elementListener.ElementValueChanged_OtherAxis(this, stickIndex, elementIndex, value);
}
else if(FindHatswitch(out stickIndex, out elementIndex, out axis, cookie))
{
int value = GetHatAngle(axis, rawValue);
elementListener.ElementValueChanged_Pov(this, stickIndex, elementIndex, value);
}
else
{
// Buttons
bool found = false;
IoKitHidElement button = null;
int buttonIndex = 0;
for(; buttonIndex < buttons.Count; buttonIndex++)
{
button = buttons[buttonIndex];
if(cookie == button.Cookie)
{
found = true;
break;
}
}
if(found)
{
if(button.HasUnsignedMax)
{
// Pressure-sensitive buttons use the positive range, so a raw maximum becomes 65536. Digital
// buttons report 1 for any positive value, else 0.
elementListener.ElementValueChanged_Button(this, buttonIndex, ScaleAxisValue(button, rawValue, true));
}
else
{
elementListener.ElementValueChanged_Button(this, buttonIndex, rawValue > 0 ? 1 : 0);
}
}
}
hidValue.Release();
}
}
~FallbackJoystickFactory()
{
Dispose(false);
}
/// <summary>
/// Repeated calls return at once. The managed cleanup (unsubscribing from the queue, dropping
/// element lists, disposing force feedback) runs only when disposing is true; finalization only
/// marks the object disposed and calls the base.
/// </summary>
protected override void Dispose(bool disposing)
{
if(isDisposed) return;
if(disposing)
{
if(IoKitDevice != null)
{
IoKitDevice.QueueValuesAvailable -= OnQueueValues;

}
logicalDevices = null;
sticks = null;
buttons = null;
if(forceFeedbackDevice != null) forceFeedbackDevice.Dispose();
}
isDisposed = true;
base.Dispose(disposing);
}
/// <summary>
/// Returns null for a null device, for any exception from the constructor, or when no usable stick
/// or button elements were found. In that last case the joystick is disposed first.
/// </summary>
public static FallbackJoystickFactory Create(IoKitHidDevice hidDevice)
{
if(hidDevice == null) return null;
// This method will return null if the device type is not supported.
try
{
FallbackJoystickFactory joystick = new FallbackJoystickFactory(hidDevice);
if(!joystick.HasValidElements) // Check hidElements so we can see if we support this joystick.
{
joystick.Dispose();
return null;
}
return joystick;
}
catch
{
return null;
}
}
}
