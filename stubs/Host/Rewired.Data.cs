// Stand-in of the host input library for this project: the types of Rewired.Data and
// Rewired.Data.Mapping that the plug-in uses, and the map the host builds for an unknown
// controller from its hardware info.
using System;
using Rewired.Data.Mapping;
using Rewired.Platforms;

namespace Rewired.Data {

	public class ConfigVars {
		public bool osxStandalone_useEnhancedDeviceSupport = false;
		public UpdateLoopType updateLoop = UpdateLoopType.Update;
	}

	/// <summary>
	/// The user's settings; its ConfigVars is the instance ReInput.configVars holds.
	/// </summary>
	public class UserData {
		public ConfigVars ConfigVars {
			get { return ReInput.configVars; }
		}
	}

	/// <summary>
	/// The hardware map the host gives the plug-in for a controller.
	/// </summary>
	public class HardwareJoystickMap_InputManager {
		public Identifier hardwareMapIdentifier;
		public string controllerName;
		public HardwareJoystickMap.Platform map;
		public bool isUnknownController;
		public int axisCount;
		public int buttonCount;

		public class Identifier {
			public Guid guid;
		}

		public HardwareControllerMap_Game ToGameHardwareControllerMap() {
			return new HardwareControllerMap_Game(this.controllerName, this.hardwareMapIdentifier.guid, this.axisCount, this.buttonCount);
		}

		/// <summary>
		/// The map of an unknown controller: one map axis per hardware axis (stick 0 X, Y, then
		/// its extra axes), one map button per hardware button, then the four cardinal directions
		/// of each hat as buttons. A driver-backed device gets an internal-driver map.
		/// </summary>
		internal static HardwareJoystickMap_InputManager CreateUnknownControllerMap(BridgedControllerHWInfo info) {
			HardwareJoystickMap.Platform map;
			int axisCount, buttonCount;

			if(info.inputSource == InputSource.InternalDriver) {
				var driverMap = CreateInternalDriverMap(info);
				axisCount = driverMap.Axes_orig.Length;
				buttonCount = driverMap.Buttons_orig.Length;
				map = driverMap;
			} else {
				var osxMap = CreateOsxMap(info);
				axisCount = osxMap.Axes_orig.Length;
				buttonCount = osxMap.Buttons_orig.Length;
				map = osxMap;
			}

			var result = new HardwareJoystickMap_InputManager();
			result.hardwareMapIdentifier = new Identifier();
			result.hardwareMapIdentifier.guid = Guid.Empty;
			result.controllerName = info.hw_productName;
			result.map = map;
			result.isUnknownController = true;
			result.axisCount = axisCount;
			result.buttonCount = buttonCount;
			return result;
		}

		private static readonly HatDirection[] CardinalDirections = { HatDirection.Up, HatDirection.Right, HatDirection.Down, HatDirection.Left };

		private static HardwareJoystickMap.Platform_OSX_Base CreateOsxMap(BridgedControllerHWInfo info) {
			var map = new HardwareJoystickMap.Platform_OSX_Base();
			map.platform = InputPlatform.OSX;
			map.Axes_orig = new HardwareJoystickMap.Platform_OSX_Base.Axis[info.hardwareAxisCount];
			map.Buttons_orig = new HardwareJoystickMap.Platform_OSX_Base.Button[info.hardwareButtonCount + 4 * info.hardwareHatCount];

			for(int i = 0; i < map.Axes_orig.Length; i++) {
				var axis = new HardwareJoystickMap.Platform_OSX_Base.Axis();
				axis.sourceType = HardwareElementSourceTypeWithHat.Axis;
				axis.sourceStick = 0;
				axis.sourceAxis = i == 0 ? OSXAxis.X : i == 1 ? OSXAxis.Y : OSXAxis.Extra;
				axis.sourceOtherAxis = i >= 2 ? i - 2 : -1;
				map.Axes_orig[i] = axis;
			}

			int b = 0;

			for(int i = 0; i < info.hardwareButtonCount; i++) {
				var button = new HardwareJoystickMap.Platform_OSX_Base.Button();
				button.sourceType = HardwareElementSourceTypeWithHat.Button;
				button.sourceButton = i;
				map.Buttons_orig[b++] = button;
			}

			for(int h = 0; h < info.hardwareHatCount; h++) {
				foreach(HatDirection direction in CardinalDirections) {
					var button = new HardwareJoystickMap.Platform_OSX_Base.Button();
					button.sourceType = HardwareElementSourceTypeWithHat.Hat;
					button.sourceStick = 0;
					button.sourceHat = h;
					button.sourceHatDirection = direction;
					button.sourceHatType = HatType.FourWay;
					map.Buttons_orig[b++] = button;
				}
			}

			return map;
		}

		private static HardwareJoystickMap.Platform_InternalDriver_Base CreateInternalDriverMap(BridgedControllerHWInfo info) {
			var map = new HardwareJoystickMap.Platform_InternalDriver_Base();
			map.platform = InputPlatform.InternalInputDriver;
			map.Axes_orig = new HardwareJoystickMap.Platform_InternalDriver_Base.Axis[info.hardwareAxisCount];
			map.Buttons_orig = new HardwareJoystickMap.Platform_InternalDriver_Base.Button[info.hardwareButtonCount + 4 * info.hardwareHatCount];

			for(int i = 0; i < map.Axes_orig.Length; i++) {
				var axis = new HardwareJoystickMap.Platform_InternalDriver_Base.Axis();
				axis.sourceType = HardwareJoystickMap.Platform_Custom.SourceTypeAxis;
				axis.sourceAxis = i;
				map.Axes_orig[i] = axis;
			}

			int b = 0;

			for(int i = 0; i < info.hardwareButtonCount; i++) {
				var button = new HardwareJoystickMap.Platform_InternalDriver_Base.Button();
				button.sourceType = HardwareJoystickMap.Platform_Custom.SourceTypeButton;
				button.sourceButton = i;
				map.Buttons_orig[b++] = button;
			}

			for(int h = 0; h < info.hardwareHatCount; h++) {
				foreach(HatDirection direction in CardinalDirections) {
					var button = new HardwareJoystickMap.Platform_InternalDriver_Base.Button();
					button.sourceType = HardwareJoystickMap.Platform_Custom.SourceTypeHat;
					button.sourceHat = h;
					button.sourceHatDirection = direction;
					button.sourceHatType = HatType.FourWay;
					map.Buttons_orig[b++] = button;
				}
			}

			return map;
		}
	}
}

namespace Rewired.Data.Mapping {

	public enum AxisDirection {
		Horizontal,
		Vertical,
	}

	/// <summary>
	/// Clockwise from up, so the value is the direction's index in steps of 45 degrees.
	/// </summary>
	public enum HatDirection {
		Up,
		UpRight,
		Right,
		DownRight,
		Down,
		DownLeft,
		Left,
		UpLeft,
	}

	public enum HatType {
		FourWay,
		EightWay,
	}

	public enum HardwareElementSourceTypeWithHat {
		Button,
		Axis,
		Hat,
	}

	public enum OSXAxis {
		None,
		X,
		Y,
		Extra,
	}

	/// <summary>
	/// The platform parts of a hardware map. Unset entries mean: no button, positive pole, full
	/// range, no inversion, no calibration, dead zone 0.
	/// </summary>
	public class HardwareJoystickMap {

		public class Platform {
			public InputPlatform platform;
		}

		public class Platform_OSX_Base : Platform {
			public Axis[] Axes_orig;
			public Button[] Buttons_orig;

			public class Axis {
				public HardwareElementSourceTypeWithHat sourceType;
				public int sourceButton = -1;
				public Pole buttonAxisContribution = Pole.Positive;
				public OSXAxis sourceAxis = OSXAxis.None;
				public int sourceStick;
				public int sourceOtherAxis = -1;
				public int sourceHat = -1;
				public AxisDirection sourceHatDirection;
				public AxisRange sourceHatRange = AxisRange.Full;
				public bool invert;
				public bool calibrateAxis;
				public float axisZero;
			}

			public class Button {
				public HardwareElementSourceTypeWithHat sourceType;
				public bool ignoreIfButtonsActive;
				public int[] ignoreIfButtonsActiveButtons = new int[0];
				public bool requireMultipleButtons;
				public int[] requiredButtons = new int[0];
				public int sourceButton = -1;
				public OSXAxis sourceAxis = OSXAxis.None;
				public int sourceStick;
				public int sourceOtherAxis = -1;
				public float axisDeadZone;
				public Pole sourceAxisPole = Pole.Positive;
				public int sourceHat = -1;
				public HatDirection sourceHatDirection;
				public HatType sourceHatType = HatType.FourWay;
			}
		}

		/// <summary>
		/// Elements of a driver's map; sourceType is 0 for a button, 1 for an axis, 2 for a hat.
		/// </summary>
		public class Platform_Custom {
			public const int SourceTypeButton = 0;
			public const int SourceTypeAxis = 1;
			public const int SourceTypeHat = 2;

			public class Element {
				public int sourceType;
				public int sourceAxis = -1;
				public int sourceButton = -1;
				public float axisDeadZone;
			}

			public class Axis : Element {
				public Pole buttonAxisContribution = Pole.Positive;
				public bool invert;
			}

			public class Button : Element {
				public Pole sourceAxisPole = Pole.Positive;
			}
		}

		public class Platform_InternalDriver_Base : Platform {
			public Axis[] Axes_orig;
			public Button[] Buttons_orig;

			public class Axis : Platform_Custom.Axis {
				public int sourceHat = -1;
				public AxisDirection sourceHatDirection;
				public AxisRange sourceHatRange = AxisRange.Full;
			}

			public class Button : Platform_Custom.Button {
				public int sourceHat = -1;
				public HatDirection sourceHatDirection;
				public HatType sourceHatType = HatType.FourWay;
			}
		}
	}

	/// <summary>
	/// The map as the game side sees it: the controller's name, type GUID and counts.
	/// </summary>
	public class HardwareControllerMap_Game {
		public readonly string controllerName;
		public readonly Guid controllerGuid;
		public readonly int axisCount;
		public readonly int buttonCount;

		public HardwareControllerMap_Game(string controllerName, Guid controllerGuid, int axisCount, int buttonCount) {
			this.controllerName = controllerName;
			this.controllerGuid = controllerGuid;
			this.axisCount = axisCount;
			this.buttonCount = buttonCount;
		}
	}
}
