/*
 * Holds an I/O control request's size, command, and pointer plus byte count for an input and an
 * output buffer; ToString prints one "name = value" line per field, with no trailing newline.
 */
using System;

internal struct IoControlBlock {
    public UInt32 DwSize;
    public UInt32 DwCommand;
    public IntPtr LpvInBuffer;
    public UInt32 CbInBuffer;
    public IntPtr LpvOutBuffer;
    public UInt32 CbOutBuffer;
    public override string ToString() {
        string a = "";
        a += "dwSize = " + DwSize + "\n";
        a += "dwCommand = " + DwCommand + "\n";
        a += "lpvInBuffer = " + LpvInBuffer + "\n";
        a += "cbInBuffer = " + CbInBuffer + "\n";
        a += "lpvOutBuffer = " + LpvOutBuffer + "\n";
        a += "cbOutBuffer = " + CbOutBuffer;
        return a;
    }
}
