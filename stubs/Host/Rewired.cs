// Stand-in of the host input library for this project: the types of the namespaces Rewired,
// Rewired.Internal and Rewired.Interfaces that the plug-in uses, plus the controls the host's part
// (example program, tests) drives: frame, clock, keys and Reset.
using System;
using System.Collections.Generic;
using System.Threading;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using UnityEngine;

namespace Rewired {

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
	public sealed class CustomObfuscationAttribute : Attribute {
		public bool rename = true;
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CustomClassObfuscationAttribute : Attribute {
		public bool renamePrivateMembers = true;
		public bool renamePubIntMembers = true;
	}

	/// <summary>
	/// Writes to the console. Console writes are thread-safe, so the flag needs no extra work.
	/// </summary>
	public static class Logger {

		public static void Log(object message, bool requiredThreadSafety = false) {
			Console.WriteLine(message);
		}

		public static void LogWarning(object message, bool requiredThreadSafety = false) {
			Console.WriteLine("Warning: " + message);
		}

		public static void LogError(object message, bool requiredThreadSafety = false) {
			Console.WriteLine("Error: " + message);
		}
	}

	public struct PidVid {
		public ushort productId;
		public ushort vendorId;

		public PidVid(ushort productId, ushort vendorId) {
			this.productId = productId;
			this.vendorId = vendorId;
		}
	}

	/// <summary>
	/// The host's global state. The host's part advances the frame and the clock, sets the keys
	/// and calls Reset between tests.
	/// </summary>
	public static class ReInput {

		private static uint frame;
		private static int lastJoystickId = -1;
		private static volatile bool hasFocus = true;
		private static ConfigVars config = new ConfigVars();
		private static readonly UserData userData = new UserData();
		private static readonly ControllerHelper controllerHelper = new ControllerHelper();

		public static event Action<bool> ApplicationFocusChangedEvent;

		public static uint absFrame {
			get { return frame; }
		}

		/// <summary>
		/// Real time since start plus the seconds the host's part added; safe from any thread.
		/// </summary>
		public static double realTime {
			get { return Stopwatch.Global.elapsedSeconds; }
		}

		public static double unscaledTime {
			get { return Stopwatch.Global.elapsedSeconds; }
		}

		public static UpdateLoopType currentUpdateLoop { get; set; } = UpdateLoopType.Update;

		public static ConfigVars configVars {
			get { return config; }
			set { config = value; }
		}

		public static UserData UserData {
			get { return userData; }
		}

		public static ControllerHelper controllers {
			get { return controllerHelper; }
		}

		public static bool applicationRunInBackground { get; set; }

		/// <summary>
		/// Input is allowed while the application has the focus.
		/// </summary>
		public static bool IsInputAllowed(ControllerType controllerType) {
			return hasFocus;
		}

		public static int GetNewJoystickId() {
			return Interlocked.Increment(ref lastJoystickId);
		}

		public static HardwareJoystickMap_InputManager GetHardwareJoystickMap_InputManager(BridgedControllerHWInfo info) {
			return HardwareJoystickMap_InputManager.CreateUnknownControllerMap(info);
		}

		// Host-side controls

		public static void AdvanceFrame() {
			frame++;
		}

		public static void AddTime(double seconds) {
			Stopwatch.Global.AddSeconds(seconds);
		}

		/// <summary>
		/// Gives the application the focus or takes it away, and raises ApplicationFocusChangedEvent.
		/// </summary>
		public static void SetFocus(bool focus) {
			hasFocus = focus;
			Action<bool> handler = ApplicationFocusChangedEvent;
			if (handler != null) handler(focus);
		}

		/// <summary>
		/// Back to the start state: frame 0, no added time, joystick ids from 0, no keys down,
		/// default config vars, update loop, background flag and platform, and the focus.
		/// </summary>
		public static void Reset() {
			frame = 0;
			Stopwatch.Global.ClearAddedSeconds();
			Interlocked.Exchange(ref lastJoystickId, -1);
			controllerHelper.Keyboard.SetKeysDown();
			config = new ConfigVars();
			currentUpdateLoop = UpdateLoopType.Update;
			applicationRunInBackground = false;
			hasFocus = true;
			UnityTools.platform = Rewired.Platforms.Platform.OSX;
		}
	}

	public class ControllerHelper {
		private readonly Keyboard keyboard = new Keyboard();

		public Keyboard Keyboard {
			get { return this.keyboard; }
		}
	}

	/// <summary>
	/// Reports the keys the host's part set down for the current frame.
	/// </summary>
	public class Keyboard {
		private readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

		public bool GetKeyDown(KeyCode key) {
			return this.keysDown.Contains(key);
		}

		public void SetKeysDown(params KeyCode[] keys) {
			this.keysDown.Clear();
			foreach(KeyCode key in keys) this.keysDown.Add(key);
		}
	}

	[Flags]
	public enum UpdateLoopType {
		Update = 1,
		FixedUpdate = 2,
		OnGUI = 4,
	}

	/// <summary>
	/// Where a controller's input comes from. The OSX member is 3 (the plug-in casts 3).
	/// </summary>
	public enum InputSource {
		Platform = 0,
		OSX = 3,
		InternalDriver = 4,
	}

	public class Controller {
		/// <summary>
		/// Extra features of a controller that a driver can add.
		/// </summary>
		public class Extension {
		}
	}

	public enum ControllerType {
		Joystick,
	}

	public enum ControlDeviceType {
		Joystick,
	}

	public enum Pole {
		Positive,
		Negative,
	}

	public enum AxisRange {
		Full,
		Positive,
		Negative,
	}

	/// <summary>
	/// The hardware description of a controller, handed to the map lookup.
	/// </summary>
	public class BridgedControllerHWInfo {
		public InputSource inputManagerSource;
		public InputSource inputSource;
		public ControlDeviceType deviceType;
		public string hardwareIdentifier;
		public string hw_productName;
		public int hw_productId;
		public string hw_manufacturer;
		public string hw_serialNumber;
		public int hw_vendorId;
		public int hw_version;
		public bool hw_supportsVibration;
		public int hw_localVibrationMotorCount;
		public int hardwareAxisCount;
		public int hardwareButtonCount;
		public int hardwareHatCount;
	}

	/// <summary>
	/// A connected controller as the host receives it.
	/// </summary>
	public class BridgedController : BridgedControllerHWInfo {
		public IInputManagerJoystick sourceJoystick;
		public Rewired.Data.Mapping.HardwareControllerMap_Game gameHardwareMap;
		public string instanceName;
		public string productName;
		public bool isXInputDevice;
		public int axisCount;
		public int buttonCount;
		public bool[] isButtonPressureSensitive;
		public UnknownControllerHat[] unknownControllerHats;
		public Guid controllerTypeGuid;
		public Controller.Extension controllerExtension;
	}

	public class UnknownControllerHat {
		public readonly HatButtons hatButtons;

		public UnknownControllerHat(HatButtons hatButtons) {
			this.hatButtons = hatButtons;
		}

		public class HatButtons {
			public readonly int[] buttons;

			public HatButtons(int[] buttons) {
				this.buttons = buttons;
			}
		}
	}

	/// <summary>
	/// The host's input data of one controller, which the plug-in fills each frame.
	/// </summary>
	public class ControllerDataUpdater {
		public int axisCount;
		public int buttonCount;
		public float[] axisValues;
		public bool[] axisHasBeenPressedOSXLinux;
		public float[] buttonPressureValues;
		public bool[] buttonValues;
		public bool hasReceivedInput;

		public ControllerDataUpdater(int axisCount, int buttonCount) {
			this.axisCount = axisCount;
			this.buttonCount = buttonCount;
			this.axisValues = new float[axisCount];
			this.axisHasBeenPressedOSXLinux = new bool[axisCount];
			this.buttonPressureValues = new float[buttonCount];
			this.buttonValues = new bool[buttonCount];
		}
	}

	public class UpdateControllerInfoEventArgs : EventArgs {
		public readonly IInputManagerJoystickPublic joystick;

		public UpdateControllerInfoEventArgs(IInputManagerJoystickPublic joystick) {
			this.joystick = joystick;
		}
	}

	public class ControllerDisconnectedEventArgs : EventArgs {
		public readonly int rewiredId;

		public ControllerDisconnectedEventArgs(int rewiredId) {
			this.rewiredId = rewiredId;
		}
	}

	/// <summary>
	/// Button values kept once per update loop, so each loop sees every press. Current is the set
	/// of the loop chosen by SetUpdateLoop.
	/// </summary>
	public class ButtonLoopSet {
		private readonly UpdateLoopType[] loopTypes;
		private readonly ButtonLoop[] loops;
		private int currentIndex;

		/// <param name="updateLoop">The update loops in use (flags); one value set for each.</param>
		public ButtonLoopSet(UpdateLoopType updateLoop, int count) {
			var types = new List<UpdateLoopType>();

			foreach(UpdateLoopType type in Enum.GetValues(typeof(UpdateLoopType))) {
				if((updateLoop & type) != 0) types.Add(type);
			}

			this.loopTypes = types.ToArray();
			this.loops = new ButtonLoop[this.loopTypes.Length];

			for(int i = 0; i < this.loops.Length; i++) this.loops[i] = new ButtonLoop(count);
		}

		public ButtonLoop Current {
			get { return this.loops[this.currentIndex]; }
		}

		public int Count {
			get { return this.loops.Length; }
		}

		public ButtonLoop this[int index] {
			get { return this.loops[index]; }
		}

		/// <summary>
		/// A loop that is not in the set leaves Current as it is.
		/// </summary>
		public void SetUpdateLoop(UpdateLoopType updateLoop) {
			int index = Array.IndexOf(this.loopTypes, updateLoop);
			if(index >= 0) this.currentIndex = index;
		}

		/// <summary>
		/// Sets the value in every loop. A value older than the one a loop holds is ignored there.
		/// </summary>
		public void SetValue(int index, bool value, double timestamp) {
			for(int i = 0; i < this.loops.Length; i++) this.loops[i].SetValue(index, value, timestamp);
		}
	}

	/// <summary>
	/// One loop's button values. effectiveValue stays true for the rest of the frame once a button
	/// was down in it, until ClearWasTrueThisFrame.
	/// </summary>
	public class ButtonLoop {
		public readonly bool[] value;
		public readonly bool[] wasTrueThisFrame;
		public readonly bool[] effectiveValue;
		private readonly double[] timestamps;

		public ButtonLoop(int count) {
			this.value = new bool[count];
			this.wasTrueThisFrame = new bool[count];
			this.effectiveValue = new bool[count];
			this.timestamps = new double[count];
		}

		public void SetValue(int index, bool value) {
			this.value[index] = value;
			if(value) this.wasTrueThisFrame[index] = true;
			this.effectiveValue[index] = value || this.wasTrueThisFrame[index];
		}

		public void SetValue(int index, bool value, double timestamp) {
			if(timestamp < this.timestamps[index]) return;

			this.timestamps[index] = timestamp;
			this.SetValue(index, value);
		}

		public void ClearWasTrueThisFrame() {
			for(int i = 0; i < this.value.Length; i++) {
				this.wasTrueThisFrame[i] = false;
				this.effectiveValue[i] = this.value[i];
			}
		}
	}
}

namespace Rewired.Internal {

	/// <summary>
	/// The text display the element identifier tool writes to.
	/// </summary>
	public class GUIText {
		public string text { get; set; }
	}
}

namespace Rewired.Interfaces {

	public interface IElementIdentifierTool {
		void Initialize(GUIText guiText);
		void Update();
		void OnDestroy();
	}

	public interface IInputSource {
	}

	public interface IUnifiedMouseSource {
	}

	public interface IUnifiedKeyboardSource {
	}

	/// <summary>
	/// What the host reads of a joystick: its ids and name.
	/// </summary>
	public interface IInputManagerJoystickPublic {
		int rewiredId { get; }
		int inputManagerId { get; }
		string name { get; }
	}

	/// <summary>
	/// What the host does with a joystick besides reading it.
	/// </summary>
	public interface IInputManagerJoystick : IInputManagerJoystickPublic {
		void SetVibration(float amount, int motorIndex);
		void StopVibration();
	}
}
