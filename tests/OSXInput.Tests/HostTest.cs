using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;
using StandIn;

/// <summary>
/// Runs the example's host part on a device file given as text, on fresh stand-ins.
/// </summary>
public abstract class HostTest : IDisposable {
    /// <summary>
    /// A USB game pad: cookies 1 collection, 2 X, 3 Y (8-bit), 4 Z, 5 Rz (16-bit), 6 hat, 7..16 buttons.
    /// </summary>
    protected const string Pad = @"
device pad
  Product ""USB Gamepad""
  VendorID 0x0079
  ProductID 0x0006
  LocationID 0x14100000
  collection 1:5
    axis 1:48-49 0..255 8
    axis 1:50 0..65535 16
    axis 1:53 0..65535 16
    hat 1:57 0..7 4
    button 9:1-10
  end
";
    internal HostPart Host;
    protected readonly List<string> Output = new List<string>();

    protected HostTest() {
        MacOS.Reset();
        ReInput.Reset();
    }

    protected void Start(string script, bool enhancedDeviceSupport = false) {
        var config = new ConfigVars();
        config.osxStandalone_useEnhancedDeviceSupport = enhancedDeviceSupport;
        Host = new HostPart(DeviceScript.Parse(script), config, Output.Add);
    }

    protected void RunTo(int frame) {
        while (Host.Frame <= frame) Host.RunFrame();
    }

    internal ControllerDataUpdater Data(int id) {
        return Host.Data[id];
    }

    public void Dispose() {
        if (Host != null) Host.Stop();
    }
}
