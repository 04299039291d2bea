/*
 * Gives a shared platform initializer that, only on macOS, builds a JoystickSetup connected to
 * ReInput callbacks; on other platforms it sets up nothing. GetPlatformInitializer creates the
 * single instance, Initialize builds the setup, and CreateTool returns identifier tools.
 */
using System;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;

namespace Rewired.InputManagers
{
	[CustomObfuscation(rename = false)]
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
	internal class Initializer : PlatformInitializer
	{
		private static PlatformInitializer internalInitializer;

        public static PlatformInitializer GetPlatformInitializer() {
            // Created on first call and reused afterward, so callers share one instance.
            if(internalInitializer == null) {
                internalInitializer = new Initializer();
            }
            return internalInitializer;
        }

        public override object Initialize(ConfigVars configVars) {
            if(UnityTools.platform == Platform.OSX) {
                // The delegates let the setup fetch hardware joystick maps and new joystick ids
                // from ReInput.
                return new JoystickSetup(configVars,
                    new Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager>(ReInput.GetHardwareJoystickMap_InputManager),
                    new Func<int>(ReInput.GetNewJoystickId)
                    );

            } else {
                // Null means no joystick setup for this platform.
                return null;
            }
        }

        /// <summary>
        /// The input source string is ignored; each call returns a new tool.
        /// </summary>
        public override IElementIdentifierTool CreateTool(string inputSourceString) {
			return new ElementIdentifierTool();
		}
	}
}
