// The start: a short console program that does the host's part on a device file of the macOS
// stand-in. Usage: dotnet run --project example -- [--tool] [--enhanced] example/<file>
// (--enhanced turns on enhanced device support, which reads pads that have a driver through it)
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Platforms;
using StandIn;

/// <summary>
/// Reads the options and the device file, runs either the element identifier tool or the host part
/// frame by frame until two frames past the script's last frame, then stops it; returns 2 for bad
/// usage and 0 otherwise.
/// </summary>
internal static class Program {
    private static int Main(string[] args) {
        var options = new List<string>(args);
        // List.Remove takes out only the first copy and returns whether it found one, so each flag
        // may stand anywhere; for args "--tool f.txt" tool is true and options is left as
        // ["f.txt"].
        bool tool = options.Remove("--tool");
        bool enhanced = options.Remove("--enhanced");
        // Exactly one argument must remain after the flags are taken out; a repeated flag leaves
        // its second copy behind, so "--tool --tool f.txt" leaves two entries and gets the usage
        // message.
        if (options.Count != 1) {
            Console.Error.WriteLine("usage: Example [--tool] [--enhanced] <device file>");
            return 2;
        }
        var script = DeviceScript.Load(options[0]);
        var configVars = new ConfigVars();
        // Only HostPart receives configVars; ToolPart is built from the script alone, so
        // --enhanced has no effect with --tool.
        configVars.osxStandalone_useEnhancedDeviceSupport = enhanced;
        if (tool) {
            var run = new ToolPart(script);
            while (run.Frame <= script.LastFrame + 2) run.RunFrame(Console.WriteLine);
            // Stop is called once, after the last frame has run.
            run.Stop();
        } else {
            var run = new HostPart(script, configVars, Console.WriteLine);
            // Frames are paced as a 60 Hz host's, so the plug-in's worker threads keep up.
            while (run.Frame <= script.LastFrame + 2) {
                run.RunFrame();
                System.Threading.Thread.Sleep(16);
            }
            // Stop also prints anything the plug-in sent while it shut down.
            run.Stop();
        }
        return 0;
    }
}

/// <summary>
/// The host's part: starts the plug-in, runs it frame by frame on the device file and reports the
/// events, each change of a controller's axes and pressed buttons, and what the plug-in sent.
/// </summary>
internal sealed class HostPart {
    /// <summary>
    /// The plug-in's input manager, set once in the constructor; its events fill Controllers and
    /// Data.
    /// </summary>
    public readonly PlatformInputManager Manager;
    /// <summary>
    /// The connected controllers and their data, by host id.
    /// </summary>
    public readonly Dictionary<int, BridgedController> Controllers = new Dictionary<int, BridgedController>();
    /// <summary>
    /// Holds one updater per connected id, sized from the controller's axis and button counts; it
    /// always has the same keys as Controllers, because OnConnected sets both and OnDisconnected
    /// removes both.
    /// </summary>
    public readonly Dictionary<int, ControllerDataUpdater> Data = new Dictionary<int, ControllerDataUpdater>();
    /// <summary>
    /// The frame number for the script and for every printed line; RunFrame increments it after
    /// doing its work.
    /// </summary>
    public int Frame;
    private readonly DeviceScript script;
    private readonly Action<string> print;
    /// <summary>
    /// The last data line printed for each id, so ShowData prints only when a line changes.
    /// </summary>
    private readonly Dictionary<int, string> shown = new Dictionary<int, string>();
    /// <summary>
    /// How many escapes and output reports have been printed so far, and the last assertion sum and
    /// activity count that were printed; ShowSent prints only what lies beyond them.
    /// </summary>
    private int escapesShown, reportsShown, assertionsShown, activityShown;

    /// <summary>
    /// Order matters: MacOS.Install runs first and ReInput.configVars is set before the initializer
    /// is asked for. Every handler is attached before Manager.Initialize, so any connection raised
    /// during initialization already reaches OnConnected.
    /// </summary>
    public HostPart(DeviceScript script, ConfigVars configVars, Action<string> print) {
        this.script = script;
        this.print = print;
        MacOS.Install();
        ReInput.configVars = configVars;
        var initializer = (PlatformInitializer)Rewired.Utils.Platforms.OSX.Main.GetPlatformInitializer();
        Manager = (PlatformInputManager)initializer.Initialize(configVars);
        Manager.DeviceConnectedEvent += OnConnected;
        Manager.DeviceDisconnectedEvent += OnDisconnected;
        Manager.UpdateControllerInfoEvent += e => print("info: " + e.joystick.name + " id " + e.joystick.rewiredId + " input manager id " + e.joystick.inputManagerId);
        Manager.Initialize();
    }

    /// <summary>
    /// One frame: apply this frame's script lines and act on the vibration lines it returns, pump
    /// the run loop once, advance ReInput's frame, update the manager, pull each controller's data
    /// through the update delegate, print what changed and what was sent, then move to the next
    /// frame.
    /// </summary>
    public void RunFrame() {
        foreach (ScriptLine line in script.ApplyFrame(Frame)) {
            BridgedController controller;
            // Args[0] is the host id; a line for an id that is not connected is skipped.
            if (!Controllers.TryGetValue(int.Parse(line.Args[0]), out controller)) continue;
            // For "vibrate <id> <motor> <level>", Args[1] is the motor and Args[2] the level,
            // which is parsed with the invariant culture so "0.5" reads the same in every locale;
            // e.g. "vibrate 0 1 1.0" calls SetVibration(1.0f, 1) on controller 0. Every other verb
            // returned stops the vibration.
            if (line.Verb == "vibrate") controller.sourceJoystick.SetVibration(float.Parse(line.Args[2], System.Globalization.CultureInfo.InvariantCulture), int.Parse(line.Args[1]));
            else controller.sourceJoystick.StopVibration();
        }
        MacOS.RunLoopOnce();
        ReInput.AdvanceFrame();
        Manager.Update(ReInput.currentUpdateLoop);
        // The delegate is fetched after Update, then called with each controller's input manager
        // id and the updater for its host id.
        var update = Manager.GetInputDataUpdateDelegate();
        foreach (var pair in Controllers) {
            update(pair.Value.sourceJoystick.inputManagerId, Data[pair.Key]);
            ShowData(pair.Key);
        }
        ShowSent();
        Frame++;
    }

    public void Stop() {
        Manager.OnDestroy();
        ShowSent();
    }

    private void OnConnected(BridgedController controller) {
        int id = controller.sourceJoystick.rewiredId;
        Controllers[id] = controller;
        Data[id] = new ControllerDataUpdater(controller.axisCount, controller.buttonCount);
        print("frame " + Frame + ": connected \"" + controller.productName + "\" id " + id + " input manager id " + controller.sourceJoystick.inputManagerId
            + ", " + controller.hardwareAxisCount + " axes, " + controller.hardwareButtonCount + " buttons, " + controller.hardwareHatCount + " hats"
            + (controller.hw_supportsVibration ? ", " + controller.hw_localVibrationMotorCount + " motors" : ""));
    }

    /// <summary>
    /// All three entries are removed, so a pad that comes back prints its first data line again
    /// even if it matches the last one shown.
    /// </summary>
    private void OnDisconnected(ControllerDisconnectedEventArgs args) {
        Controllers.Remove(args.rewiredId);
        Data.Remove(args.rewiredId);
        shown.Remove(args.rewiredId);
        print("frame " + Frame + ": disconnected id " + args.rewiredId);
    }

    /// <summary>
    /// Builds "axes" with each value to two decimals, then ", pressed buttons" with the index of
    /// every button that is down or has pressure above zero; axes 0.5 and -1 with button 2 down
    /// give "axes 0.50 -1.00, pressed buttons 2".
    /// </summary>
    private void ShowData(int id) {
        ControllerDataUpdater data = Data[id];
        var text = new System.Text.StringBuilder("axes");
        foreach (float value in data.axisValues) text.Append(' ').Append(value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        text.Append(", pressed buttons");
        for (int i = 0; i < data.buttonCount; i++) {
            if (data.buttonValues[i] || data.buttonPressureValues[i] > 0f) text.Append(' ').Append(i);
        }
        string line = text.ToString();
        string last;
        if (shown.TryGetValue(id, out last) && last == line) return;
        shown[id] = line;
        print("frame " + Frame + ": id " + id + " " + line);
    }

    /// <summary>
    /// The MacOS lists only grow, so each counter marks how far that list has been printed and
    /// every entry is printed once. Power assertions are tracked through the sum of created and
    /// released, which changes whenever either total rises.
    /// </summary>
    private void ShowSent() {
        var escapes = MacOS.Escapes();
        for (; escapesShown < escapes.Count; escapesShown++) print("frame " + Frame + ": rumble escape " + escapes[escapesShown].Key + " bytes [" + string.Join(" ", escapes[escapesShown].Value) + "]");
        var reports = MacOS.OutputReports();
        for (; reportsShown < reports.Count; reportsShown++) print("frame " + Frame + ": output report [" + string.Join(" ", reports[reportsShown]) + "]");
        int assertions = MacOS.AssertionsCreated() + MacOS.AssertionsReleased();
        if (assertions != assertionsShown) print("frame " + Frame + ": power assertions created " + MacOS.AssertionsCreated() + ", released " + MacOS.AssertionsReleased());
        assertionsShown = assertions;
        int activity = MacOS.ActivityCalls();
        if (activity != activityShown) print("frame " + Frame + ": system activity calls " + activity);
        activityShown = activity;
    }
}

/// <summary>
/// The host's part for the element identifier tool: runs the tool each frame and reports its text
/// when it changes.
/// </summary>
internal sealed class ToolPart {
    public readonly IElementIdentifierTool Tool;
    /// <summary>
    /// The tool writes its display into this object's text, which RunFrame compares and prints.
    /// </summary>
    public readonly GUIText Text = new GUIText();
    public int Frame;
    private readonly DeviceScript script;
    private string shown;

    public ToolPart(DeviceScript script) {
        this.script = script;
        MacOS.Install();
        // CreateTool is called with null here.
        Tool = ((PlatformInitializer)Rewired.Utils.Platforms.OSX.Main.GetPlatformInitializer()).CreateTool(null);
        Tool.Initialize(Text);
    }

    public void RunFrame(Action<string> print) {
        // The lines ApplyFrame returns are discarded, so vibrate lines have no effect in this
        // part.
        script.ApplyFrame(Frame);
        MacOS.RunLoopOnce();
        ReInput.AdvanceFrame();
        Tool.Update();
        // shown starts null, so the first frame prints unless the tool's text is also null.
        if (Text.text != shown) print("frame " + Frame + ":\n" + Text.text);
        shown = Text.text;
        Frame++;
    }

    public void Stop() {
        Tool.OnDestroy();
    }
}
