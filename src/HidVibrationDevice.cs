/// <summary>
/// Drives a rumble device of up to two motors through a native escape call. Levels are turned into
/// bytes, written into a shared two-byte data buffer that the control block points at, and sent
/// with a command code and input size. Commit and the periodic resend go through a single-worker
/// message queue, whose ProcessPacket also re-activates the device every five seconds.
/// StopImmediately writes to the buffer directly instead. The caller's thread and the worker share
/// both buffers, so every write to them happens under lockObject.
/// </summary>
internal class HidVibrationDevice : FFDeviceBase, IForceFeedbackDevice {
    /// <summary>
    /// One byte per motor, so a direct send writes at most two levels.
    /// </summary>
    private const int DataBufferSize = 2;

    private const uint ActivateInputSize = 1U;

    private const uint TransmitInputSize = 2U;

    private const uint StageInputSize = 1U;

    private const uint StopInputSize = 0U;

    /// <summary>
    /// Measured on ReInput.unscaledTime, while ActivateInterval is measured on ReInput.realTime.
    /// </summary>
    private const float ResendInterval = 1.5F;

    private const float ActivateInterval = 5F;

    private const int QueueWorkerCount = 1;

    private const int QueueSleepTime = 0;

    private const int QueueRate = 60;

    private const bool QueueAutoStart = false;

    private double nextResendTime;

    private double nextActivateTime;

    private object lockObject;

    /// <summary>
    /// Holds the IoControlBlock passed to the device; each command rewrites only CbInBuffer and
    /// DwCommand.
    /// </summary>
    private Rewired.Utils.Classes.Data.NativeBuffer controlBlockBuffer;

    private Rewired.Utils.Classes.Data.NativeBuffer dataBuffer;

    private Rewired.Utils.Classes.Utility.ThreadedMessageQueue<HidVibrationDevice.VibrationPacket> messageQueue;

    private bool disposed;

    public unsafe HidVibrationDevice(System.IntPtr deviceRef, DeviceCapabilities capabilities) : base(deviceRef, capabilities) {
        try {
            lockObject = new object();
            dataBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(DataBufferSize);
            // Both buffers must exist before the control block can point at the data buffer, and
            // that link must be set before Activate sends anything.
            controlBlockBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IoControlBlock)));
            IoControlBlock* controlBlock = (IoControlBlock*)(void*)controlBlockBuffer.Pointer;
            controlBlock->DwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(IoControlBlock));
            controlBlock->LpvInBuffer = dataBuffer;
            Activate();
            nextActivateTime = Rewired.ReInput.realTime + ActivateInterval;
            // ProcessPacket runs on the queue's worker, which is why it takes lockObject.
            messageQueue = new Rewired.Utils.Classes.Utility.ThreadedMessageQueue<HidVibrationDevice.VibrationPacket>(QueueWorkerCount, QueueRate, QueueSleepTime, QueueAutoStart, new System.Action<HidVibrationDevice.VibrationPacket>(ProcessPacket));
        } catch (System.Exception) {
            throw;
        }
    }

    /// <summary>
    /// Only stores the clamped levels and sets dirty; nothing reaches the device here.
    /// </summary>
    public void SetMotorLevels(float leftLevel, float rightLevel) {
        if (!HasDevice || MotorCount == 0) {
            return;
        }
        motorLevels[0] = Rewired.Utils.MathTools.Clamp01(leftLevel);
        // On a one-motor device the right level is dropped.
        if (MotorCount > 1) {
            motorLevels[1] = Rewired.Utils.MathTools.Clamp01(rightLevel);
        }
        dirty = true;
    }

    /// <summary>
    /// Sends the byte with input size 1, overwriting the first data byte under the lock.
    /// </summary>
    public void Stage(byte value) {
        if (!HasDevice) {
            return;
        }
        lock(lockObject) {
            dataBuffer.Write(value, 0);
            SendCommand(HidVibrationDevice.DeviceCommand.Stage);
        }
    }

    /// <summary>
    /// The input size is 0, so whatever is in the data buffer is not sent.
    /// </summary>
    public void Stop() {
        if (!HasDevice) {
            return;
        }
        lock(lockObject) {
            SendCommand(HidVibrationDevice.DeviceCommand.Stop);
        }
    }

    public override void Update() {
        base.Update();
        ResendIfActive();
    }

    /// <summary>
    /// The packet is enqueued before base.Commit runs.
    /// </summary>
    protected override void Commit() {
        SendValues();
        base.Commit();
    }

    /// <summary>
    /// An out-of-range index is ignored. stopOtherMotors zeroes every level before the chosen one
    /// is set.
    /// </summary>
    public void SetVibration(int motorIndex, float level, bool stopOtherMotors) {
        if (!HasDevice || motorIndex < 0 || motorIndex >= MotorCount) {
            return;
        }
        if (stopOtherMotors) {
            System.Array.Clear(motorLevels, 0, motorLevels.Length);
        }
        motorLevels[motorIndex] = Rewired.Utils.MathTools.Clamp01(level);
        dirty = true;
    }

    /// <summary>
    /// Goes through Commit, so the zero levels are sent after any packets already queued.
    /// </summary>
    public void StopVibration() {
        if (!HasDevice || MotorCount == 0) {
            return;
        }
        System.Array.Clear(motorLevels, 0, motorLevels.Length);
        Commit();
    }

    /// <summary>
    /// Calls base.Commit rather than this Commit, so no packet is enqueued. The zeros are then
    /// written directly. Monitor locks are re-entrant, so the nested locks taken further down do
    /// not block.
    /// </summary>
    public void StopImmediately() {
        if (!HasDevice || MotorCount == 0) {
            return;
        }
        System.Array.Clear(motorLevels, 0, motorLevels.Length);

        lock(lockObject) {
            base.Commit();
            SendValues(false);
        }
    }

    /// <summary>
    /// Each level becomes a byte as (int)(level*255) clamped to 0..255. For example, 0.5 gives
    /// 127.5, which becomes 127, and 1.0 gives 255. In the queued path a missing motor sends 0.
    /// </summary>
    private void SendValues(bool queued = true) {
        if (!HasDevice || MotorCount == 0) {
            return;
        }
        if (!queued) {
            lock(lockObject) {
                // Activate writes 1 into byte 0, which the loop then overwrites with the first
                // level.
                Activate();
                for (int i = 0; i < motorLevels.Length; i++) {
                    if (i >= dataBuffer.Length) {
                        break;
                    }
                    dataBuffer.Write((byte)Rewired.Utils.MathTools.Clamp((int)(motorLevels[i] * 255f), 0, 255), i);
                }
                SendCommand(HidVibrationDevice.DeviceCommand.Transmit);
            }
        }
        else {
            float leftLevel = MotorCount > 0 ? motorLevels[0] : 0f;
            float rightLevel = MotorCount > 1 ? motorLevels[1] : 0f;
            VibrationPacket packet = new VibrationPacket((byte)Rewired.Utils.MathTools.Clamp((int)(leftLevel * 255f), 0, 255), (byte)Rewired.Utils.MathTools.Clamp((int)(rightLevel * 255f), 0, 255));
            messageQueue.Enqueue(packet);
        }
        // Both paths restart the resend timer.
        nextResendTime = Rewired.ReInput.unscaledTime + ResendInterval;
    }

    private void Activate() {
        lock(lockObject) {
            dataBuffer[0] = (byte)1;
            SendCommand(HidVibrationDevice.DeviceCommand.Activate);
        }
    }

    /// <summary>
    /// A resend happens at most once per ResendInterval, and only while some level is above zero.
    /// Negative values and values near zero count as off. Commit resets the timer through
    /// SendValues, so a steady rumble is resent every 1.5 seconds and resending stops once all
    /// levels are zero.
    /// </summary>
    private void ResendIfActive() {
        if (!HasDevice || MotorCount == 0 || Rewired.ReInput.unscaledTime < nextResendTime) {
            return;
        }
        bool anyActive = false;
        for (int i = 0; i < motorLevels.Length; i++) {
            if (motorLevels[i] < 0f || Rewired.Utils.MathTools.Approximately(motorLevels[i], 0f)) {
                continue;
            }
            anyActive = true;
            break;
        }
        if (!anyActive) {
            return;
        }
        Commit();
    }

    /// <summary>
    /// Any value outside the four commands throws.
    /// </summary>
    private uint GetInputSize(HidVibrationDevice.DeviceCommand command) {
        switch (command) {
            case HidVibrationDevice.DeviceCommand.Activate: {
                return ActivateInputSize;
            }

            case HidVibrationDevice.DeviceCommand.Transmit: {
                return TransmitInputSize;
            }

            case HidVibrationDevice.DeviceCommand.Stage: {
                return StageInputSize;
            }

            case HidVibrationDevice.DeviceCommand.Stop: {
                return StopInputSize;
            }
        }
        throw new System.ArgumentOutOfRangeException("command");
    }

    /// <summary>
    /// Runs on the queue worker. For example, if realTime is 12.0 and nextActivateTime is 10.0, it
    /// activates first and sets the next activation to 17.0. Both motor bytes are then overwritten
    /// and transmitted.
    /// </summary>
    private void ProcessPacket(HidVibrationDevice.VibrationPacket packet) {
        lock(lockObject) {
            double now = Rewired.ReInput.realTime;
            if (now >= nextActivateTime) {
                Activate();
                nextActivateTime = now + ActivateInterval;
            }
            dataBuffer[0] = packet.LeftMotor;
            dataBuffer[1] = packet.RightMotor;
            SendCommand(HidVibrationDevice.DeviceCommand.Transmit);
        }
    }

    /// <summary>
    /// Any exception from the native call is caught and discarded, so a failed send leaves no
    /// trace.
    /// </summary>
    private unsafe void SendCommand(HidVibrationDevice.DeviceCommand command) {
        if (!HasDevice) {
            return;
        }
        lock(lockObject) {
            IoControlBlock* controlBlock = (IoControlBlock*)(void*)controlBlockBuffer.Pointer;
            controlBlock->CbInBuffer = GetInputSize(command);
            controlBlock->DwCommand = (uint)command;
            try {
                ForceFeedbackNative.FFDeviceEscape(deviceHandle, controlBlockBuffer);
            } catch (System.Exception) {
            }
        }
    }

    /// <summary>
    /// Passing false skips the managed cleanup.
    /// </summary>
    ~HidVibrationDevice() {
        Dispose(false);
    }

    /// <summary>
    /// The queue is disposed first. StopImmediately then needs both buffers still alive. The
    /// buffers are freed under the lock so that no send is in the middle of writing them.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        if (disposing) {
            if (messageQueue != null) {
                messageQueue.Dispose();
            }
            StopImmediately();
            lock(lockObject) {
                if (dataBuffer != null) {
                    dataBuffer.Dispose();
                }
                if (controlBlockBuffer != null) {
                    controlBlockBuffer.Dispose();
                }
            }
        }
        disposed = true;
        base.Dispose(disposing);
    }

    private struct VibrationPacket {
        public byte LeftMotor;

        public byte RightMotor;

        public VibrationPacket(byte leftMotor, byte rightMotor) {
            LeftMotor = leftMotor;
            RightMotor = rightMotor;
        }
    }

    private enum VibrationEffect : byte {
        Idle = 0,
        Rumble = 1,
        Pulse = 2,
        Ramp = 3,
        Hold = 4,
        Fade = 5,
        Boost = 6,
        Lock = 7,
        Reset = 8,
        Sync = 9,
        Flush = 10,
        Shutdown = 11,
    }

    /// <summary>
    /// Cast to uint and stored in DwCommand. GetInputSize pairs each command with the byte count
    /// read from the data buffer.
    /// </summary>
    private enum DeviceCommand : uint {
        Activate = 0U,
        Transmit = 1U,
        Stage = 2U,
        Stop = 3U,
    }
}
