// Stand-in device-file reader: reads the plain-text files that describe virtual HID devices and
// what happens to them frame by frame, and applies each frame through the macOS stand-in (MacOS).
//
// Format (one statement a line; '#' starts a comment; indentation is free):
//
//   device NAME [like OTHER]      starts a device block (a copy of OTHER's block, when given);
//                                 the block runs to the next `device` or `frame` line
//     Product "USB Gamepad"       a property: quoted value = string, else a number (decimal or 0x
//     VendorID 0x0079             hex) - IOKit keys: Product, Manufacturer, SerialNumber, Transport,
//                                 VendorID, ProductID, VersionNumber, LocationID, PrimaryUsagePage,
//                                 PrimaryUsage, MaxInputReportSize, ... (Product defaults to NAME;
//                                 the primary usage to that of the first top-level collection)
//     class Xbox360ControllerClass  an IOKit class the device conforms to (besides IOHIDDevice)
//     motors 2                    force-feedback motor count (0: no force feedback)
//     collection 1:5              a collection (usage page:usage); its elements follow until `end`
//       axis 1:48 0..255 8        KIND PAGE:USAGE[-LAST] [MIN..MAX [REPORTSIZE]]: KIND misc (IOKit
//       hat 1:57 0..7 4           type 1), axis (3), button (2), output (129), feature (257); hat
//       button 9:1-10 0..1 1      = misc. PAGE:FIRST-LAST adds one element per usage. Defaults:
//     end                         0..1, report size = bits of MAX. Cookies count from 1 in order.
//
//   frame N VERB ARGS...          timed lines, applied by ApplyFrame(N) in file order:
//     plug NAME | unplug NAME     plug or unplug the device (created at its first use)
//     set NAME COOKIE VALUE       set an element's value (queues it to the listening code)
//     report NAME HEX...          send an input report (byte 0 = report id), e.g. `01 7f 80` or `017f80`
//     key KEYCODE...              keys held this frame (UnityEngine.KeyCode names, e.g. Plus, Minus)
//     wait SECONDS                advance the host clock
//     focus off|on                the application loses or gets back the focus (joystick input is
//                                 allowed only with the focus, unless it runs in the background)
//     vibrate ID MOTOR LEVEL | stop ID   returned to the host's part (ID = the host's controller id)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace StandIn {

	public sealed class ScriptLine {
		public int Frame;
		public string Verb;
		public string[] Args;
	}

	public sealed class DeviceScript {
		private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int> {
			{ "misc", 1 }, { "hat", 1 }, { "button", 2 }, { "axis", 3 }, { "output", 129 }, { "feature", 257 }, { "collection", 513 },
		};
		private static readonly Dictionary<string, int> ArgCounts = new Dictionary<string, int> {
			{ "plug", 1 }, { "unplug", 1 }, { "set", 3 }, { "report", -2 }, { "key", -1 }, { "wait", 1 }, { "focus", 1 }, { "vibrate", 3 }, { "stop", 1 },
		};
		private readonly Dictionary<string, DeviceSpec> specs = new Dictionary<string, DeviceSpec>();
		private readonly Dictionary<string, uint> devices = new Dictionary<string, uint>();
		private readonly List<ScriptLine> lines = new List<ScriptLine>();

		public int LastFrame { get; private set; }

		public static DeviceScript Load(string path) {
			return Parse(File.ReadAllText(path));
		}

		public static DeviceScript Parse(string text) {
			var script = new DeviceScript();
			DeviceSpec device = null;
			var open = new Stack<ElementSpec>();
			string[] rows = text.Split('\n');
			for (int n = 0; n < rows.Length; n++) {
				try {
					List<string> t = Tokenize(rows[n]);
					if (t.Count == 0) continue;
					string word = t[0];
					if (word == "device" || word == "frame") {
						if (open.Count > 0) throw new FormatException("collection without end");
						device = null;
					}
					if (word == "device") {
						if (t.Count != 2 && !(t.Count == 4 && t[2] == "like")) throw new FormatException("expected: device NAME [like OTHER]");
						if (script.specs.ContainsKey(t[1])) throw new FormatException("device " + t[1] + " defined twice");
						device = t.Count == 4 ? Copy(script.Spec(t[3]), t[1]) : new DeviceSpec { Name = t[1] };
						script.specs.Add(t[1], device);
					} else if (word == "frame") {
						script.lines.Add(script.ParseFrameLine(t));
					} else if (device == null) {
						throw new FormatException("'" + word + "' outside a device block");
					} else if (word == "end") {
						if (open.Count == 0) throw new FormatException("end without collection");
						open.Pop();
					} else if (word == "class") {
						Expect(t, 2);
						device.Classes.Add(t[1]);
					} else if (word == "motors") {
						Expect(t, 2);
						device.Motors = (int)Number(t[1]);
					} else if (Kinds.ContainsKey(word)) {
						List<ElementSpec> siblings = open.Count > 0 ? open.Peek().Children : device.Elements;
						foreach (ElementSpec e in ParseElements(t)) {
							siblings.Add(e);
							if (word == "collection") open.Push(e);
						}
					} else {
						Expect(t, 2);
						if (t[1].StartsWith("\"")) device.Strings[word] = t[1].Substring(1);
						else device.Numbers[word] = Number(t[1]);
					}
				} catch (Exception ex) when (ex is FormatException || ex is OverflowException) {
					throw new FormatException("line " + (n + 1) + ": " + ex.Message + ": " + rows[n].Trim());
				}
			}
			if (open.Count > 0) throw new FormatException("collection without end at end of file");
			return script;
		}

		/// <summary>
		/// Applies frame N: plug, unplug, set and report through MacOS (creating each device at its
		/// first use), the frame's keys (none when it has no key line), waits and focus through ReInput.
		/// Returns the other lines (vibrate, stop) for the host's part.
		/// </summary>
		public IList<ScriptLine> ApplyFrame(int frame) {
			var rest = new List<ScriptLine>();
			var keys = new List<UnityEngine.KeyCode>();
			foreach (ScriptLine line in lines) {
				if (line.Frame != frame) continue;
				string[] a = line.Args;
				switch (line.Verb) {
					case "plug": MacOS.Plug(Device(a[0])); break;
					case "unplug": MacOS.Unplug(Device(a[0])); break;
					case "set": MacOS.SetValue(Device(a[0]), (int)Number(a[1]), Number(a[2])); break;
					case "report": MacOS.SendReport(Device(a[0]), Hex(a)); break;
					case "key":
						foreach (string k in a) keys.Add(Key(k));
						break;
					case "wait": Rewired.ReInput.AddTime(double.Parse(a[0], CultureInfo.InvariantCulture)); break;
					case "focus": Rewired.ReInput.SetFocus(a[0] == "on"); break;
					default: rest.Add(line); break;
				}
			}
			Rewired.ReInput.controllers.Keyboard.SetKeysDown(keys.ToArray());
			return rest;
		}

		private ScriptLine ParseFrameLine(List<string> t) {
			if (t.Count < 3) throw new FormatException("expected: frame N VERB ARGS...");
			var line = new ScriptLine { Frame = (int)Number(t[1]), Verb = t[2], Args = t.GetRange(3, t.Count - 3).ToArray() };
			int count;
			if (line.Frame < 0) throw new FormatException("negative frame");
			if (!ArgCounts.TryGetValue(line.Verb, out count)) throw new FormatException("unknown verb " + line.Verb);
			if (count >= 0 ? line.Args.Length != count : line.Args.Length < -count) throw new FormatException("wrong number of arguments");
			if (line.Verb == "plug" || line.Verb == "unplug" || line.Verb == "set" || line.Verb == "report") Spec(line.Args[0]);
			if (line.Verb == "set") { Number(line.Args[1]); Number(line.Args[2]); }
			if (line.Verb == "report") Hex(line.Args);
			if (line.Verb == "wait") double.Parse(line.Args[0], CultureInfo.InvariantCulture);
			if (line.Verb == "focus" && line.Args[0] != "on" && line.Args[0] != "off") throw new FormatException("expected: focus off|on");
			if (line.Verb == "key") foreach (string k in line.Args) Key(k);
			LastFrame = Math.Max(LastFrame, line.Frame);
			return line;
		}

		private static List<ElementSpec> ParseElements(List<string> t) {
			bool collection = t[0] == "collection";
			if (collection ? t.Count != 2 : t.Count < 2 || t.Count > 4) throw new FormatException("expected: " + (collection ? "collection PAGE:USAGE" : t[0] + " PAGE:USAGE[-LAST] [MIN..MAX [REPORTSIZE]]"));
			string[] usage = t[1].Split(':');
			if (usage.Length != 2) throw new FormatException("expected PAGE:USAGE, got " + t[1]);
			string[] range = usage[1].Split('-');
			long first = Number(range[0]), last = range.Length == 2 && !collection ? Number(range[1]) : first;
			if (range.Length > 2 || (range.Length == 2 && collection) || last < first) throw new FormatException("bad usage " + t[1]);
			long min = 0, max = collection ? 0 : 1;
			if (t.Count > 2) {
				int dots = t[2].IndexOf("..", StringComparison.Ordinal);
				if (dots < 0) throw new FormatException("expected MIN..MAX, got " + t[2]);
				min = Number(t[2].Substring(0, dots));
				max = Number(t[2].Substring(dots + 2));
			}
			int size = t.Count > 3 ? (int)Number(t[3]) : collection ? 0 : Math.Max(1, 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)Math.Max(max, 1)));
			var list = new List<ElementSpec>();
			for (long u = first; u <= last; u++)
				list.Add(new ElementSpec { Type = Kinds[t[0]], UsagePage = (int)Number(usage[0]), Usage = (int)u, Min = min, Max = max, ReportSize = size });
			return list;
		}

		private uint Device(string name) {
			uint id;
			if (!devices.TryGetValue(name, out id)) {
				id = MacOS.AddDevice(Spec(name));
				devices.Add(name, id);
			}
			return id;
		}

		private DeviceSpec Spec(string name) {
			DeviceSpec spec;
			if (!specs.TryGetValue(name, out spec)) throw new FormatException("unknown device " + name);
			return spec;
		}

		private static DeviceSpec Copy(DeviceSpec from, string name) {
			return new DeviceSpec {
				Name = name,
				Strings = new Dictionary<string, string>(from.Strings),
				Numbers = new Dictionary<string, long>(from.Numbers),
				Classes = new List<string>(from.Classes),
				Motors = from.Motors,
				Elements = CopyElements(from.Elements),
			};
		}

		private static List<ElementSpec> CopyElements(List<ElementSpec> from) {
			var list = new List<ElementSpec>();
			foreach (ElementSpec e in from)
				list.Add(new ElementSpec { Type = e.Type, UsagePage = e.UsagePage, Usage = e.Usage, Min = e.Min, Max = e.Max, ReportSize = e.ReportSize, Children = CopyElements(e.Children) });
			return list;
		}

		/// <summary>The report bytes of `report NAME HEX...`: every argument after the name.</summary>
		private static byte[] Hex(string[] args) {
			var hex = new StringBuilder();
			for (int i = 1; i < args.Length; i++) hex.Append(args[i]);
			if (hex.Length == 0 || hex.Length % 2 != 0) throw new FormatException("expected whole hex bytes");
			try {
				return Convert.FromHexString(hex.ToString());
			} catch (FormatException) {
				throw new FormatException("bad hex bytes " + hex);
			}
		}

		private static UnityEngine.KeyCode Key(string name) {
			UnityEngine.KeyCode key;
			if (char.IsDigit(name[0]) || !Enum.TryParse(name, true, out key)) throw new FormatException("unknown key " + name);
			return key;
		}

		private static long Number(string s) {
			bool negative = s.StartsWith("-");
			string digits = negative ? s.Substring(1) : s;
			long value;
			bool ok = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? long.TryParse(digits.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
				: long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out value);
			if (!ok) throw new FormatException("bad number " + s);
			return negative ? -value : value;
		}

		private static void Expect(List<string> t, int count) {
			if (t.Count != count) throw new FormatException("expected " + (count - 1) + " value(s) after " + t[0]);
		}

		/// <summary>
		/// Splits at white space; a "quoted string" is one token, kept with a leading quote mark so
		/// the parser can tell strings from numbers. '#' outside quotes starts a comment.
		/// </summary>
		private static List<string> Tokenize(string row) {
			var tokens = new List<string>();
			int i = 0;
			while (i < row.Length) {
				char c = row[i];
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '#') break;
				if (c == '"') {
					int end = row.IndexOf('"', i + 1);
					if (end < 0) throw new FormatException("unterminated string");
					tokens.Add(row.Substring(i, end - i));
					i = end + 1;
					continue;
				}
				int start = i;
				while (i < row.Length && !char.IsWhiteSpace(row[i]) && row[i] != '#') i++;
				tokens.Add(row.Substring(start, i - start));
			}
			return tokens;
		}
	}
}
