/*
 * Wraps an IComDeviceDriver so callers can open and close the device link, read and write typed
 * parameters by index, and program flash images. Each typed read or write checks IsConnected,
 * calls the driver and turns a 0xFFFFFFFF result into an exception. While disconnected, reads
 * return a default value and writes do nothing. The flash methods run on a background task: they
 * check sizes against limits from ConfigurationDataStore, announce a progress maximum, erase,
 * reboot, send the image in 128-byte blocks through WriteFileToFlash, EraseFlash and
 * WriteDataToFlash, and report through WriteToFlashFinished. A full update also saves selected
 * parameters to a temporary text file before flashing and writes them back afterwards, via
 * ReadParameterByID and WriteParameterByID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Device
{
    /// <summary>
    /// Owns the driver reference for its lifetime: the constructor subscribes to the driver's
    /// connection event, and Dispose unsubscribes and closes the device. Later Dispose calls find
    /// _comDriver null and do nothing.
    /// </summary>
    public class DeviceCommunicationHandler : IDisposable
    {
        #region Member
        /// <summary>
        /// Size in bytes of one flash transfer block. WriteFileToFlash sends at most this many
        /// bytes per driver call, and every progress maximum is computed as a count of such blocks,
        /// so changing it changes both the write granularity and the progress totals.
        /// </summary>
        private const int MaxFlashBlockSize = 128;

        /// <summary>
        /// Supplies the size limits, start addresses and sector sizes per hardware variant that the
        /// flash methods use; this class only reads it.
        /// </summary>
        private ConfigurationDataStore _dataStore;
        /// <summary>
        /// Every device operation goes through this driver. After Dispose it is null, so any call
        /// that still reaches the driver fails with a NullReferenceException.
        /// </summary>
        private IComDeviceDriver _comDriver;
        #endregion


        public DeviceCommunicationHandler(ConfigurationDataStore dataStore, IComDeviceDriver comDriver)
        {
            _dataStore = dataStore;
            _comDriver = comDriver;
            // Driver connection changes are routed through HandleConnectionStateChanged, so
            // IsConnected follows the link even when OpenConnection or CloseConnection were not
            // called.
            _comDriver.ConnectionStateChanged += new Device.ConnectionStateChangedEventHandler(HandleConnectionStateChanged);
        }

        public void Dispose()
        {
            if (_comDriver != null)
            {
                // A new delegate instance is enough to unsubscribe, because delegate removal
                // matches on target object and method rather than on the delegate instance.
                _comDriver.ConnectionStateChanged -= new Device.ConnectionStateChangedEventHandler(HandleConnectionStateChanged);

                // The device is closed here unconditionally, without the IsConnected check that
                // CloseConnection uses.
                _comDriver.CloseDevice();
                _comDriver = null;
            }
            _dataStore = null;
        }

        /// <summary>
        /// Stores the driver's state in IsConnected first and only then re-raises it with this
        /// handler as sender. Subscribers therefore already see an IsConnected value that matches
        /// newState.
        /// </summary>
        private void HandleConnectionStateChanged(object sender, bool newState)
        {
            IsConnected = newState;
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, newState);
            }
        }

        /// <summary>
        /// Asks the device to reboot, then cycles the link: close, wait five seconds for the
        /// restart, reopen. Returns true only when the driver reported 0 for the reboot request. A
        /// failure to reopen surfaces as the exception from OpenConnection rather than as false.
        /// </summary>
        private bool Reboot()
        {
            uint result = _comDriver.RebootDevice();

            // CloseConnection only acts while IsConnected is true. If the driver event has already
            // cleared the flag, this step does nothing, and OpenConnection below still reopens.
            CloseConnection();
            Thread.Sleep(5000);
            OpenConnection();

            return (result == 0);
        }

        #region Properties
        /// <summary>
        /// Has a public setter: the handler, OpenConnection, CloseConnection and outside code can
        /// all change it. Every read, write and flash method checks it before talking to the
        /// driver.
        /// </summary>
        public bool IsConnected { get; set; }
        #endregion

        #region Events
        public delegate void ConnectionStateChangedEventHandler(object sender, bool newState);
        /// <summary>
        /// Raised only from HandleConnectionStateChanged, after IsConnected has been updated;
        /// OpenConnection and CloseConnection change IsConnected without raising it.
        /// </summary>
        public event ConnectionStateChangedEventHandler ConnectionStateChanged;
        #endregion

        #region Communication Control
        /// <summary>
        /// Opening twice is harmless: when IsConnected is already true, the driver is not called
        /// and nothing is logged. On failure IsConnected stays false and an exception is thrown.
        /// </summary>
        public void OpenConnection()
        {
            // Relies on IsConnected, which is set here and in CloseConnection as soon as the
            // driver call returns, and again by the driver's ConnectionStateChanged event.
            if (!IsConnected)
            {
                // Only 0xFFFFFFFF is treated as failure; any other return value counts as an open
                // link.
                uint result = _comDriver.OpenDevice();

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Verbindung zu COM konnte nicht hergestellt werden"));
                else
                {
                    IsConnected = true;
                    MessageLogger.AddMessage(String.Format("Verbindung über USB hergestellt"));
                }
            }
        }

        /// <summary>
        /// Closes the link only while IsConnected is true, then clears the flag and logs the
        /// disconnect; the driver's return value is not examined.
        /// </summary>
        public void CloseConnection()
        {
            if (IsConnected)
            {
                _comDriver.CloseDevice();
                IsConnected = false;

                MessageLogger.AddMessage(String.Format("Verbindung wurde getrennt"));
            }
        }
        #endregion

        #region Parameter read access
        /// <summary>
        /// All typed reads share one pattern. The local starts at the type's default, the driver
        /// fills it through the out parameter, and a 0xFFFFFFFF result throws with the parameter
        /// index in the message. While IsConnected is false the driver is skipped, and callers
        /// receive 0 without an error.
        /// </summary>
        public sbyte ReadParameterInt8(int paramIndex)
        {
            sbyte readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterInt8(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Int8-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public byte ReadParameterUInt8(int paramIndex)
        {
            byte readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterUInt8(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines UInt8-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public short ReadParameterInt16(int paramIndex)
        {
            short readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterInt16(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Int16-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public ushort ReadParameterUInt16(int paramIndex)
        {
            ushort readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterUInt16(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines UInt16-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public int ReadParameterInt32(int paramIndex)
        {
            int readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterInt32(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Int32-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public uint ReadParameterUInt32(int paramIndex)
        {
            uint readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterUInt32(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines UInt32-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public float ReadParameterFloat(int paramIndex)
        {
            float readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterFloat(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Float-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        public double ReadParameterDouble(int paramIndex)
        {
            double readValue = 0;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterDouble(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Double-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        /// <summary>
        /// Same pattern as the numeric reads; while disconnected the result is String.Empty.
        /// </summary>
        public string ReadParameterString(int paramIndex)
        {
            string readValue = String.Empty;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterString(paramIndex, out readValue);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines String-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }

        /// <summary>
        /// paramSize is passed through to the driver as the expected length. While disconnected the
        /// result is null, which ReadParameterByID reports as a failed read, because
        /// Convert.ToBase64String rejects null.
        /// </summary>
        public byte[] ReadParameterArray(int paramIndex, int paramSize)
        {
            byte[] readValue = null;

            if (IsConnected)
            {
                uint result = _comDriver.ReadParameterArray(paramIndex, out readValue, paramSize);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Lesen eines Array-Wertes (Index {0})", paramIndex));
            }

            return readValue;
        }
        #endregion

        #region Parameter write access
        /// <summary>
        /// Typed writes follow the read pattern: nothing is sent while IsConnected is false, and a
        /// 0xFFFFFFFF driver result throws with index and value in the message. Returning without
        /// an exception can therefore also mean the write was skipped.
        /// </summary>
        public void WriteParameterInt8(int paramIndex, sbyte value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterInt8(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Int8-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterUInt8(int paramIndex, byte value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterUInt8(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines UInt8-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterInt16(int paramIndex, short value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterInt16(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Int16-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterUInt16(int paramIndex, ushort value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterUInt16(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines UInt16-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterInt32(int paramIndex, int value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterInt32(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Int32-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterUInt32(int paramIndex, uint value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterUInt32(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines UInt32-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterFloat(int paramIndex, float value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterFloat(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Float-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterDouble(int paramIndex, double value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterDouble(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Double-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        public void WriteParameterString(int paramIndex, string value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterString(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines String-Wertes (Index {0} -> {1})", paramIndex, value));
            }
        }

        /// <summary>
        /// The byte array goes to the driver as given; its length is not checked against any
        /// parameter size here.
        /// </summary>
        public void WriteParameterArray(int paramIndex, byte[] value)
        {
            if (IsConnected)
            {
                uint result = _comDriver.WriteParameterArray(paramIndex, value);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Schreiben eines Array-Wertes (Index {0})", paramIndex));
            }
        }
        #endregion


        #region Flash Access
        /// <summary>
        /// Progress values are doubles. The maximum is announced once per transfer through
        /// MaxTransferProgressValueChanged, and the current count through
        /// CurrentTransferProgressValueChanged after each step.
        /// </summary>
        public delegate void ProgressValueChangedEventHandler(object sender, double newValue);
        public event ProgressValueChangedEventHandler MaxTransferProgressValueChanged;
        public event ProgressValueChangedEventHandler CurrentTransferProgressValueChanged;

        public delegate void WriteToFlashFinishedEventHandler(object sender, bool result);
        /// <summary>
        /// Raised with the outcome from inside the task started by a flash method, not on the
        /// caller's thread.
        /// </summary>
        public event WriteToFlashFinishedEventHandler WriteToFlashFinished;

        /// <summary>
        /// Step counter for the current transfer. Each flash block adds two steps, one after the
        /// optional erase and one after the write.
        /// </summary>
        private long _progressValue;
        private void IncreaseProgressValue()
        {
            _progressValue++;
            if (CurrentTransferProgressValueChanged != null)
            {
                CurrentTransferProgressValueChanged(this, _progressValue);
            }
        }

        /// <summary>
        /// Zeroes the counter and reports the zero; only WriteUpdateToFlash calls it, at the end of
        /// its task.
        /// </summary>
        private void ResetProgressValue()
        {
            _progressValue = 0;
            if (CurrentTransferProgressValueChanged != null)
            {
                CurrentTransferProgressValueChanged(this, _progressValue);
            }
        }
        
        /// <summary>
        /// Returns at once, because the work runs in a task. When IsConnected is false no task
        /// starts and WriteToFlashFinished is never raised. Inside the task, a missing file, an
        /// oversized file or any exception each end in one WriteToFlashFinished(false). Success
        /// ends in WriteToFlashFinished(true) after the final reboot.
        /// </summary>
        public void WriteApplicationToFlash(string fileName, HardwareID hardware)
        {
            if (IsConnected)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        if (fileInfo.Exists)
                        {
                            // The limit is exclusive: a file exactly ApplicationMaxSize bytes long
                            // is rejected.
                            if (fileInfo.Length < _dataStore.ApplicationMaxSize)
                            {
                                // Blocks are counted rounding up, with two progress steps per
                                // block. Example: a 1000-byte file is 7 full blocks plus 104
                                // bytes, so 8 blocks and a maximum of 16. This matches the two
                                // IncreaseProgressValue calls per block in WriteFileToFlash.
                                long calcTransferSize = 2 * ((fileInfo.Length / MaxFlashBlockSize) + ((fileInfo.Length % MaxFlashBlockSize == 0) ? 0 : 1)); // data size + erase size
                                _progressValue = 0;
                                if (MaxTransferProgressValueChanged != null)
                                {
                                    MaxTransferProgressValueChanged(this, calcTransferSize);
                                }
                                if (CurrentTransferProgressValueChanged != null)
                                {
                                    CurrentTransferProgressValueChanged(this, _progressValue);
                                }

                                // On CCM, WriteFileToFlash also erases each target sector as its
                                // first block arrives. On CCMS the application sector is erased
                                // here as a whole, and a nonzero result throws before any reboot
                                // or write.
                                if (hardware == HardwareID.CCM)
                                {
                                    _comDriver.EraseFlashSector(128u);
                                    // The reboot sits between erase and write; if the link cannot
                                    // be reopened, OpenConnection throws into the catch below.
                                    Reboot();
                                    WriteFileToFlash(fileName, _dataStore.ApplicationStartAddress, hardware);
                                }
                                else if (hardware == HardwareID.CCMS)
                                {
                                    if (_comDriver.EraseFlashSector(5u) != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 5u));
                                    Reboot();
                                    WriteFileToFlash(fileName, _dataStore.ApplicationStartAddress_CCMS, hardware);
                                }
                              
                                // A final reboot follows the write; if reopening fails, the catch
                                // reports failure even though the image has been written.
                                Reboot();

                                MessageLogger.AddMessage(String.Format("Schreiben der Applikation erfolgreich abgeschlossen!"));
                                if (WriteToFlashFinished != null)
                                {
                                    WriteToFlashFinished(this, true);
                                }
                            }
                            else
                            {
                                // Size and missing-file failures are logged and reported without
                                // an exception, so the catch only handles errors raised during
                                // file access and flashing.
                                MessageLogger.AddMessage(String.Format("Schreiben der Applikation fehlgeschlagen: Datei {0} (Größe {1}) ist größer als der Datenbereich (Größe {2})!", fileName, fileInfo.Length, _dataStore.ApplicationMaxSize));
                                if (WriteToFlashFinished != null)
                                {
                                    WriteToFlashFinished(this, false);
                                }
                            }
                        }
                        else
                        {
                            MessageLogger.AddMessage(String.Format("Schreiben der Applikation fehlgeschlagen: Datei {0} wurde nicht gefunden!", fileName));
                            if (WriteToFlashFinished != null)
                            {
                                WriteToFlashFinished(this, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.AddException("Schreiben der Application fehlgeschlagen!", ex);
                        if (WriteToFlashFinished != null)
                        {
                            WriteToFlashFinished(this, false);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Same structure as WriteApplicationToFlash, but the file is written twice, to the
        /// parameter start address and to the backup address, so both regions receive the same
        /// bytes.
        /// </summary>
        public void WriteParamFileToFlash(string fileName, HardwareID hardware)
        {
            if (IsConnected)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        if (fileInfo.Exists)
                        {
                            if (fileInfo.Length < _dataStore.ParameterMaxSize)
                            {
                                // Four steps per block, because two WriteFileToFlash calls each
                                // add two steps per block. Example: a 300-byte file is 3 blocks,
                                // giving a maximum of 12.
                                long calcTransferSize = 4 * ((fileInfo.Length / MaxFlashBlockSize) + ((fileInfo.Length % MaxFlashBlockSize == 0) ? 0 : 1)); // data size + erase size + reboot erase size
                                _progressValue = 0;
                                if (MaxTransferProgressValueChanged != null)
                                {
                                    MaxTransferProgressValueChanged(this, calcTransferSize);
                                }
                                if (CurrentTransferProgressValueChanged != null)
                                {
                                    CurrentTransferProgressValueChanged(this, _progressValue);
                                }

                                // On CCM, sector 1008 is erased here and WriteFileToFlash erases
                                // target sectors block by block. On CCMS both parameter sectors
                                // are erased up front, 11 then 10, and either failure throws
                                // before the reboot.
                                if (hardware == HardwareID.CCM)
                                {
                                    _comDriver.EraseFlashSector(1008u);
                                    Reboot();
                                    WriteFileToFlash(fileName, _dataStore.ParameterStartAddress, hardware);
                                    WriteFileToFlash(fileName, _dataStore.ParameterBackupStartAddress, hardware);
                                }
                                else if (hardware == HardwareID.CCMS)
                                {
                                    if (_comDriver.EraseFlashSector(11u) != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 11u));
                                    if (_comDriver.EraseFlashSector(10u) != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 10u));

                                    Reboot();
                                    WriteFileToFlash(fileName, _dataStore.ParameterStartAddress_CCMS, hardware);
                                    WriteFileToFlash(fileName, _dataStore.ParameterBackupStartAddress_CCMS, hardware);
                                }

                                Reboot();

                                MessageLogger.AddMessage(String.Format("Schreiben der Parameterdaten erfolgreich abgeschlossen!"));
                                if (WriteToFlashFinished != null)
                                {
                                    WriteToFlashFinished(this, true);
                                }
                            }
                            else
                            {
                                MessageLogger.AddMessage(String.Format("Schreiben der Parameterdaten fehlgeschlagen: Datei {0} (Größe {1}) ist größer als der Datenbereich (Größe {2})!", fileName, fileInfo.Length, _dataStore.ParameterMaxSize));
                                if (WriteToFlashFinished != null)
                                {
                                    WriteToFlashFinished(this, false);
                                }
                            }
                        }
                        else
                        {
                            MessageLogger.AddMessage(String.Format("Schreiben der Parameterdaten fehlgeschlagen: Datei {0} wurde nicht gefunden!", fileName));
                            if (WriteToFlashFinished != null)
                            {
                                WriteToFlashFinished(this, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.AddException("Schreiben der Parameterdaten fehlgeschlagen!", ex);
                        if (WriteToFlashFinished != null)
                        {
                            WriteToFlashFinished(this, false);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs a full update in one task: save the listed parameters to a temporary file, erase,
        /// reboot, write the parameters twice and the application once, reboot, restore the saved
        /// parameters, reboot. Each step runs only if the previous one left result true, so the
        /// first failure skips the rest and ends in a single WriteToFlashFinished(false). In
        /// sysAdminMode the save and restore are skipped and restoreParams is not read.
        /// </summary>
        public void WriteUpdateToFlash(byte[] parameterdata, byte[] applicationData, List<RestoreParam> restoreParams, bool sysAdminMode, HardwareID hardware)
        {
            if (IsConnected)
            {
                Task.Factory.StartNew(() =>
                {
                    // result carries the step chain. exceptionOccured keeps the normal reporting
                    // below from raising WriteToFlashFinished a second time after the catch
                    // already did.
                    bool result = false;
                    bool exceptionOccured = false;

                    // A null parameterdata or applicationData throws inside this try and is
                    // reported like any other exception. If either size check fails, result stays
                    // false, no device access happens, and the failure message is logged.
                    try
                    {
                        // Each part is checked against its own area, as the single-file flash
                        // methods do.
                        if (parameterdata.Length < _dataStore.ParameterMaxSize && applicationData.Length < _dataStore.ApplicationMaxSize)
                        {
                            // Two progress steps per 128-byte block, and the parameter blocks count
                            // twice because they are written to both the primary and the backup
                            // address. Example: 200 bytes of parameters (2 blocks) plus 1000 bytes
                            // of application (8 blocks) give 2 * (2 * 2 + 8) = 24.
                            long calcTransferSize = 2 * (2 * ((parameterdata.Length / MaxFlashBlockSize) + ((parameterdata.Length % MaxFlashBlockSize == 0) ? 0 : 1)) + (applicationData.Length / MaxFlashBlockSize) + ((applicationData.Length % MaxFlashBlockSize == 0) ? 0 : 1));
                            _progressValue = 0;
                            if (MaxTransferProgressValueChanged != null)
                            {
                                MaxTransferProgressValueChanged(this, calcTransferSize);
                            }
                            if (CurrentTransferProgressValueChanged != null)
                            {
                                CurrentTransferProgressValueChanged(this, _progressValue);
                            }


                            // Only SaveParametersToFile sets this. It stays null in sysAdminMode,
                            // which is why the restore and File.Delete are also guarded by
                            // sysAdminMode.
                            string paramsFilename = null;
                            if (sysAdminMode)
                            {
                                result = true;
                            }
                            else
                            {
                                result = SaveParametersToFile(restoreParams, out paramsFilename);
                            }

                            if (result)
                            {
                                // Starts nonzero, so a hardware value other than CCM or CCMS
                                // counts as a failed erase and ends the update.
                                uint error = 1;
                                if (hardware == HardwareID.CCM)
                                {
                                    error = _comDriver.EraseFlashSector(1008u);
                                }
                                else if (hardware == HardwareID.CCMS)
                                {
                                    error = _comDriver.EraseFlashSector(11u);
                                }
                                result = (error == 0);

                                if (result)
                                {
                                    // Reboot returns the driver's reboot result, so a nonzero
                                    // reboot code stops the update here even though the link has
                                    // been reopened.
                                    result = Reboot();

                                    if (result)
                                    {
                                        // Reboot has already reopened the link, so this call finds
                                        // IsConnected true and does nothing, unless the driver's
                                        // event cleared the flag in between.
                                        OpenConnection();

                                        if (hardware == HardwareID.CCM)
                                        {
                                            // The parameter data goes first to the primary and
                                            // then to the backup address, and the application
                                            // last. On CCM each WriteFileToFlash erases sectors as
                                            // it goes, in addition to sector 1008 erased above.
                                            WriteFileToFlash(parameterdata, _dataStore.ParameterStartAddress, hardware);
                                            WriteFileToFlash(parameterdata, _dataStore.ParameterBackupStartAddress, hardware);
                                            WriteFileToFlash(applicationData, _dataStore.ApplicationStartAddress, hardware);
                                        }
                                        else if (hardware == HardwareID.CCMS)
                                        {
                                            // On CCMS, WriteFileToFlash does not erase per block,
                                            // so each target region's sector is erased here just
                                            // before it is written. A failed erase stops the
                                            // update before anything is written to that sector.
                                            error = _comDriver.EraseFlashSector(11u);
                                            if (error != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 11u));
                                            WriteFileToFlash(parameterdata, _dataStore.ParameterStartAddress_CCMS, hardware);
                                            error = _comDriver.EraseFlashSector(10u);
                                            if (error != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 10u));
                                            WriteFileToFlash(parameterdata, _dataStore.ParameterBackupStartAddress_CCMS, hardware);
                                            error = _comDriver.EraseFlashSector(5u);
                                            if (error != 0) throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", 5u));
                                            WriteFileToFlash(applicationData, _dataStore.ApplicationStartAddress_CCMS, hardware);
                                        }

                                        // Second reboot, after the images are written and before
                                        // the parameters are restored.
                                        result = Reboot();

                                        if (result)
                                        {
                                            OpenConnection();

                                            if (sysAdminMode)
                                            {
                                                result = true;
                                            }
                                            else
                                            {
                                                // Writes back each saved value whose id is still in
                                                // restoreParams. False means reading the file or a
                                                // parameter write failed, and the final reboot is
                                                // skipped.
                                                result = RestoreParametersFromFile(restoreParams, paramsFilename);
                                            }

                                            if (result)
                                            {
                                                if (!sysAdminMode)
                                                {
                                                    // The temporary file is removed only after a
                                                    // successful restore.
                                                    File.Delete(paramsFilename);
                                                }

                                                // The result of this last reboot decides the
                                                // reported outcome.
                                                result = Reboot();
                                            }
                                        }
                                    }
                                     
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception lands here, including erase failures thrown above and
                        // reopen failures raised inside Reboot.
                        MessageLogger.AddException("Schreiben der Updatedaten fehlgeschlagen!", ex);
                        if (WriteToFlashFinished != null)
                        {
                            WriteToFlashFinished(this, false);
                        }
                        exceptionOccured = true;
                    }

                    if (!exceptionOccured)
                    {
                        if (result)
                        {
                            MessageLogger.AddMessage(String.Format("Schreiben des Updates erfolgreich abgeschlossen!"));
                            if (WriteToFlashFinished != null)
                            {
                                WriteToFlashFinished(this, true);
                            }
                        }
                        else
                        {
                            MessageLogger.AddMessage("Schreiben der Updatedaten fehlgeschlagen!");
                            if (WriteToFlashFinished != null)
                            {
                                WriteToFlashFinished(this, false);
                            }
                        }
                    }

                    // Runs after every outcome (success, failure or exception), so the current
                    // progress drops back to zero when the update ends. The single-file flash
                    // methods leave the counter at its last value.
                    ResetProgressValue();
                });
            }
        }

        /// <summary>
        /// Creates a temporary file and writes one line per parameter in the form id;value, in list
        /// order. The loop stops at the first parameter that cannot be read and returns false;
        /// lines written so far stay in the file. An empty list yields an empty file and true.
        /// </summary>
        private bool SaveParametersToFile(List<RestoreParam> restoreParams, out string fileName)
        {
            bool result = true;
            // Path.GetTempFileName creates an empty file on disk and returns its path; the path is
            // handed back through fileName on success and failure alike.
            fileName = Path.GetTempFileName();

            using (StreamWriter sw = new StreamWriter(fileName))
            {
                foreach (var param in restoreParams)
                {
                    string value;
                    // The value text comes from ReadParameterByID: integers via ToString, float
                    // and double in invariant culture, arrays as Base64.
                    if (ReadParameterByID(param.Id, param.DataType, param.Size,  out value))
                    {
                        sw.WriteLine(String.Format("{0};{1}", param.Id, value));
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the file line by line and writes each value back with the type recorded for its id
        /// in restoreParams. Opening the file happens outside the try, so a missing file throws to
        /// the caller instead of returning false. Inside the try, any exception sets result to
        /// false. A failed write ends the loop at the next condition check.
        /// </summary>
        private bool RestoreParametersFromFile(List<RestoreParam> restoreParams, string fileName)
        {
            bool result = true;
            using (StreamReader sr = new StreamReader(fileName))
            {
                try
                {
                    string line = sr.ReadLine();
                    while (line != null && result != false)
                    {
                        // Only the first semicolon splits the line, so a string value may itself
                        // contain semicolons. A line without a semicolon, or starting with one, is
                        // skipped.
                        int indexSemicolon = line.IndexOf(";");
                        if (indexSemicolon > 0)
                        {
                            string idStr = line.Substring(0, indexSemicolon);
                            // A non-numeric id throws here, and the catch turns it into false.
                            int id = Int32.Parse(idStr);

                            string value = line.Substring(indexSemicolon + 1);

                            string type = null;
                            // Ids not found in restoreParams keep type null and are skipped
                            // without error; with duplicate ids, the first entry's type is used.
                            foreach (var param in restoreParams)
                            {
                                if (param.Id == id)
                                {
                                    type = param.DataType;
                                    break;
                                }
                            }

                            if (type != null)
                            {
                                result = WriteParameterByID(id, type, value);
                            }
                        }
                        line = sr.ReadLine();
                    }
                }
                catch (Exception)
                {
                    result = false;
                }
            }

            return result;
        }

        public enum DataType
        {
            Int8Type = 0,
            UInt8Type,
            Int16Type,
            UInt16Type,
            Int32Type,
            UInt32Type,
        }

        /// <summary>
        /// Reads one parameter through the typed reader chosen by a case-insensitive type name and
        /// returns its value as text. Unknown type names return false without logging. Any
        /// exception, including one from a null typeStr, is logged and returns false. While
        /// disconnected the numeric readers yield 0, so this returns true with "0".
        /// </summary>
        public bool ReadParameterByID(int Id, string typeStr, int size, out string value)
        {
            value = "";

            try
            {
                switch (typeStr.ToLower())
                {
                    case "int8": 
                        {
                            var val = ReadParameterInt8(Id);
                            value = val.ToString();
                            break;
                        }
                    case "uint8":
                        {
                            var val = ReadParameterUInt8(Id);
                            value = val.ToString();
                            break;
                        }
                    case "int16":
                        {
                            var val = ReadParameterInt16(Id);
                            value = val.ToString();
                            break;
                        }
                    case "uint16":
                        {
                            var val = ReadParameterUInt16(Id);
                            value = val.ToString();
                            break;
                        }
                    case "int32":
                        {
                            var val = ReadParameterInt32(Id);
                            value = val.ToString();
                            break;
                        }
                    case "uint32":
                        {
                            var val = ReadParameterUInt32(Id);
                            value = val.ToString();
                            break;
                        }
                    case "float":
                        {
                            var val = ReadParameterFloat(Id);
                            // Invariant culture keeps the decimal separator a dot, so
                            // WriteParameterByID can parse the text back with the same culture.
                            value = val.ToString(CultureInfo.InvariantCulture);
                            break;
                        }
                    case "double":
                        {
                            var val = ReadParameterDouble(Id);
                            value = val.ToString(CultureInfo.InvariantCulture);
                            break;
                        }
                    case "string":
                        {
                            value = ReadParameterString(Id);
                            break;
                        }
                    case "array":
                        {
                            var val = ReadParameterArray(Id, size);
                            // Base64 uses only letters, digits, plus, slash and equals, so
                            // arbitrary bytes cannot introduce semicolons or line breaks into the
                            // id;value file.
                            value = Convert.ToBase64String(val);
                            break;
                        }
                    default:
                        {
                            return false;
                        }
                }

            }
            catch (Exception ex)
            {
                MessageLogger.AddException(String.Format("Lesen Parameter {0} fehlgeschlagen", Id), ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The inverse of ReadParameterByID: parses value according to the type name and calls the
        /// matching typed writer. Badly formatted or out-of-range text throws inside the try and is
        /// logged and reported as false, as is a null typeStr. Unknown type names return false
        /// without logging.
        /// </summary>
        public bool WriteParameterByID(int Id, string typeStr, string value)
        {
            try
            {
                switch (typeStr.ToLower())
                {
                    case "int8":
                        {
                            // Integers parse with the current culture, float and double with
                            // invariant culture, matching how ReadParameterByID formats them.
                            // Example: "200" for int8 overflows sbyte, so the method returns
                            // false.
                            var val = sbyte.Parse(value);
                            WriteParameterInt8(Id, val);
                            break;
                        }
                    case "uint8":
                        {
                            var val = byte.Parse(value);
                            WriteParameterUInt8(Id, val);
                            break;
                        }
                    case "int16":
                        {
                            var val = Int16.Parse(value);
                            WriteParameterInt16(Id, val);
                            break;
                        }
                    case "uint16":
                        {
                            var val = UInt16.Parse(value);
                            WriteParameterUInt16(Id, val);
                            break;
                        }
                    case "int32":
                        {
                            var val = Int32.Parse(value);
                            WriteParameterInt32(Id, val);
                            break;
                        }
                    case "uint32":
                        {
                            var val = UInt32.Parse(value);
                            WriteParameterUInt32(Id, val);
                            break;
                        }
                    case "float":
                        {
                            var val = float.Parse(value, CultureInfo.InvariantCulture);
                            WriteParameterFloat(Id, val);
                            break;
                        }
                    case "double":
                        {
                            var val = double.Parse(value, CultureInfo.InvariantCulture);
                            WriteParameterDouble(Id, val);
                            break;
                        }
                    case "string":
                        {
                            WriteParameterString(Id, value);
                            break;
                        }
                    case "array":
                        {
                            var val = Convert.FromBase64String(value);
                            WriteParameterArray(Id, val);
                            break;
                        }
                    default:
                        {
                            return false;
                        }
                }

            }
            catch (Exception ex)
            {
                MessageLogger.AddException(String.Format("Lesen Parameter {0} fehlgeschlagen", Id), ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams a file into flash in 128-byte blocks. For each block, the byte offset within the
        /// image locates the sector and the offset inside it. On CCM, sectors that begin inside the
        /// block are erased first. Each block advances progress twice, including on CCMS where no
        /// erase happens here, so the total matches the maximum the callers announce.
        /// </summary>
        private void WriteFileToFlash(string fileName, uint startAddress, HardwareID hardware)
        {
            MessageLogger.AddMessage(String.Format("Schreibe Datei {0} ab Adresse 0x{1:X8} ins Flash!", fileName, startAddress));

            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                int byteOffset = 0;
                byte[] buffer = new byte[MaxFlashBlockSize];
                uint startSector = 0;
                if (hardware == HardwareID.CCM)
                {
                    // Block positions are expressed as this sector plus a running byte offset, so
                    // the start address is turned into a sector index by integer division with the
                    // variant's sector size.
                    startSector = startAddress / _dataStore.SectorSize;
                }
                else if (hardware == HardwareID.CCMS)
                {
                    startSector = startAddress / _dataStore.SectorSize_CCMS;
                }

                int count;
                do
                {
                    // The loop ends after a block shorter than 128 bytes or when Read returns 0.
                    // Example: 300 bytes give blocks of 128, 128 and 44. A 256-byte file gives two
                    // full blocks and then a zero read that breaks out before any erase or write.
                    count = fileStream.Read(buffer, 0, MaxFlashBlockSize);
                    if (count == 0)
                        break;

                    if (hardware == HardwareID.CCM)
                    {
                        EraseFlash(startSector, byteOffset, count, hardware);
                    }
                    IncreaseProgressValue();

                    WriteDataToFlash(startSector, byteOffset, count, buffer, hardware);
                    IncreaseProgressValue();

                    byteOffset += count;

                } while (count >= MaxFlashBlockSize);
            }
        }

        /// <summary>
        /// The same block loop as the file overload, but it takes the blocks from an in-memory
        /// array.
        /// </summary>
        private void WriteFileToFlash(byte[] data, uint startAddress, HardwareID hardware)
        {
            MessageLogger.AddMessage(String.Format("Schreibe Bytearray ab Adresse 0x{0:X8} ins Flash!", startAddress));

            int byteOffset = 0;
            byte[] buffer = new byte[MaxFlashBlockSize];
            uint startSector = 0;
            if (hardware == HardwareID.CCM)
            {
                startSector = startAddress / _dataStore.SectorSize;
            }
            else if (hardware == HardwareID.CCMS)
            {
                startSector = startAddress / _dataStore.SectorSize_CCMS;
            }
            int count;
            do
            {
                // count is 128 while a full block remains, otherwise the remainder. Example: 300
                // bytes give 128, 128 and 44, after which the loop condition ends it. 256 bytes
                // give 128, 128 and then a count of 0 that returns.
                if (data.Length >= (byteOffset + MaxFlashBlockSize))
                {
                    count = MaxFlashBlockSize;
                }
                else
                {
                    count = data.Length - byteOffset;
                }
                // The copy runs before the zero check; copying zero bytes is allowed. Only count
                // is passed on as the size, so leftover bytes in buffer past count are not part of
                // the block length.
                Buffer.BlockCopy(data, byteOffset, buffer, 0, count);
                
                if (count == 0)
                    return;

                if (hardware == HardwareID.CCM)
                {
                    EraseFlash(startSector, byteOffset, count, hardware);
                }
                IncreaseProgressValue();
                WriteDataToFlash(startSector, byteOffset, count, buffer, hardware);
                IncreaseProgressValue();

                byteOffset += count;

            } while (count >= MaxFlashBlockSize);
        }

        /// <summary>
        /// Erases every sector, counted from startSector, whose first byte lies inside the range
        /// from byteOffset up to but not including byteOffset + dataSize. A block that begins
        /// mid-sector does not erase that sector. A block that ends exactly on a sector boundary
        /// does not reach into the next one.
        /// </summary>
        private void EraseFlash(uint startSector, int byteOffset, int dataSize, HardwareID hardware)
        {
            uint firstSector;
            uint lastSector;
            if (hardware == HardwareID.CCM)
            {
                // Example with a sector size of 1024. A 128-byte block at offset 0 gives first and
                // last both startSector, so one sector is erased. At offset 128, first rises to
                // startSector + 1 while last stays startSector, so nothing is erased. At offset
                // 1024, both are startSector + 1.
                firstSector = startSector + (uint)(byteOffset / _dataStore.SectorSize);
                if ((byteOffset % _dataStore.SectorSize) != 0)
                    firstSector++;

                lastSector = startSector + (uint)((byteOffset + dataSize)/_dataStore.SectorSize);
                if (((byteOffset + dataSize) % _dataStore.SectorSize) == 0)
                    lastSector--;
            }
            else
            {
                firstSector = startSector + (uint)(byteOffset / _dataStore.SectorSize_CCMS);
                if ((byteOffset % _dataStore.SectorSize_CCMS) != 0)
                    firstSector++;

                lastSector = startSector + (uint)((byteOffset + dataSize) / _dataStore.SectorSize_CCMS);
                if (((byteOffset + dataSize) % _dataStore.SectorSize_CCMS) == 0)
                    lastSector--;
            }

            
            // When first is greater than last the loop does not run. Only 0xFFFFFFFF from the
            // driver counts as an erase failure.
            for (; firstSector <= lastSector; firstSector++)
            {
                uint error = _comDriver.EraseFlashSector(firstSector);

                if (error == 0xFFFFFFFF)
                    throw new Exception(String.Format("Löschen von Sektor {0} fehlgeschlagen", firstSector));
            }
        }

        /// <summary>
        /// Converts the block's byte offset into a sector and an offset within it, and sends the
        /// block with one driver call. Example with a sector size of 1024: offset 1152 maps to
        /// sector startSector + 1 at offset 128. A hardware value other than CCM or CCMS leaves
        /// sector and offset at 0.
        /// </summary>
        private void WriteDataToFlash(uint startSector, int byteOffset, int dataSize, byte[] data, HardwareID hardware)
        {
            uint sector = 0;
            uint offset = 0;

            if (hardware == HardwareID.CCM)
            {
                sector = startSector + (uint)(byteOffset / _dataStore.SectorSize);
                offset = (uint)(byteOffset % _dataStore.SectorSize);
            }
            else if (hardware == HardwareID.CCMS)
            {
                sector = startSector + (uint)(byteOffset / _dataStore.SectorSize_CCMS);
                offset = (uint)(byteOffset % _dataStore.SectorSize_CCMS);
            }

            uint error = _comDriver.WriteFlashSector(sector, offset, (uint)dataSize, data);

            // The message reports startSector and the image byte offset, not the computed sector
            // and in-sector offset.
            if (error == 0xFFFFFFFF)
                throw new Exception(String.Format("Schreiben des Datenblocks (Sektor {0}, Offset {1}, Größe {2}) fehlgeschlagen", startSector, byteOffset, dataSize));
        }

        #endregion


        #region Raw Data Access (CCMS V1.xx)
        /// <summary>
        /// Passes a raw protocol frame to the driver. buffer, frameCount and dataSize are ref so
        /// the driver can return a response in them. While disconnected nothing is sent and the
        /// arguments stay unchanged; a 0xFFFFFFFF result throws.
        /// </summary>
        public void ReadWriteRawData(uint protocolId, ref int frameCount, ref byte[] buffer, ref int dataSize)
        {
            if (IsConnected)
            {
                uint result = _comDriver.ReadWriteRawData(protocolId, ref frameCount, ref buffer, ref dataSize);

                if (result == 0xFFFFFFFF)
                    throw new Exception(String.Format("Fehler beim Zugriff mittel Protokoll {0}", protocolId));
            }
        }

        /// <summary>
        /// Builds a sample-data request, serializes it into buffer and sends it with dataSize set
        /// to the request's size. The returned buffer goes to ConvertFromByteArray on the same
        /// request object, whose SampleData becomes the result. Returns null while disconnected.
        /// </summary>
        public IList<CCMSampleDataItem> ReadSampleData()
        {
            IList<CCMSampleDataItem> result = null;
            if (IsConnected)
            {
                byte[] buffer;
                CCMReadSampleDataRequest requestData = new CCMReadSampleDataRequest();
                requestData.ConvertToByteArray(out buffer);
                // frameCount starts at 0 and is passed by reference to ReadWriteRawData; its value
                // after the call is not read here.
                int frameCount = 0;
                int dataSize = requestData.ArraySize();
                ReadWriteRawData(CCMReadSampleDataRequest.ProtocolId, ref frameCount, ref buffer, ref dataSize);

                requestData.ConvertFromByteArray(buffer);
                result = requestData.SampleData;
            }

            return result;
        }
        #endregion
    }
}
