/*
 * Drives a scripted host through frames of virtual device events: plug, unplug, value sets and
 * focus changes. It checks that pads are found and named, and that their values reach the host
 * data. Each test builds a script and passes it to Start, then advances with RunTo before reading
 * Host.Controllers, Data or Output. Pad is a base script that a test can extend or change by text
 * replacement.
 */
using System.Linq;
using Rewired;
using Rewired.Data;
using Rewired.Platforms;
using Rewired.Utils;
using Xunit;

// J1-J3: the initializer, finding pads, and reading them, on virtual devices.
public class StartTests : HostTest {
    [Fact]
    public void TheInitializerGivesTheJoystickManagerOnMacOSOnly() {
        var initializer = (PlatformInitializer)Rewired.Utils.Platforms.OSX.Main.GetPlatformInitializer();
        Assert.IsAssignableFrom<PlatformInputManager>(initializer.Initialize(new ConfigVars()));
        // With the platform set to Windows, the same initializer gives null.
        UnityTools.platform = Platform.Windows;
        Assert.Null(initializer.Initialize(new ConfigVars()));
    }

    [Fact]
    public void PadsConnectWithTheirCountsAndDisconnectOnUnplug() {
        Start(Pad + @"
device pad2 like pad
  Product ""Twin Pad""
  LocationID 0x14200000
frame 0 plug pad
frame 2 plug pad2
frame 4 unplug pad
");
        RunTo(1);
        BridgedController pad = Assert.Single(Host.Controllers.Values);
        Assert.Equal("USB Gamepad", pad.productName);
        // The stock pad reports 4 axes, 10 buttons and 1 hat.
        Assert.Equal(new[] { 4, 10, 1 }, new[] { pad.hardwareAxisCount, pad.hardwareButtonCount, pad.hardwareHatCount });
        Assert.Equal(0, pad.sourceJoystick.rewiredId);
        RunTo(3);
        Assert.Equal(1, Host.Controllers.Values.Single(c => c.productName == "Twin Pad").sourceJoystick.rewiredId);
        RunTo(5);
        // After pad is unplugged at frame 4, only pad2's id 1 is left.
        Assert.Equal(new[] { 1 }, Host.Controllers.Keys.ToArray());
        Assert.Contains("frame 4: disconnected id 0", Output);
    }

    [Fact]
    public void StickButtonAndHatValuesReachTheHostData() {
        Start(Pad + @"
frame 0 plug pad
frame 2 set pad 2 255
frame 2 set pad 3 0
frame 2 set pad 7 1
frame 2 set pad 6 0
frame 3 set pad 7 0
");
        RunTo(2);
        // Element 2 set to 255 gives axis 0 at 1, and element 3 set to 0 gives axis 1 at -1.
        // Element 7 set to 1 presses button 0. The hat at element 6 set to 0 presses Up.
        ControllerDataUpdater data = Data(0);
        Assert.Equal(1f, data.axisValues[0]);
        Assert.Equal(-1f, data.axisValues[1]);
        Assert.True(data.buttonValues[0]);
        Assert.True(data.buttonValues[10]); // hat 0 Up, mapped after the 10 buttons
        Assert.False(data.buttonValues[11]);
        RunTo(3);
        Assert.False(data.buttonValues[0]);
    }

    [Fact]
    public void APressureButtonIsScaledOnItsReportedRange() {
        Start(@"
device pad
  collection 1:5
    button 9:1 0..100 8
  end
frame 0 plug pad
frame 2 set pad 2 100
");
        RunTo(2);
        // With a range of 0..100, the value 100 scales to 1, checked to 2 decimal places.
        Assert.Equal(1f, Data(0).buttonPressureValues[0], 2);
    }

    [Fact]
    public void ADeviceWithNoUsableElementsIsNotListed() {
        // The pad has only a misc element, so it has no axis, button or hat to read.
        Start(@"
device odd
  collection 1:5
    misc 0xff00:1 0..255 8
  end
frame 0 plug odd
");
        RunTo(2);
        Assert.Empty(Host.Controllers);
    }

    [Fact]
    public void APadWithButtonsOnlyIsRead() {
        Start(@"
device pad
  collection 1:5
    button 9:1-4
  end
frame 0 plug pad
frame 2 set pad 3 1
");
        RunTo(2);
        // Element 3 is the second of the four buttons.
        Assert.True(Data(0).buttonValues[1]);
    }

    [Fact]
    public void SteamVirtualPadsAreRenamedFromTheirNumber() {
        // Both pads get the IDs that the assertion below renames. The streaming pad copies them
        // through like and changes only its name.
        Start(Pad.Replace("USB Gamepad", "GamePad-2").Replace("VendorID 0x0079", "VendorID 0x045e").Replace("ProductID 0x0006", "ProductID 0x028e").Replace("LocationID 0x14100000", "Manufacturer \"Microsoft\"") + @"
device streaming like pad
  Product ""StreamingGamePad-3""
frame 0 plug pad
frame 0 plug streaming
");
        RunTo(1);
        // The names are sorted so the check does not depend on the order the pads connect.
        var names = Host.Controllers.Values.Select(c => c.productName + " " + c.hw_vendorId.ToString("x") + ":" + c.hw_productId.ToString("x")).OrderBy(n => n);
        Assert.Equal(new[] { "Steam Controller 2 28de:11fc", "Steam Controller 3 28de:11fc" }, names);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MovesOutOfFocusArriveOnlyWhenRunningInTheBackground(bool runInBackground) {
        Start(Pad + @"
frame 0 plug pad
frame 2 focus off
frame 2 set pad 2 255
frame 3 focus on
frame 3 set pad 3 0
");
        // This is set before the first RunTo, so it is already in force when focus is lost at
        // frame 2.
        ReInput.applicationRunInBackground = runInBackground;
        RunTo(2);
        Assert.Equal(runInBackground ? 1f : 0f, Data(0).axisValues[0]);
        RunTo(3);
        Assert.Equal(-1f, Data(0).axisValues[1]);
    }
}
