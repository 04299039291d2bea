using System;
using Rewired.HID;
using Rewired.HID.Drivers;

/// <summary>
/// A joystick read through a device driver: the device hands whole input reports to the driver,
/// and axes, buttons and hats are pulled from the driver each frame instead of pushed as element
/// events.
/// </summary>
internal sealed class HidJoystickFactory : HidDevice {
	private readonly HIDDeviceDriver driver;

	private HidJoystickFactory(IoKitHidDevice device, HIDDeviceDriver driver) : base(device) {
		this.driver = driver;
	}

	/// <summary>
	/// Returns null if the device or driver is missing or the device cannot take the driver.
	/// </summary>
	public static HidJoystickFactory Create(IoKitHidDevice device, HIDDeviceDriver driver, HidOutputReportHandler handler) {
		if (device == null || driver == null) return null;
		try {
			device.SetDriver(handler, driver);
			return new HidJoystickFactory(device, driver);
		} catch {
			return null;
		}
	}

	public override JoystickDeviceType DeviceType { get { return JoystickDeviceType.Native; } }
	public override Rewired.InputSource InputSource { get { return Rewired.InputSource.InternalDriver; } }
	public override int ButtonCount { get { return driver.ButtonCount; } }
	public override int TotalStickAxisCount { get { return driver.AxisCount; } }
	public override int TotalStickHatCount { get { return driver.HatCount; } }
	public override int ForceFeedbackMotorCount { get { return driver.MotorCount; } }
	public override bool HasForceFeedback { get { return driver.MotorCount > 0; } }

	public float GetAxis(int index) {
		return driver.GetAxis(index);
	}

	public bool GetButton(int index) {
		return driver.GetButton(index);
	}

	/// <summary>
	/// Hundredths of a degree clockwise from up, or -1 when centred.
	/// </summary>
	public int GetHat(int index) {
		return driver.GetHat(index);
	}

	/// <summary>
	/// The element identifier tool reads these each frame without updating the device, so they
	/// first take in the reports that arrived.
	/// </summary>
	public float GetAxisValue(int index) {
		Update();
		return GetAxis(index);
	}

	public int GetAxisRawValue(int index) {
		Update();
		return driver.GetAxisRaw(index);
	}

	public int GetHatValue(int index) {
		Update();
		return GetHat(index);
	}

	public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
		if (motorIndex < 0 || motorIndex >= driver.MotorCount) return;
		if (stopOtherMotors) {
			for (int i = 0; i < driver.MotorCount; i++) {
				if (i != motorIndex) driver.SetVibration(i, 0f);
			}
		}
		driver.SetVibration(motorIndex, motorLevel);
	}

	public override void StopVibration() {
		driver.StopVibration();
	}

	/// <summary>
	/// Values are pulled from the driver, so no element events are sent to the listener.
	/// </summary>
	public override void SetElementChangedDelegate(IJoystickElementListener listener) {
	}

	/// <summary>
	/// The driver already holds the values of the last report.
	/// </summary>
	public override void UpdateValueOfAllElements() {
	}

	public override bool IsButtonPressureSensitive(int index) {
		return false;
	}
}
