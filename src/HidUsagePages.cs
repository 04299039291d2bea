/// <summary>
/// Which HID usages the joystick parser treats as axes, hats and buttons.
/// </summary>
internal static class HidUsagePages {
    private const ushort GenericDesktopPage = 0x01;
    private const ushort SimulationPage = 0x02;
    private const ushort ButtonPage = 0x09;
    private const ushort HatSwitch = 0x39;

    /// <summary>
    /// Simulation controls that report a position: aileron, trims, anti-torque, collective, dive
    /// brake, elevator, rudder, throttle, toe brake, flaps, accelerator, brake, clutch, shifter,
    /// steering, turret and barrel.
    /// </summary>
    private static readonly ushort[] simulationAxes = {
        0xB0, 0xB1, 0xB2, 0xB5, 0xB6, 0xB8, 0xB9, 0xBA, 0xBB, 0xBF, 0xC3, 0xC4, 0xC5, 0xC6, 0xC7, 0xC8, 0xC9, 0xCA
    };

    public static bool IsKnownUsagePage(ushort page) {
        return page == GenericDesktopPage || page == SimulationPage || page == ButtonPage;
    }

    /// <summary>
    /// Every axis usage: Generic Desktop X to Wheel and Vx to Vno, and the simulation controls.
    /// </summary>
    public static bool IsForcedRangeUsage(ushort page, ushort usage) {
        if (page == GenericDesktopPage) return (usage >= 0x30 && usage <= 0x38) || (usage >= 0x40 && usage <= 0x46);
        if (page == SimulationPage) return System.Array.IndexOf(simulationAxes, usage) >= 0;
        return false;
    }

    public static bool IsArrayUsage(ushort page, ushort usage) {
        return page == GenericDesktopPage && usage == HatSwitch;
    }

    public static bool IsButtonUsage(ushort page, ushort usage) {
        return page == ButtonPage;
    }

    /// <summary>
    /// Button-page elements; the caller only asks for elements wider than one bit, which are
    /// pressure-sensitive buttons.
    /// </summary>
    public static bool IsUnsignedMaxUsage(ushort page, ushort usage) {
        return page == ButtonPage;
    }

    public static class GenericDesktop {
        public static bool IsJoystick(ushort usage) {
            return usage == 0x04 || usage == 0x05 || usage == 0x08;
        }
    }
}
