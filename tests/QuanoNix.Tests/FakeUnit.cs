/*
 * Tests build a unit with the Ccms or Ccm preset, adjust parameters with Set, and call Connect for
 * an opened DeviceCommunicationHandler that uses the program's configuration. Reads copy from
 * Params into a buffer of the requested size; writes replace the entry and append to Written. The
 * Fail, FailSector and RawAnswer fields steer the answers. Afterwards tests inspect Params,
 * Written, Flash or Int to see what the handler sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Device;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

/// <summary>
/// The tests' own in-memory unit behind IComDeviceDriver (the program's DRALEVOComDeviceDriver
/// raises its connection event through WPF, which does not run here): parameters by index as
/// little-endian bytes, writes and flash calls recorded in order.
/// </summary>
public class FakeUnit : IComDeviceDriver
{
    /// <summary>
    /// Writes replace the whole array, so a later read of a longer type gets the new bytes padded
    /// with zeros.
    /// </summary>
    public readonly Dictionary<int, byte[]> Params = new Dictionary<int, byte[]>();
    /// <summary>
    /// Indexes in order of successful writes only; a write refused by Fail is not logged.
    /// </summary>
    public readonly List<int> Written = new List<int>();
    /// <summary>
    /// Each add is locked, so flash calls from several threads do not interleave their adds.
    /// </summary>
    public readonly List<string> Flash = new List<string>();
    /// <summary>
    /// Copied into the caller's buffer on each raw exchange, so it must not be longer than that
    /// buffer.
    /// </summary>
    public byte[] RawAnswer;
    /// <summary>
    /// Makes every read and write return uint.MaxValue; reads still fill their value first.
    /// </summary>
    public bool Fail;
    /// <summary>
    /// EraseFlashSector reports 1 for this sector; null matches no sector.
    /// </summary>
    public uint? FailSector;
    public Action Rebooted;
    /// <summary>Raise the connection event later from another thread, reading the state then, as BeginInvoke does on the host.</summary>
    public bool LateEvents;

    public bool IsConnected { get; private set; }
    public event ConnectionStateChangedEventHandler ConnectionStateChanged;

    /// <summary>A connected handler over this unit, with the program's flash layout.</summary>
    public DeviceCommunicationHandler Connect()
    {
        var store = new ConfigurationDataStore();
        // Reads the program's configuration, including its flash layout, into the store the
        // handler is given.
        new QuanoNix.ConfigurationDataStoreHandler().ReadConfiguration(store);
        var handler = new DeviceCommunicationHandler(store, this);
        handler.OpenConnection();
        return handler;
    }

    public FakeUnit Set(object index, object value)
    {
        byte[] bytes;
        // Order matters: byte[] and data structures pass as bytes, a byte stays one byte, a string
        // becomes ASCII, and any other value uses the BitConverter.GetBytes overload for its
        // runtime type, so 15000u gives four bytes and (short)100 two; a type with no overload
        // throws.
        if (value is byte[]) bytes = (byte[])value;
        else if (value is CommonDataStructure) ((CommonDataStructure)value).ConvertToByteArray(out bytes);
        else if (value is byte) bytes = new[] { (byte)value };
        else if (value is string) bytes = Encoding.ASCII.GetBytes((string)value);
        else bytes = (byte[])typeof(BitConverter).GetMethod("GetBytes", new[] { value.GetType() }).Invoke(null, new[] { value });
        // index may be an enum member or an int; Convert.ToInt32 maps both to the parameter
        // number.
        Params[Convert.ToInt32(index)] = bytes;
        return this;
    }

    public long Int(object index)
    {
        var bytes = new byte[8];
        // Zero-extends the stored bytes to eight, so a stored (short)-1 reads as 65535; a missing
        // index throws KeyNotFoundException.
        Array.Copy(Params[Convert.ToInt32(index)], bytes, Params[Convert.ToInt32(index)].Length);
        return BitConverter.ToInt64(bytes, 0);
    }

    public uint OpenDevice()
    {
        // A second open without a close returns a nonzero code.
        if (IsConnected) return uint.MaxValue;
        IsConnected = true;
        Raise();
        return 0;
    }

    public void CloseDevice()
    {
        IsConnected = false;
        Raise();
    }

    private void Raise()
    {
        // With LateEvents the handler sees the state about 50 ms later, as read at that moment, so
        // an open quickly followed by a close reports false twice.
        if (!LateEvents) ConnectionStateChanged?.Invoke(this, IsConnected);
        else System.Threading.ThreadPool.QueueUserWorkItem(_ => { System.Threading.Thread.Sleep(50); ConnectionStateChanged?.Invoke(this, IsConnected); });
    }

    public uint RebootDevice() { Rebooted?.Invoke(); return 0; }

    private uint Read(int index, int size, out byte[] value)
    {
        value = new byte[size];
        byte[] stored;
        // A missing index reads as zeros, and a stored value longer than size is cut to its first
        // size bytes.
        if (Params.TryGetValue(index, out stored)) Array.Copy(stored, value, Math.Min(size, stored.Length));
        return Fail ? uint.MaxValue : 0;
    }

    private uint Write(int index, byte[] value)
    {
        if (Fail) return uint.MaxValue;
        Params[index] = value;
        Written.Add(index);
        return 0;
    }

    public uint ReadParameterInt8(int i, out sbyte v) { byte[] b; var r = Read(i, 1, out b); v = (sbyte)b[0]; return r; }
    public uint ReadParameterUInt8(int i, out byte v) { byte[] b; var r = Read(i, 1, out b); v = b[0]; return r; }
    public uint ReadParameterInt16(int i, out short v) { byte[] b; var r = Read(i, 2, out b); v = BitConverter.ToInt16(b, 0); return r; }
    public uint ReadParameterUInt16(int i, out ushort v) { byte[] b; var r = Read(i, 2, out b); v = BitConverter.ToUInt16(b, 0); return r; }
    public uint ReadParameterInt32(int i, out int v) { byte[] b; var r = Read(i, 4, out b); v = BitConverter.ToInt32(b, 0); return r; }
    public uint ReadParameterUInt32(int i, out uint v) { byte[] b; var r = Read(i, 4, out b); v = BitConverter.ToUInt32(b, 0); return r; }
    public uint ReadParameterFloat(int i, out float v) { byte[] b; var r = Read(i, 4, out b); v = BitConverter.ToSingle(b, 0); return r; }
    public uint ReadParameterDouble(int i, out double v) { byte[] b; var r = Read(i, 8, out b); v = BitConverter.ToDouble(b, 0); return r; }
    /// <summary>
    /// Reads a 256-byte field and drops trailing NUL padding.
    /// </summary>
    public uint ReadParameterString(int i, out string v) { byte[] b; var r = Read(i, 256, out b); v = Encoding.ASCII.GetString(b).TrimEnd('\0'); return r; }
    public uint ReadParameterArray(int i, out byte[] v, int size) { return Read(i, size, out v); }

    public uint WriteParameterInt8(int i, sbyte v) { return Write(i, new[] { (byte)v }); }
    public uint WriteParameterUInt8(int i, byte v) { return Write(i, new[] { v }); }
    public uint WriteParameterInt16(int i, short v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterUInt16(int i, ushort v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterInt32(int i, int v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterUInt32(int i, uint v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterFloat(int i, float v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterDouble(int i, double v) { return Write(i, BitConverter.GetBytes(v)); }
    public uint WriteParameterString(int i, string v) { return Write(i, Encoding.ASCII.GetBytes(v)); }
    public uint WriteParameterArray(int i, byte[] v) { return Write(i, v); }

    /// <summary>
    /// Accepted without being recorded.
    /// </summary>
    public uint TriggerFunction(int functionId) { return 0; }
    public uint EraseFlashSector(uint sector) { lock (Flash) Flash.Add("erase " + sector); return sector == FailSector ? 1u : 0; }
    public uint WriteFlashSector(uint sector, uint offset, uint size, byte[] data) { lock (Flash) Flash.Add($"write {sector} {offset} {size}"); return 0; }

    public uint ReadWriteRawData(uint protocolId, ref int frameCount, ref byte[] buffer, ref int dataSize)
    {
        // protocolId, frameCount and dataSize are ignored; the same answer comes back on every
        // call.
        if (RawAnswer != null) Array.Copy(RawAnswer, buffer, RawAnswer.Length);
        return 0;
    }

    /// <summary>A CCMS unit (firmware CCM010) of the given protocol version.</summary>
    public static FakeUnit Ccms(byte protocol)
    {
        return new FakeUnit()
            .Set(ReadParams.Version, new CCMFirmwareVersion() { Version = "CCM010 01.05.00" })
            .Set(ReadParams.ProtocolVersion, protocol)
            .Set(ReadParams.TypeLabel, new CCMTypeLabel2() { Model = "QNX", CPN = "C1", PN = "100200300", SN = "SN1", PD = "2412", VER = "0105", TRIC = "T1" })
            .Set(ReadParams.Name, new CCMName() { Name = "Line 1" })
            .Set(ReadParams.ChainType, new CCMChainType() { ChainType = "XYZ 100" })
            .Set(ReadParams.HystereseAccel, (byte)3)
            .Set(ReadParams.HallMinMaxCount, (ushort)5)
            .Set(ReadParams.LinTableIndex, (ushort)2)
            .Set(ReadParams.TargetRuntime, 15000u)
            .Set(ReadParams.PartitionMm, 50f);
    }

    /// <summary>A CCM unit (firmware CCM001), protocol 3, with the shorter type label.</summary>
    public static FakeUnit Ccm()
    {
        // No Name, HystereseAccel or HallMinMaxCount is set, so reads of those get zeros.
        return new FakeUnit()
            .Set(ReadParams.Version, new CCMFirmwareVersion() { Version = "CCM001 01.02.00" })
            .Set(ReadParams.ProtocolVersion, (byte)3)
            .Set(ReadParams.TypeLabel, new CCMTypeLabel() { Model = "QNX", CPN = "C1", PN = "100200300", SN = "SN1", PD = "2412", TRIC = "T1" })
            .Set(ReadParams.LinTableIndex, (ushort)2)
            .Set(ReadParams.ChainType, new CCMChainType() { ChainType = "XYZ 100" });
    }
}
