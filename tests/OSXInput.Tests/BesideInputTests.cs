/*
 * Runs HostPart over scripted device files to check rumble output, calls that keep the display
 * awake, and pads filtered out by the SDL ignore variable. Each test builds the host with Start
 * and advances with RunTo from HostTest, then reads what the plug-in sent from the lists MacOS
 * keeps. Rumble is awaited with paced frames, since it leaves on another thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using StandIn;
using Xunit;

// J5-J7: vibration, keeping the display awake, and the SDL ignore lists, run from the host's part.
public class BesideInputTests : HostTest {
    /// <summary>
    /// One pad of class Xbox360ControllerClass with two motors: usages 48 to 49 on page 1 as 16-bit
    /// axes from -32768 to 32767, and buttons 1 to 10 on page 9, plugged at frame 0.
    /// </summary>
    private const string Pad360 = @"
device pad
  Product ""Controller""
  VendorID 0x045e
  ProductID 0x028e
  LocationID 0x14100000
  class Xbox360ControllerClass
  motors 2
  collection 1:5
    axis 1:48-49 -32768..32767 16
    button 9:1-10
  end
frame 0 plug pad
";

    /// <summary>
    /// Runs paced frames until the condition holds, for at most two seconds, since rumble goes out
    /// on a worker thread.
    /// </summary>
    private bool RunUntil(Func<bool> condition) {
        var clock = Stopwatch.StartNew();
        // The condition is checked before each frame, and once more on return, so one that becomes
        // true on the final frame still passes.
        while (!condition() && clock.ElapsedMilliseconds < 2000) {
            Host.RunFrame();
            System.Threading.Thread.Sleep(5);
        }
        return condition();
    }

    private bool Transmitted(byte left, byte right) {
        // Escapes accumulate, so this matches any escape with key 1 whose bytes are exactly left
        // then right, whenever it was sent.
        return MacOS.Escapes().Any(e => e.Key == 1 && e.Value.SequenceEqual(new[] { left, right }));
    }

    [Fact]
    public void A360PadRumblesWithTheLevelsAndStopSendsZeros() {
        // Motor 0 at 0.5 and motor 1 at 1.0 in frame 2; the test expects these to arrive as the
        // bytes 127 and 255.
        Start(Pad360 + "frame 2 vibrate 0 0 0.5\nframe 2 vibrate 0 1 1.0\n");
        RunTo(2);
        Assert.True(Host.Controllers[0].hw_supportsVibration);
        Assert.True(RunUntil(() => Transmitted(127, 255)));
        // Stop is called on the joystick directly, not through the script.
        Host.Controllers[0].sourceJoystick.StopVibration();
        Assert.True(RunUntil(() => Transmitted(0, 0)));
    }

    [Fact]
    public void APadThatIsNot360ClassDoesNotRumble() {
        // Without the class line the pad still declares two motors and gets a vibrate line, yet no
        // escape at all may be sent.
        Start(Pad360.Replace("class Xbox360ControllerClass", "") + "frame 2 vibrate 0 0 1.0\n");
        RunTo(4);
        Assert.False(Host.Controllers[0].hw_supportsVibration);
        Assert.Empty(MacOS.Escapes());
    }

    [Fact]
    public void InputKeepsTheDisplayAwakeAtMostOnceEveryThirtySeconds() {
        // Expected counts: none by frame 3, one once the value set at frame 4 has run, and two by
        // frame 6, after the second wait of 31.
        Start(Pad + "frame 0 plug pad\nframe 2 wait 31\nframe 4 set pad 2 255\nframe 5 set pad 2 0\nframe 6 wait 31\n");
        RunTo(3);
        Assert.Equal(0, MacOS.ActivityCalls());
        RunTo(5);
        Assert.Equal(1, MacOS.ActivityCalls());
        RunTo(6);
        Assert.Equal(2, MacOS.ActivityCalls());
    }

    [Fact]
    public void AnIgnoredPadDoesNotConnectWhileAnotherDoes() {
        // The variable must be set before LoadIgnoreLists reads it. pad2 differs only in ProductID
        // and LocationID, so the single connected pad must be pad2 with 0x0011; the finally clears
        // the variable and reloads so the entry does not reach later tests.
        Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", "0x0079/0x0006");
        try {
            ControllerIgnoreList.EnsureInitialized();
            ControllerIgnoreList.LoadIgnoreLists();
            Start(Pad + "device pad2 like pad\n  ProductID 0x0011\n  LocationID 0x14200000\nframe 0 plug pad\nframe 0 plug pad2\n");
            RunTo(1);
            Assert.Equal(0x0011, Assert.Single(Host.Controllers.Values).hw_productId);
        } finally {
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", null);
            ControllerIgnoreList.LoadIgnoreLists();
        }
    }
}
