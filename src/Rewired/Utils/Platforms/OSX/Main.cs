/*
 * Exposes the macOS initializer through a public static entry point that editors and property
 * browsers hide.
 */
using System.ComponentModel;
using Rewired.InputManagers;

namespace Rewired.Utils.Platforms.OSX
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public static class Main
    {

		public static object GetPlatformInitializer() {
            return Initializer.GetPlatformInitializer(); 
        }
    }
}
