/*
 * Wraps a native communication library behind IComDeviceDriver so callers can open a device by
 * identifier, read and write typed parameters, trigger functions, erase and write flash sectors,
 * and exchange raw frames. OpenDevice only marks the driver as connected. The native handle is
 * opened lazily by CheckConnectionState when the first operation runs. Every public operation runs
 * that check, makes one native call under a shared lock, and on a nonzero status sets an error
 * flag and logs the library's last error; that flag makes the next operation close and reopen the
 * handle before it proceeds. Results follow one rule: 0 is success, uint.MaxValue is returned when
 * no native call was made, and any other value is the native status.
 */
namespace Device
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Windows;

    /// <summary>
    /// One instance owns one native handle. Every native call that takes the handle, and the open
    /// call, runs under the _comAccess lock. IsConnected reflects only OpenDevice and CloseDevice,
    /// not whether a handle is actually open.
    /// </summary>
    public class DRALEVOComDeviceDriver : IComDeviceDriver
    {
        /// <summary>
        /// Shape of the raw-data exchange: the buffer array is handed over as is, while frameCount
        /// and dataSize are passed by reference so the native call can update them.
        /// </summary>
        private delegate uint RefSizedAction<in T1>(uint handle, uint protocolId, ref int frameCount, T1 buffer, ref int dataSize);

        /// <summary>
        /// Shape of the typed reads: the native call returns a status and writes the value through
        /// the out parameter.
        /// </summary>
        private delegate uint OutAction<T1>(uint handle, int index, out T1 value);

        /// <summary>
        /// Shape of calls that take one value or buffer by value, used for the string read, where
        /// the native side fills the passed byte array.
        /// </summary>
        private delegate uint StdAction<in T1>(uint handle, int index, T1 value);

        /// <summary>
        /// Like StdAction with an explicit size, used for the array read so the native call gets
        /// the buffer length with the buffer.
        /// </summary>
        private delegate uint StdSizedAction<in T1>(uint handle, int index, T1 value, int size);

        /// <summary>
        /// Lock object for every LockedAccess overload; it serialises the native calls and the
        /// changes to _comHandle and _comError made inside them.
        /// </summary>
        private readonly object _comAccess = new object();

        /// <summary>
        /// Stays -1 until the constructor sets it. A negative value makes OpenDevice fail; any
        /// other value is passed unchanged to CCM_OpenDevice.
        /// </summary>
        private readonly int _deviceIdentifier = -1;

        /// <summary>
        /// uint.MaxValue means no native handle is open. CheckConnectionState opens one when it
        /// finds this value, and both close paths reset the field to it.
        /// </summary>
        private uint _comHandle = uint.MaxValue;

        /// <summary>
        /// Set by any failing native operation; the next CheckConnectionState closes the handle and
        /// clears the flag, which forces a reopen.
        /// </summary>
        private bool _comError;

        /// <summary>
        /// Logical connection flag set by OpenDevice and cleared by CloseDevice; it can be true
        /// while no native handle is open.
        /// </summary>
        private bool _comState;

        public bool IsConnected
        {
            get => _comState;
            // Raises ConnectionStateChanged only when the value really changes, so setting the
            // same value twice fires one event.
            private set
            {
                if (value == _comState)
                {
                    return;
                }

                _comState = value;
                SendConnectionStateChangedEvent();
            }
        }

        public event ConnectionStateChangedEventHandler ConnectionStateChanged;

        /// <summary>
        /// Only stores the identifier; no native call happens until an operation runs
        /// CheckConnectionState after OpenDevice.
        /// </summary>
        public DRALEVOComDeviceDriver(int deviceIdentifier)
        {
            Logger.Verbose($"Device Driver create (DeviceID = {deviceIdentifier})");
            _deviceIdentifier = deviceIdentifier;
        }

        /// <summary>
        /// Returns 0 when it switches the driver to connected, and uint.MaxValue when the
        /// identifier is negative or the driver is already connected. No native handle is opened
        /// here, so an unreachable device still gets 0 and the failure appears on the first
        /// operation.
        /// </summary>
        public uint OpenDevice()
        {
            var result = uint.MaxValue;

            if (_deviceIdentifier >= 0)
            {
                if (!IsConnected)
                {
                    Logger.Verbose($"Opening device (DeviceID {_deviceIdentifier})");
                    IsConnected = true;
                    result = 0;
                }
            }
            else
            {
                Logger.Error($"Wrong device identifier -> {_deviceIdentifier}");
            }

            return result;
        }

        /// <summary>
        /// Does nothing when not connected. The handle and error flag are reset under the lock
        /// first; clearing IsConnected afterwards raises ConnectionStateChanged with false.
        /// </summary>
        public void CloseDevice()
        {
            if (IsConnected)
            {
                Logger.Verbose($"Closing device (DeviceID {_deviceIdentifier})");
                LockedAccess(() =>
                {
                    // Runs even when no operation has opened a handle yet, in which case
                    // CCM_CloseDevice receives uint.MaxValue.
                    DRALEVOComExtenderWrapper.CCM_CloseDevice(_comHandle);
                    _comHandle = uint.MaxValue;
                    _comError = false;
                });

                IsConnected = false;
            }
        }

        private void SendConnectionStateChangedEvent()
        {
            if (ConnectionStateChanged == null)
            {
                return;
            }

            // With a WPF application present, the handler is queued on its dispatcher and runs
            // later on the UI thread, reading IsConnected at that later time rather than at the
            // moment of the change. Without one, handlers run synchronously on the calling thread.
            if ((Application.Current != null) &&
                (Application.Current.Dispatcher != null))
            {
                Application.Current.Dispatcher.BeginInvoke((Action) delegate { ConnectionStateChanged(this, IsConnected); });
            }
            else
            {
                ConnectionStateChanged(this, IsConnected);
            }
        }

        /// <summary>
        /// Like every operation below, this returns uint.MaxValue when CheckConnectionState fails
        /// and the native status otherwise. A nonzero status marks the handle for a reopen on the
        /// next call.
        /// </summary>
        public uint RebootDevice()
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_RebootDevice(_comHandle));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Reboot device failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// Each typed read follows this pattern: paramValue is 0 unless the native read ran; after
        /// a nonzero status it holds whatever the native call wrote to it.
        /// </summary>
        public uint ReadParameterInt8(int paramIndex, out sbyte paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                // Passing the static ReadInt8 selects the OutAction overload of LockedAccess,
                // which supplies the current handle inside the lock.
                result = LockedAccess(ReadInt8, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterUInt8(int paramIndex, out byte paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadUInt8, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterInt16(int paramIndex, out short paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadInt16, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterUInt16(int paramIndex, out ushort paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadUInt16, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterInt32(int paramIndex, out int paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadInt32, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterUInt32(int paramIndex, out uint paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadUInt32, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// Floating-point reads use the same path; paramValue stays 0.0 when no call is made.
        /// </summary>
        public uint ReadParameterFloat(int paramIndex, out float paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadFloat, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint ReadParameterDouble(int paramIndex, out double paramValue)
        {
            var result = uint.MaxValue;
            paramValue = 0;

            if (CheckConnectionState())
            {
                result = LockedAccess(ReadDouble, paramIndex, out paramValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// The text comes back in a fixed 256-byte buffer, so longer values cannot be returned in
        /// full. paramValue stays empty when CheckConnectionState fails.
        /// </summary>
        public uint ReadParameterString(int paramIndex, out string paramValue)
        {
            var result = uint.MaxValue;
            paramValue = string.Empty;

            if (CheckConnectionState())
            {
                // A new array is zero-filled, so bytes the native call does not write become NUL
                // characters after decoding.
                var asciiValue = new byte[256];

                result = LockedAccess(new StdAction<byte[]>(DRALEVOComExtenderWrapper.CCM_ReadParameterString),
                    paramIndex, asciiValue);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }

                // The text is decoded for any native result, including error codes, and only
                // skipped when no call took place. All 256 bytes are converted and the NULs after
                // the text are cut off.
                if (result != uint.MaxValue)
                {
                    // Trace: a buffer holding 'A', 'B' and 254 zero bytes converts to "AB" plus
                    // 254 '\0' characters, and TrimEnd leaves "AB". Bytes above 127 are not valid
                    // ASCII and decode as '?'.
                    paramValue = Encoding.Unicode.GetString(Encoding.Convert(Encoding.ASCII, Encoding.Unicode, asciiValue)).TrimEnd('\0');
                }
            }

            return result;
        }

        /// <summary>
        /// paramValue is allocated with paramSize bytes before the connection check, so callers get
        /// a zero-filled array even when no call is made. A negative paramSize throws
        /// OverflowException here.
        /// </summary>
        public uint ReadParameterArray(int paramIndex, out byte[] paramValue, int paramSize)
        {
            var result = uint.MaxValue;
            paramValue = new byte[paramSize];

            if (CheckConnectionState())
            {
                // The same array is filled in place by the native call, and paramSize is passed as
                // its length.
                result = LockedAccess(new StdSizedAction<byte[]>(DRALEVOComExtenderWrapper.CCM_ReadParameterArray),
                    paramIndex, paramValue, paramSize);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// Writes capture paramIndex and paramValue in a lambda that reads _comHandle only when it
        /// runs inside the lock.
        /// </summary>
        public uint WriteParameterInt8(int paramIndex, sbyte paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterInt8(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterUInt8(int paramIndex, byte paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterUInt8(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterInt16(int paramIndex, short paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterInt16(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterUInt16(int paramIndex, ushort paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterUInt16(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterInt32(int paramIndex, int paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterInt32(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterUInt32(int paramIndex, uint paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterUInt32(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter{paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterFloat(int paramIndex, float paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterFloat(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint WriteParameterDouble(int paramIndex, double paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterDouble(
                    _comHandle, paramIndex, paramValue));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// The string is sent as ASCII bytes with no added terminator; characters outside ASCII
        /// become '?'. A null paramValue makes GetBytes throw inside the lock, and the finally
        /// block in LockedAccess still releases it.
        /// </summary>
        public uint WriteParameterString(int paramIndex, string paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() =>
                {
                    // Trace: "Ab" becomes the UTF-16 bytes 41 00 62 00, and the conversion yields
                    // the two bytes 0x41 0x62 that are passed on.
                    var asciiValue = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes(paramValue));

                    return DRALEVOComExtenderWrapper.CCM_WriteParameterString(_comHandle,
                        paramIndex, asciiValue);
                });

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// paramValue must not be null, because its Length is read inside the lambda. The whole
        /// array is sent, and its length is the size argument.
        /// </summary>
        public uint WriteParameterArray(int paramIndex, byte[] paramValue)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteParameterArray(
                    _comHandle, paramIndex, paramValue, paramValue.Length));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write parameter {paramIndex} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// functionId is passed to the native call as given; the status handling matches the other
        /// operations.
        /// </summary>
        public uint TriggerFunction(int functionId)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_TriggerFunction(_comHandle, functionId));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Trigger funktion {functionId} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        public uint EraseFlashSector(uint sectorNumber)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_EraseFlashSector(_comHandle, sectorNumber));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Erase flash sector {sectorNumber} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// offset, size and data go to the native call as given. The logged
        /// sectorNumber/offset/size triple identifies which write failed.
        /// </summary>
        public uint WriteFlashSector(uint sectorNumber, uint offset, uint size, byte[] data)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(() => DRALEVOComExtenderWrapper.CCM_WriteFlashSector(_comHandle,
                    sectorNumber, offset, size, data));

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Write flash sector {sectorNumber}/{offset}/{size} failed (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// buffer is ref only in the signature: this method never assigns it, and the native call
        /// works on the existing array. frameCount and dataSize are written back to the caller
        /// through the RefSizedAction overload.
        /// </summary>
        public uint ReadWriteRawData(uint protocolId, ref int frameCount, ref byte[] buffer, ref int dataSize)
        {
            var result = uint.MaxValue;

            if (CheckConnectionState())
            {
                result = LockedAccess(new RefSizedAction<byte[]>(
                        DRALEVOComExtenderWrapper.CCM_ReadWriteRawData),
                    protocolId, ref frameCount, buffer, ref dataSize);

                if (result != 0)
                {
                    _comError = true;
                    Logger.Error($"Read/Write raw data failed (ProtocolID {protocolId}, DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                }
            }

            return result;
        }

        /// <summary>
        /// ReadInt8 and the other static Read helpers have the OutAction&lt;T1&gt; shape, so each
        /// typed read can pass one as a method group to LockedAccess.
        /// </summary>
        private static uint ReadInt8(uint handle, int index, out sbyte value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterInt8(handle, index, out value);
        }

        private static uint ReadUInt8(uint handle, int index, out byte value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterUInt8(handle, index, out value);
        }

        private static uint ReadInt16(uint handle, int index, out short value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterInt16(handle, index, out value);
        }

        private static uint ReadUInt16(uint handle, int index, out ushort value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterUInt16(handle, index, out value);
        }

        private static uint ReadInt32(uint handle, int index, out int value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterInt32(handle, index, out value);
        }

        private static uint ReadUInt32(uint handle, int index, out uint value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterUInt32(handle, index, out value);
        }

        private static uint ReadFloat(uint handle, int index, out float value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterFloat(handle, index, out value);
        }

        private static uint ReadDouble(uint handle, int index, out double value)
        {
            return DRALEVOComExtenderWrapper.CCM_ReadParameterDouble(handle, index, out value);
        }

        /// <summary>
        /// Returns false at once when not connected. Otherwise it first discards a handle marked
        /// bad by _comError, then opens one if none is open, and returns true only if a handle
        /// exists afterwards. Trace: a read fails and sets _comError; on the next call the handle
        /// is closed and reset, the open runs, and if CCM_OpenDevice returns uint.MaxValue this
        /// returns false and the caller returns uint.MaxValue without a native call.
        /// </summary>
        private bool CheckConnectionState()
        {
            var result = false;

            if (IsConnected)
            {
                if (_comError)
                {
                    Logger.Verbose($"Comm-Error detected -> Closing connection");
                    LockedAccess(() =>
                    {
                        DRALEVOComExtenderWrapper.CCM_CloseDevice(_comHandle);
                        _comHandle = uint.MaxValue;
                        _comError = false;
                    });
                }

                if (_comHandle == uint.MaxValue)
                {
                    Logger.Verbose($"Try to open Device -> {_comHandle}");
                    // On failure the handle stays uint.MaxValue, so the next call tries to open it
                    // again. It is checked again under the lock, so two threads that both saw no
                    // handle open only one.
                    LockedAccess(() => { if (_comHandle == uint.MaxValue) _comHandle = DRALEVOComExtenderWrapper.CCM_OpenDevice(_deviceIdentifier); });
                    if (_comHandle == uint.MaxValue)
                    {
                        // Every later operation retries the open, so this error is logged again on
                        // each call while the device cannot be opened.
                        Logger.Error($"Error opening device (DeviceID {_deviceIdentifier}) -> {DRALEVOComExtenderWrapper.CCM_GetLastError()}");
                    }
                }

                result = !(_comHandle == uint.MaxValue);
            }

            return result;
        }

        /// <summary>
        /// Monitor.Enter with try/finally acts like a lock statement: the lock is released even
        /// when the action throws, and the same thread may enter it again.
        /// </summary>
        private void LockedAccess(Action action)
        {
            Monitor.Enter(_comAccess);

            try
            {
                action();
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }
        }

        /// <summary>
        /// Returns the action's status. uint.MaxValue is only an initial value, since an exception
        /// leaves the method without returning.
        /// </summary>
        private uint LockedAccess(Func<uint> action)
        {
            var result = uint.MaxValue;
            Monitor.Enter(_comAccess);

            try
            {
                result = action();
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }

            return result;
        }

        /// <summary>
        /// The delegate overloads read _comHandle after taking the lock, so the call uses the
        /// handle current at that moment even if it changed while this thread waited.
        /// </summary>
        private uint LockedAccess<T1>(StdAction<T1> action, int index, T1 value)
        {
            var result = uint.MaxValue;
            Monitor.Enter(_comAccess);

            try
            {
                result = action(_comHandle, index, value);
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }

            return result;
        }

        /// <summary>
        /// The out value is assigned by the action, which C# requires before this method can return
        /// normally.
        /// </summary>
        private uint LockedAccess<T1>(OutAction<T1> action, int index, out T1 value)
        {
            var result = uint.MaxValue;
            Monitor.Enter(_comAccess);

            try
            {
                result = action(_comHandle, index, out value);
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }

            return result;
        }

        /// <summary>
        /// Same as the StdAction overload, with size forwarded unchanged as the last native
        /// argument.
        /// </summary>
        private uint LockedAccess<T1>(StdSizedAction<T1> action, int index, T1 value, int size)
        {
            var result = uint.MaxValue;
            Monitor.Enter(_comAccess);

            try
            {
                result = action(_comHandle, index, value, size);
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }

            return result;
        }

        /// <summary>
        /// frameCount and dataSize are forwarded by reference, so values the native call writes
        /// land in the variables the caller of ReadWriteRawData passed.
        /// </summary>
        private uint LockedAccess<T1>(RefSizedAction<T1> action, uint protocolId, ref int frameCount, T1 buffer, ref int dataSize)
        {
            var result = uint.MaxValue;
            Monitor.Enter(_comAccess);

            try
            {
                result = action(_comHandle, protocolId, ref frameCount, buffer, ref dataSize);
            }
            finally
            {
                Monitor.Exit(_comAccess);
            }

            return result;
        }
    }
}
