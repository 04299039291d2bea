// Stand-in of the host input library for this project: the types of Rewired.HID and
// Rewired.HID.Drivers that the plug-in uses, with one plain driver for one test pad.
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

namespace Rewired.HID {

	public enum DeviceConnectionType {
		Unknown,
		USB,
		Bluetooth,
	}

	public class HIDControllerElement {
		public struct HIDInfo {
			public ushort usagePage;
			public ushort usage;
		}
	}

	/// <summary>
	/// One output report: its id and its bytes in unmanaged memory.
	/// </summary>
	public struct OutputReport {
		public byte reportId;
		public IntPtr buffer;
		public int reportLength;

		public OutputReport(byte reportId, IntPtr buffer, int reportLength) {
			this.reportId = reportId;
			this.buffer = buffer;
			this.reportLength = reportLength;
		}

		public bool IsValid {
			get { return this.buffer != IntPtr.Zero && this.reportLength > 0; }
		}
	}

	/// <summary>
	/// Hands a driver's output reports to the device's writer. After Dispose nothing is written.
	/// </summary>
	public class HidOutputReportHandler {

		public delegate bool WriteReportDelegate(OutputReport report);

		private WriteReportDelegate writeReport;

		public HidOutputReportHandler(WriteReportDelegate writeReport) {
			this.writeReport = writeReport;
		}

		public void WriteReport(OutputReport report) {
			var write = this.writeReport;
			if(write != null) write(report);
		}

		public void Dispose() {
			this.writeReport = null;
		}
	}
}

namespace Rewired.HID.Drivers {

	/// <summary>
	/// The one driver of the stand-in, for the "Plain Test Pad" (vendor 0x1209, product 0x0D01).
	/// Input report (8 bytes): id 1; four axes 0..255 with 128 the centre; 16 buttons as a
	/// little-endian bitfield; a hat 0..7 clockwise from up, any other value centred.
	/// Output report: id 2, two bytes, the levels 0..255 of motor 0 and motor 1.
	/// Reports are parsed on the thread that runs the native run loop, and read from it too.
	/// </summary>
	public class HIDDeviceDriver {

		public const int PlainTestPadVendorId = 0x1209;
		public const int PlainTestPadProductId = 0x0D01;
		public const int PlainTestPadDriverId = 0;

		private const byte InputReportId = 1;
		private const int InputReportLength = 8;
		private const byte OutputReportId = 2;

		private readonly InitArgs args;
		private readonly byte[] axes = { 128, 128, 128, 128 };
		private readonly byte[] hats = { 8 };
		private int buttons;
		private readonly float[] motorLevels = new float[2];
		private NativeBuffer outputBuffer = new NativeBuffer(2);

		private HIDDeviceDriver(InitArgs args) {
			this.args = args;
		}

		public static int FindDriverId(int vendorId, int productId) {
			if(vendorId == PlainTestPadVendorId && productId == PlainTestPadProductId) return PlainTestPadDriverId;
			return -1;
		}

		public static HIDDeviceDriver GetDriver(int driverId, InitArgs args) {
			if(driverId == PlainTestPadDriverId) return new HIDDeviceDriver(args);
			return null;
		}

		public int AxisCount {
			get { return this.axes.Length; }
		}

		public int ButtonCount {
			get { return 16; }
		}

		public int HatCount {
			get { return this.hats.Length; }
		}

		public int MotorCount {
			get { return this.motorLevels.Length; }
		}

		/// <summary>
		/// Input arrives through ParseInputReport and output is sent at once, so the plain pad has
		/// no work to do per update loop.
		/// </summary>
		public void Update(UpdateLoopType updateLoop) {
		}

		public void ParseInputReport(IntPtr buffer, int length, double timestamp) {
			if(buffer == IntPtr.Zero || length < InputReportLength) return;
			if(Marshal.ReadByte(buffer, 0) != InputReportId) return;

			for(int i = 0; i < this.axes.Length; i++) this.axes[i] = Marshal.ReadByte(buffer, 1 + i);

			this.buttons = Marshal.ReadByte(buffer, 5) | (Marshal.ReadByte(buffer, 6) << 8);
			this.hats[0] = Marshal.ReadByte(buffer, 7);
		}

		/// <summary>
		/// The plain pad has no features beyond axes, buttons, a hat and two motors.
		/// </summary>
		public Controller.Extension CreateControllerExtension() {
			return null;
		}

		/// <summary>
		/// -1..1 from the raw byte: 128 is 0, 255 is 1, 0 clamps to -1.
		/// </summary>
		public float GetAxis(int index) {
			return MathTools.Clamp((this.axes[index] - 128) / 127f, -1f, 1f);
		}

		public int GetAxisRaw(int index) {
			return this.axes[index];
		}

		public bool GetButton(int index) {
			return ((this.buttons >> index) & 1) != 0;
		}

		/// <summary>
		/// Hundredths of a degree clockwise from up (0, 4500 … 31500), or the centred value (-1).
		/// </summary>
		public int GetHat(int index) {
			int position = this.hats[index];
			if(position > 7) return this.args.hatCenteredValue;
			return position * this.args.hatStepValue;
		}

		public void SetVibration(int motor, float level) {
			if(motor < 0 || motor >= this.motorLevels.Length) return;

			this.motorLevels[motor] = MathTools.Clamp01(level);
			this.SendMotorLevels();
		}

		public void StopVibration() {
			for(int i = 0; i < this.motorLevels.Length; i++) this.motorLevels[i] = 0f;
			this.SendMotorLevels();
		}

		private void SendMotorLevels() {
			if(this.outputBuffer == null) return;

			for(int i = 0; i < this.motorLevels.Length; i++) {
				this.outputBuffer[i] = (byte)MathTools.Clamp((int)(this.motorLevels[i] * 255f), 0, 255);
			}

			this.args.writeReport(new OutputReport(OutputReportId, this.outputBuffer, this.outputBuffer.Length));
		}

		public void Dispose() {
			if(this.outputBuffer == null) return;

			this.outputBuffer.Dispose();
			this.outputBuffer = null;
		}

		/// <summary>
		/// What the device tells a driver: the update loops, the connection, the value ranges the
		/// host uses, the report sizes and the two ways to write an output report (at once, or
		/// through the output report handler).
		/// </summary>
		public class InitArgs {
			public readonly UpdateLoopType updateLoop;
			public readonly DeviceConnectionType connectionType;
			public readonly int axisMaxValue;
			public readonly int axisMinValue;
			public readonly int hatCenteredValue;
			public readonly int hatStepValue;
			public readonly int inputReportSize;
			public readonly int outputReportSize;
			public readonly Func<OutputReport, bool> writeReportNow;
			public readonly Action<OutputReport> writeReport;

			public InitArgs(UpdateLoopType updateLoop, DeviceConnectionType connectionType, int axisMaxValue, int axisMinValue, int hatCenteredValue, int hatStepValue, int inputReportSize, int outputReportSize, Func<OutputReport, bool> writeReportNow, Action<OutputReport> writeReport) {
				this.updateLoop = updateLoop;
				this.connectionType = connectionType;
				this.axisMaxValue = axisMaxValue;
				this.axisMinValue = axisMinValue;
				this.hatCenteredValue = hatCenteredValue;
				this.hatStepValue = hatStepValue;
				this.inputReportSize = inputReportSize;
				this.outputReportSize = outputReportSize;
				this.writeReportNow = writeReportNow;
				this.writeReport = writeReport;
			}
		}
	}
}
