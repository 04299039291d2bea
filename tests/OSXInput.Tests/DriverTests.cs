using System.IO;
using StandIn;
using Xunit;

// J4: a pad with a driver is read through whole input reports when enhanced device support is on.
public class DriverTests : HostTest {
    private static readonly string DriverPad = File.ReadAllText("../../../../../example/driver.txt");

    [Fact]
    public void ReportsReachTheHostDataThroughTheDriverAndVibrationGoesOutAsAReport() {
        Start(DriverPad, enhancedDeviceSupport: true);
        RunTo(2);
        var data = Data(0);
        Assert.Equal(new[] { 1f, -1f }, new[] { data.axisValues[0], data.axisValues[1] });
        RunTo(3);
        Assert.True(data.buttonValues[0]);
        RunTo(4);
        Assert.False(data.buttonValues[0]);
        Assert.True(data.buttonValues[16 + 1]); // hat 0 Right, after the 16 buttons and Up
        RunTo(8);
        Assert.Equal(new byte[] { 2, 0, 127 }, MacOS.OutputReports()[0]);
    }

    [Fact]
    public void WithoutEnhancedSupportThePadIsReadThroughItsElements() {
        Start(DriverPad);
        RunTo(5);
        var data = Data(0);
        Assert.Equal(0f, data.axisValues[0]);
        Assert.False(Host.Controllers[0].hw_supportsVibration);
        RunTo(7);
        Assert.Equal(1f, data.axisValues[0]);
        Assert.True(data.buttonValues[0]);
    }
}
