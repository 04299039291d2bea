// Stand-in of the host input library for this project: the types of Rewired.Platforms that the
// plug-in uses. The events over the protected delegate fields let the host's part subscribe.
using System;
using Rewired.Data;
using Rewired.Interfaces;

namespace Rewired.Platforms {

	public enum Platform {
		OSX,
		Windows,
		Linux,
	}

	public enum InputPlatform {
		OSX,
		InternalInputDriver,
	}

	/// <summary>
	/// What a platform plug-in hands the host: its input manager and its element identifier tool.
	/// </summary>
	public abstract class PlatformInitializer {
		public abstract object Initialize(ConfigVars configVars);
		public abstract IElementIdentifierTool CreateTool(string inputSourceString);
	}

	/// <summary>
	/// A platform's controller input as the host drives it.
	/// </summary>
	public abstract class PlatformInputManager {

		protected Action _SystemDeviceConnectedEvent;
		protected Action _SystemDeviceDisconnectedEvent;
		protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;
		protected Action<BridgedController> _DeviceConnectedEvent;
		protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;

		public event Action SystemDeviceConnectedEvent {
			add { this._SystemDeviceConnectedEvent += value; }
			remove { this._SystemDeviceConnectedEvent -= value; }
		}

		public event Action SystemDeviceDisconnectedEvent {
			add { this._SystemDeviceDisconnectedEvent += value; }
			remove { this._SystemDeviceDisconnectedEvent -= value; }
		}

		public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent {
			add { this._UpdateControllerInfoEvent += value; }
			remove { this._UpdateControllerInfoEvent -= value; }
		}

		public event Action<BridgedController> DeviceConnectedEvent {
			add { this._DeviceConnectedEvent += value; }
			remove { this._DeviceConnectedEvent -= value; }
		}

		public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent {
			add { this._DeviceDisconnectedEvent += value; }
			remove { this._DeviceDisconnectedEvent -= value; }
		}

		public abstract int deviceCount { get; }
		public abstract PlatformInputManager primaryInputManager { get; }
		public abstract IInputSource inputSource { get; }
		public abstract InputSource inputSourceType { get; }

		public abstract void Initialize();
		public abstract void Update(UpdateLoopType currentUpdateLoop);
		public abstract void OnDestroy();
		public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
		public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
		public abstract void SystemDeviceConnected();
		public abstract void SystemDeviceDisconnected();
		public abstract void SetUnityJoystickId(int joystickId, int unityJoystickId);
		public abstract IUnifiedMouseSource GetUnifiedMouseSource();
		public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
	}
}
