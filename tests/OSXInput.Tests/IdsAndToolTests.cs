/*
 * Checks that pads keep their ids when they come back, using the reconnect example script, and
 * checks the element identifier tool's text through ToolPart: the current pad's values, Plus
 * moving to the next pad and wrapping, and a pad read through its driver.
 */
using System.IO;
using System.Linq;
using Rewired;
using StandIn;
using UnityEngine;
using Xunit;

// J8: a pad that comes back gets its ids back. J9: the element identifier tool.
public class IdsAndToolTests : HostTest {
    private string Ids(string product) {
        // Single throws unless exactly one connected controller has this product name.
        var pad = Host.Controllers.Values.Single(c => c.productName == product).sourceJoystick;
        // Gives "rewiredId/inputManagerId", e.g. "0/0".
        return pad.rewiredId + "/" + pad.inputManagerId;
    }

    [Fact]
    public void AReturningPadGetsItsIdsBackEvenBesideANewPadThatSortsFirst() {
        // The path is relative to the test run's working directory, five levels up to where the
        // example folder is.
        Start(File.ReadAllText("../../../../../example/reconnect.txt"));
        RunTo(0);
        Assert.Equal(new[] { "0/0", "1/1" }, new[] { Ids("Pad A"), Ids("Pad B") });
        RunTo(4);
        Assert.Equal(new[] { "0/0", "1/1" }, new[] { Ids("Pad A"), Ids("Pad B") });
        RunTo(8);
        // The ids of A and B are unchanged at frames 0, 4 and 8, and Pad C gets 2/2 rather than
        // taking A's or B's.
        Assert.Equal(new[] { "0/0", "1/1", "2/2" }, new[] { Ids("Pad A"), Ids("Pad B"), Ids("Pad C") });
    }

    [Fact]
    public void TheToolShowsTheCurrentPadsValuesAndPlusSwitchesPadsAndWraps() {
        // pad2 copies pad with its own product name and location; frame 1 sets two of pad's
        // values, and frames 2 and 3 each press Plus.
        var tool = new ToolPart(DeviceScript.Parse(Pad + "device pad2 like pad\n  Product \"Twin Pad\"\n  LocationID 0x14200000\n"
            + "frame 0 plug pad\nframe 0 plug pad2\nframe 1 set pad 2 255\nframe 1 set pad 8 1\nframe 2 key Plus\nframe 3 key Plus\n"));
        try {
            tool.RunFrame(s => { });
            // Two frames have to run before the values set in frame 1 appear in the text.
            tool.RunFrame(s => { });
            Assert.Contains("Current OSX device 0: USB Gamepad", tool.Text.text);
            Assert.Contains("Stick 0 Axis X: = 65536", tool.Text.text);
            Assert.Contains("Buttons  = 1", tool.Text.text);
            // The first Plus moves to device 1 and the second wraps back to device 0.
            tool.RunFrame(s => { });
            Assert.Contains("Current OSX device 1: Twin Pad", tool.Text.text);
            tool.RunFrame(s => { });
            Assert.Contains("Current OSX device 0: USB Gamepad", tool.Text.text);
        } finally {
            // Stop runs in the finally, so the tool is destroyed even when an assertion fails.
            tool.Stop();
        }
    }

    [Fact]
    public void TheToolReadsADriverPadThroughItsDriver() {
        var tool = new ToolPart(DeviceScript.Parse(File.ReadAllText("../../../../../example/driver.txt")));
        try {
            // Frames 0 through 2 run before the text is checked.
            for (int frame = 0; frame <= 2; frame++) tool.RunFrame(s => { });
            Assert.Contains(" Axis 0: = 1 (255)", tool.Text.text);
        } finally {
            tool.Stop();
        }
    }
}
