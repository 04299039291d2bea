/*
 * Builds an on-screen text readout of connected joysticks and their live element values. A
 * HidDeviceMonitor created in Initialize reports three kinds of event. Attach and detach events
 * only set a flag. Element changes go through OnElementValueChanged into the matching
 * JoystickEntry's stick or button state. Each Update reloads the device list when the flag is set,
 * moves the selected index with the plus and minus keys, and writes the selected device's
 * identity, counts and current values into the GUIText. Initialize must run before Update, since
 * Update writes to guiText and a reload reads the monitor.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Internal;
using Rewired.Utils;
using Rewired.Interfaces;

sealed class ElementIdentifierTool : IElementIdentifierTool {
    /// <summary>
    /// OnElementValueChanged casts the monitor's int kind straight to this enum, so the member
    /// order matters: 0 is XAxis and 4 is Button.
    /// </summary>
    private enum ElementKind {
        XAxis,
        YAxis,
        OtherAxis,
        Hat,
        Button
    };

    // Private Member Data
    private Rewired.Internal.GUIText guiText;
    private HidDeviceMonitor deviceMonitor;
    private String text;

    /// <summary>
    /// Index into joysticks of the device on display; Update wraps it to the other end when it
    /// leaves the range and resets it to 0 after each reload.
    /// </summary>
    private int currentDeviceIndex;
    /// <summary>
    /// Set by the attach and detach callbacks and consumed by the next Update, which does the
    /// actual reload, so the list is not rebuilt inside the callbacks.
    /// </summary>
    private bool devicesChanged;

    /// <summary>
    /// Per-device cache of element values, filled by monitor callbacks and read by Update when
    /// drawing.
    /// </summary>
    private class JoystickEntry {
        public readonly HidDevice Device;
        public readonly int StickCount;
        public int AxisCount;
        public int HatCount;
        public int ButtonCount;
        public int StateSize;
        public int lastHatIndex;
        public int lastStickIndex;

        public int LastAxisCount;
        public int LastButtonCount;
        public int LastHatCount;

        public readonly ButtonState[] Buttons;
        public readonly StickData[] Sticks;

        public JoystickEntry(HidDevice joy) {
            Device = joy;
            // StickCount is nonzero only for Fallback devices. For any other device Sticks stays
            // null, and SetElementValue rejects every stickIndex except for buttons, which carry none.
            StickCount = joy.DeviceType == JoystickDeviceType.Hid ? ((FallbackJoystickFactory)joy).StickCount : 0;
            this.AxisCount = joy.TotalStickAxisCount;
            this.HatCount = joy.TotalStickHatCount;
            this.ButtonCount = joy.ButtonCount;

            this.LastAxisCount = this.AxisCount;
            this.LastButtonCount = this.ButtonCount;
            this.LastHatCount = this.HatCount;

            this.lastStickIndex = -1;
            this.lastHatIndex = -1;

            // Example: 12 buttons and 2 hats give 12 + 2 * 8 = 28.
            this.StateSize = ((this.ButtonCount) + (this.HatCount * 8));

            // Each StickData copies its stick's element layout at construction into readonly
            // arrays, so a different layout needs a new entry.
            if (StickCount > 0 && joy.DeviceType == JoystickDeviceType.Hid) {
                this.Sticks = new StickData[StickCount];
                for (int i = 0; i < StickCount; i++) {
                    this.Sticks[i] = new StickData(((FallbackJoystickFactory)joy).GetStick(i));
                }
            }
            // Buttons stays null when the device reports no buttons; Update's button loop then
            // runs zero times and never reads it.
            if (ButtonCount > 0) {
                this.Buttons = new ButtonState[ButtonCount];
                for (int i = 0; i < ButtonCount; i++) {
                    this.Buttons[i] = new ButtonState(joy.IsButtonPressureSensitive(i));
                }
            }
        }

        /// <summary>
        /// Axis and hat values go to the stick at stickIndex, while buttons go to the flat Buttons
        /// array by index.
        /// </summary>
        public void SetElementValue(ElementKind kind, int stickIndex, int index, int value) {
            // Button events carry no stick, so a pad with buttons only has none to check.
            if (kind != ElementKind.Button && (stickIndex < 0 || stickIndex >= this.StickCount)) throw new ArgumentOutOfRangeException("stickIndex");
            // For a button, stick stays null and only the Button case runs, which does not touch
            // it.
            StickData stick = kind == ElementKind.Button ? null : this.Sticks[stickIndex];
            switch (kind) {
                case ElementKind.XAxis:
                    // A value for an axis the stick lacks throws instead of being stored.
                    if (!stick.HasXAxis) throw new Exception(("Stick " + stickIndex) + " has no X-Axis but a value was assigned to it!");
                    stick.XAxis = value;
                    break;
                case ElementKind.YAxis:
                    if (!stick.HasYAxis) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    stick.YAxis = value;
                    break;
                // Other axes and hats are indexed within their own stick, and the StickData
                // setters range-check that index.
                case ElementKind.OtherAxis:
                    stick.SetOtherAxis(index, value);
                    break;
                case ElementKind.Hat:
                    stick.SetHat(index, value);
                    break;
                case ElementKind.Button:
                    this.SetButtonValue(index, value);
                    break;
            }
        }
        /// <summary>
        /// Out-of-range indices throw; this also covers a device with no buttons, where ButtonCount
        /// is 0 and Buttons is null.
        /// </summary>
        private void SetButtonValue(int index, int value) {
            if (index < 0 || index >= this.ButtonCount) throw new ArgumentOutOfRangeException("index");
            this.Buttons[index].RawValue = value;
        }

        /// <summary>
        /// One stick's element layout plus the latest raw value of each of its elements.
        /// </summary>
        public class StickData {
            public readonly bool HasXAxis;
            public readonly bool HasYAxis;
            public readonly int OtherAxisCount;
            public readonly int HatCount;

            public int XAxis;
            public int YAxis;
            public readonly int[] OtherAxes;
            public readonly int[] Hats;

            public StickData(HidElementCollection stick) {
                this.HasXAxis = stick.XAxis != null;
                this.HasYAxis = stick.YAxis != null;
                this.OtherAxisCount = stick.OtherAxisCount;
                this.HatCount = stick.HatCount;
                if (this.OtherAxisCount > 0) this.OtherAxes = new int[this.OtherAxisCount];
                if (this.HatCount > 0) {
                    this.Hats = new int[this.HatCount];
                    // Hats start at -1, so a hat that has had no event yet shows -1 rather than 0.
                    for (int i = 0; i < this.HatCount; i++) this.Hats[i] = -1;
                }
            }

            public void SetOtherAxis(int index, int value) {
                if (index < 0 || index >= this.OtherAxisCount) throw new ArgumentOutOfRangeException("index");
                this.OtherAxes[index] = value;
            }

            public void SetHat(int index, int value) {
                if (index < 0 || index >= this.HatCount) throw new ArgumentOutOfRangeException("index");
                this.Hats[index] = value;
            }
        }

        public class ButtonState {
            public readonly bool IsPressureSensitive;
            public float Pressure;
            public bool IsPressed;
            private int rawValue;
            public int RawValue {
                get { return this.rawValue; }
                set {
                    this.rawValue = value;
                    // A button that is not pressure-sensitive is plain on/off: any positive value
                    // gives IsPressed true and pressure 1.0, and zero or below gives 0.0.
                    if (IsPressureSensitive) {
                        if (value <= 0) {
                            this.Pressure = 0.0f;
                            this.IsPressed = false;
                            return;
                        }
                        // Example: a raw value of 32768 gives 32768 / 65536 = 0.5; values of 65536
                        // or more clamp to 1.0.
                        this.Pressure = MathTools.Clamp((value / 65536.0f), 0.0f, 1.0f);
                        this.IsPressed = true;
                        return;
                    } this.IsPressed = value > 0; this.Pressure = this.IsPressed ? 1.0f : 0.0f;
                }
            }

            public ButtonState(bool isPressureSensitive) {
                this.IsPressureSensitive = isPressureSensitive;
            }

            /// <summary>
            /// Copies the three state fields directly without running the RawValue setter; a null
            /// source leaves this button unchanged.
            /// </summary>
            public void CopyFrom(ButtonState other) {
                if (other == null) return;
                this.rawValue = other.rawValue;
                this.Pressure = other.Pressure;
                this.IsPressed = other.IsPressed;
            }
        }
    }

    /// <summary>
    /// Null until the first reload; Update treats null as zero devices.
    /// </summary>
    private List<JoystickEntry> joysticks;

    public void Initialize(Rewired.Internal.GUIText guiText) {
        this.guiText = guiText;

        // No devices are loaded here: devicesChanged starts false, so the list is first built on
        // the Update after an attach or detach callback.
        this.deviceMonitor = new HidDeviceMonitor(true, true, OnElementValueChanged, OnDeviceAttached, OnDeviceDetached);
    }

    public void Start() {

    }

    /// <summary>
    /// Rebuilds the whole readout from the header down on every call, so no text from the previous
    /// frame carries over.
    /// </summary>
    public void Update() {
        this.text = "OSX Joystick Element Identifier\n\n";
        // The header goes out at once so the display shows it even when the method returns early
        // with no devices.
        this.guiText.text = this.text;

        if (devicesChanged)
             {
            this.LoadJoysticks();
            this.devicesChanged = false;
            this.currentDeviceIndex = 0;
        }

        // The keys for next and for previous each form an else-if chain, so one frame moves the
        // index at most one step each way; pressing both nets zero.
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Equals)) ++this.currentDeviceIndex;
        else if (ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Plus)) ++this.currentDeviceIndex;
        else if (ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadPlus)) ++this.currentDeviceIndex;
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadMinus)) --this.currentDeviceIndex;
        else if (ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Minus)) --this.currentDeviceIndex;

        int deviceCount = this.joysticks != null ? this.joysticks.Count : 0;
        if (deviceCount == 0) return;

        // Wraparound example: with 3 devices, index -1 becomes 2 and index 3 becomes 0.
        if (this.currentDeviceIndex < 0) this.currentDeviceIndex = deviceCount - 1;
        else if (this.currentDeviceIndex >= deviceCount) this.currentDeviceIndex = 0;

        if (deviceCount > 0) {
            this.text += deviceCount + " connected devices:\n";
            for (int i = 0; i < deviceCount; i++) this.text += this.joysticks[i].Device.ProductName + "\n";
        }
        this.text += "\n";

        JoystickEntry entry = this.joysticks[this.currentDeviceIndex];
        this.text = this.text + "Current OSX device " + this.currentDeviceIndex + ": " + entry.Device.ProductName + "\n";
        this.text += "(Press + or - to change monitored device id.)\n\n";

        AddLine("Product Name", entry.Device.ProductName);
        AddLine("Manufacturer", entry.Device.Manufacturer);
        AddLine("Vendor Id", entry.Device.VendorId);
        AddLine("Product Id", entry.Device.ProductId);
        AddLine("Serial Number", entry.Device.SerialNumber);

        this.text += "\n";
        // Only the Hid device type is cast to FallbackJoystickFactory, so only it shows a stick
        // count.
        if (entry.Device.DeviceType == JoystickDeviceType.Hid) AddLine("Stick Count", ((FallbackJoystickFactory)entry.Device).StickCount);
        AddLine("Axis Count", entry.Device.TotalStickAxisCount);
        AddLine("Button Count", entry.Device.ButtonCount);
        AddLine("Hat Count", entry.Device.TotalStickHatCount);

        this.text += "\n";
        // Hid devices show values cached by OnElementValueChanged, while Native devices read axis
        // and hat values straight from the device each frame.
        if (entry.Device.DeviceType == JoystickDeviceType.Hid) {
            int stickCount = ((FallbackJoystickFactory)entry.Device).StickCount;
            for (int stickIndex = 0; stickIndex < stickCount; stickIndex++) {
                JoystickEntry.StickData stick = entry.Sticks[stickIndex];
                string stickLabel = "Stick " + stickIndex;
                string label = stickLabel + " Axis ";
                AddLine(label + "X:", stick.XAxis);
                AddLine(label + "Y:", stick.YAxis);
                for (int otherIndex = 0; otherIndex < stick.OtherAxisCount; otherIndex++) AddLine(label + "Other " + otherIndex, stick.OtherAxes[otherIndex]);
                label = stickLabel + " Hat ";
                for (int hatIndex = 0; hatIndex < stick.HatCount; hatIndex++) AddLine(label + hatIndex, stick.Hats[hatIndex]);
            }
        } else if (entry.Device.DeviceType == JoystickDeviceType.Native) {
            HidJoystickFactory hidDevice = (HidJoystickFactory)entry.Device;
            for (int axisIndex = 0; axisIndex < entry.Device.TotalStickAxisCount; axisIndex++) {
                // Each native axis prints its value followed by its raw value in parentheses.
                AddLine(" Axis " + axisIndex + ":", hidDevice.GetAxisValue(axisIndex) + " (" + hidDevice.GetAxisRawValue(axisIndex) + ")");
            }
            for (int hatIndex = 0; hatIndex < entry.Device.TotalStickHatCount; hatIndex++) {
                AddLine(" Hat " + hatIndex + ":", hidDevice.GetHatValue(hatIndex));
            }
        }

        // Active buttons form a comma-separated list: pressure-sensitive ones as index and
        // pressure to two decimals, others by index alone. Example: plain button 1 pressed and
        // pressure-sensitive button 4 at 0.5 give "1, 4: 0.50".
        string buttons = "";
        for (int buttonIndex = 0; buttonIndex < entry.ButtonCount; buttonIndex++) {
            if (entry.Buttons[buttonIndex].IsPressureSensitive) {
                float pressure = entry.Buttons[buttonIndex].Pressure;
                if (pressure != 0.0f) {
                    if (buttons != "") buttons += ", ";
                    buttons += buttonIndex + ": " + pressure.ToString("f2");
                }
            } else {
                bool pressed = entry.Buttons[buttonIndex].IsPressed;
            if (pressed) {
                if (buttons != "") buttons += ", ";
                buttons += buttonIndex;
            }
        }
        }
        AddLine("Buttons ", buttons);

        this.guiText.text = this.text;
    }

    /// <summary>
    /// Null values print as NULL; any other value is appended in its string form.
    /// </summary>
    private void AddLine(String label, object value) {
        if (value == null) value = "NULL";
        this.text = this.text + label + " = " + value + "\n";
    }

    /// <summary>
    /// Disposes the monitor and clears the field, so a second call does nothing.
    /// </summary>
    public void OnDestroy() {
        if (this.deviceMonitor != null) {
            this.deviceMonitor.Dispose();
            this.deviceMonitor = null;
        }
    }

    private void LoadJoysticks() { this.LoadJoysticks(this.GetConnectedDevices()); }

    /// <summary>
    /// Replaces the whole list, so values cached before the reload are lost and each new entry
    /// starts from its initial state.
    /// </summary>
    private void LoadJoysticks(List<HidDevice> devices) {
        this.joysticks = new List<JoystickEntry>();
        for (int i = 0; i < devices.Count; i++) {
            this.joysticks.Add(new JoystickEntry(devices[i]));
            Rewired.Logger.Log("Found joystick! :\nProductName: \"" + devices[i].ProductName + "\"\nManufacturer: \"" + devices[i].Manufacturer + "\"");
        }
    }

    /// <summary>
    /// Refreshes the monitor's device count before copying its devices into a new List.
    /// </summary>
    private List<HidDevice> GetConnectedDevices() {
        this.deviceMonitor.RefreshDeviceCount();
        return new List<HidDevice>(this.deviceMonitor.GetDevices());
    }

    public void OnJoystickConnected() { this.devicesChanged = true; }

    public void OnJoystickDisconnected() { this.devicesChanged = true; }

    /// <summary>
    /// Compares each entry's Device with the reporting element and passes the value to every match;
    /// events with a null element are dropped.
    /// </summary>
    private void OnElementValueChanged(JoystickElement element, int kind, int stickIndex, int index, int value) {
        if (element != null) {
            for (int i = 0; i < this.joysticks.Count; i++) {
                if (this.joysticks[i].Device == element) this.joysticks[i].SetElementValue((ElementKind)kind, stickIndex, index, value);
            }
        }
    }

    /// <summary>
    /// Attach and detach both just mark the list for reload on the next Update.
    /// </summary>
    private void OnDeviceAttached() { this.OnJoystickConnected(); }
    private void OnDeviceDetached() { this.OnJoystickDisconnected(); }
}
