/*
 * Keeps the last known state of a chain-monitoring device of two hardware kinds, which it reads
 * and writes through a DeviceCommunicationHandler and exposes as bindable properties.
 * UpdateParamData or ReadFirmwareDeviceInfo must run first, because the Hardware, ProtocolVersion
 * and PartitionMm they fill decide which parameters UpdateActualValuesData and the write methods
 * touch, and how the metre values are derived. UpdateActualValuesData advances a five-call cycle,
 * one step per call: measured values and the wear curve, the two message logs, then module states.
 * Every public device method takes one static lock, catches exceptions and reports success as a
 * bool. Logged messages are sorted by hours and given a wear value interpolated from the wear
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommonWPF.Localization;

namespace Device
{
    /// <summary>
    /// Each backed property setter raises PropertyChanged with its own name, so bound views
    /// refresh. The two *Changed auto-properties are plain flags and raise nothing.
    /// </summary>
    public class DeviceData : INotifyPropertyChanged
    {
        /// <summary>
        /// Bounds for ScaleLimit, published as constants. Nothing in this class compares ScaleLimit
        /// against them, so its setter and StartNewChain store whatever value they are given.
        /// </summary>
        public const double ScaleLimitMin = 0.5;
        public const double ScaleLimitMax = 5.0;

        // synchronize access to DeviceData: Timervent/Connect/Disconnect
        public class ElongationListItem
        {
            /// <summary>
            /// One row of the elongation export, holding values already scaled by
            /// ReadMessageLogElongation: time divided by 10 and raw elongation divided by 1000.
            /// </summary>
            float time;
            float elongation;
            public ElongationListItem(float _time, float _elongation)
            {
                time = _time;
                elongation = _elongation;
            }

            public float Time
            {
                get { return time; }
                set { time = value; }
            }

            public float Elongation
            {
                get { return elongation; }
                set { elongation = value; }
            }
        }
        /// <summary>
        /// The lock is static, so it serializes device access across all DeviceData instances, not
        /// only within one. Every public method that talks to the device takes it, and private
        /// helpers such as ReadWearData and ReadMessageLogs rely on their caller holding it.
        /// </summary>
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Localization source passed to each ErrorMessageItem.SetMessage when message texts are
        /// built or rebuilt.
        /// </summary>
        LocText _locText;

        /// <summary>
        /// Position in UpdateActualValuesData's cycle: 0 measured values, 1 log 0 on request, 2 log
        /// 1, 3 module states, 4 wrap to 0. It advances only after a step succeeds.
        /// </summary>
        int _updateActualValuesStep = 0;

        /// <summary>
        /// Starts as Undefined and changes only through the firmware version prefix check. While it
        /// is Undefined, no hardware-specific parameters are read or written.
        /// </summary>
        HardwareID _hardware = HardwareID.Undefined;
        string _firmwareVersion;                              //1
        string _ccmName;                                      //79 CCM_ChainName

        /// <summary>
        /// Mirror of the label last read from the device. Its fields are overwritten in place on
        /// each read, so the object reference stays the same and the TypeLabel setter is not used
        /// for that.
        /// </summary>
        TypeLabelItem _typeLabel = new TypeLabelItem();       //2
        /// <summary>
        /// Values to be written by WriteTypeLabelData. Its fields are blanked only after a
        /// successful write and read-back.
        /// </summary>
        TypeLabelItem _typeLabelInput = new TypeLabelItem();
        uint _operatingHours = 0;                             //3
        ushort _numberOfChainElements = 0;                    //4
        ushort _minimalVelocity = 0;                          //5
        ushort _maximalVelocity = 0;                          //6
        ushort _initMeasureCount = 0;                         //7
        ushort _integrationConstant = 0;                      //8
        uint _measureCounter = 0;                             //9
        uint _pulseWidthSignalA = 0;                          //10
        uint _offsetSignalAToB = 0;                           //11
        uint _offsetSignalBToC = 0;                           //12
        ushort _initMeasureCounter = 0;                        //13
        double _pulseRatio = 0;                               //14
        double _initPulseRatioLeft = 0;                      //34
        double _initPulseRatio = 0;                          //15
        double _lengthAlternationRate = 0;                    //16
        double _meanPulseRatio = 0;                           //17
        double _systemVoltage5V = 0;                          //21
        double _systemVoltage24V = 0;                         //49
        double _posSensor1Voltage = 0;                        //22
        double _posSensor2Voltage = 0;                        //23
        ushort _posSensor1VoltageDigit = 0;                    //75
        ushort _posSensor2VoltageDigit = 0;                    //76

        double _hallSensor1Voltage = 0;                       //59
        double _hallSensor2Voltage = 0;                       //60

        double _chainFrequency = 0;                             //33
        uint _targetRuntime = 0;                              //26
        uint _currentRuntime = 0;                             //27
        double _currentWear = 0.0;
        double _posDiffDigitMW = 0.0;                           //64 PosDiffDigitMW

        /// <summary>
        /// Wear curve as (Item1, Item2) points. CalcWearValueItems compares Item1 with message
        /// Hours and treats the list as ordered by Item1. ReadWearData replaces the whole list and
        /// always puts a (0, 0.0) point first.
        /// </summary>
        List<Tuple<uint, double>> _wearData = new List<Tuple<uint, double>>();        //28, 29, 30

        /// <summary>
        /// DataAvail and ParamDataAvail become true after a successful read and false after a
        /// failed one.
        /// </summary>
        bool _dataAvail = false;
        bool _paramDataAvail = false;
        string _chainCaption;
        /// <summary>
        /// One-shot request. When true, the next step 1 of UpdateActualValuesData reads log 0 and
        /// then clears the flag. If that read throws, the flag stays set and step 1 runs again on
        /// the next call.
        /// </summary>
        bool _readMessageDeviceLog = false;
        /// <summary>
        /// Set to true by ReadModuleStates when a new set of states differs from the old one.
        /// Nothing in this class sets it back to false.
        /// </summary>
        public bool ModuleStatesChanged { get; set; }

        ObservableCollection<uint> _moduleStates = new ObservableCollection<uint>();

        /// <summary>
        /// Set to true when a new log 1 read differs from ErrorItems. Nothing in this class clears
        /// it.
        /// </summary>
        public bool ErrorItemsChanged { get; set; }
        /// <summary>
        /// ErrorItems holds log 1 entries with computed wear values, and ErrorItemsDevice holds log
        /// 0 entries without them. Both are kept with the highest hours first and are replaced as
        /// whole collections rather than edited.
        /// </summary>
        ObservableCollection<ErrorMessageItem> _errorItems = new ObservableCollection<ErrorMessageItem>();
        ObservableCollection<ErrorMessageItem> _errorItemsDevice = new ObservableCollection<ErrorMessageItem>();

        double _serviceRuntimeWear = 0.0;                     //32
        uint _totalWay = 0;                                   //35
        double _averageSpeed = 0;                             //36
        double _currentSpeed = 0;                             //37
        /// <summary>
        /// Default 3 lies between ScaleLimitMin and ScaleLimitMax. Step 0 of UpdateActualValuesData
        /// overwrites it with the device value.
        /// </summary>
        double _scaleLimit = 3;                               //38
        /// <summary>
        /// Default 10 lasts until step 0 reads the device value. Firmware with protocol version 2
        /// or lower gets 0.
        /// </summary>
        ushort _LogTimeElongation = 10;
        double _partitionMm = 0;                                //40
        ObservableCollection<float> _LogElongation = new ObservableCollection<float>();
        byte _protocolVersion = 0;                              //41
        short _temperatureCPU = 0;                              //42
        short _temperatureExt = 0;                              //50
        short _temperatureMin = 0;                              //44
        short _temperatureMax = 0;                              // 45
        short _shockActValue = 0;                               //80
        short _shockMaxValue = 0;                               //82
        short _shockMaxPosValue = 0;                            //83
        short _shockAvgValue = 0;                               //81
        ushort _singleLinkMax = 0;                              //67
        ushort _singleLinkPos = 0;                              //68
        byte _rotatingDirection = 0;                            //39
        uint _singleLinkCount = 0;                              //69

        /// <summary>
        /// Filled by ReadSingleLinkData as one value per 16-bit sample, already divided by 1000.
        /// </summary>
        List<double> _singleLinkData = new List<double>();
        /// <summary>
        /// The MaxValue/MinValue sentinels make sure the first sample replaces both limits. With no
        /// samples, the minimum stays above the maximum.
        /// </summary>
        double _singleLinkMinValue = double.MaxValue;
        double _singleLinkMaxValue = double.MinValue;

        short _singleLinkIndex = 0;                            //62
        ushort _linTableIndex = 0;                             //71
        ushort _linTablePartition = 0;                         //72
        ushort _linTableStartPos = 0;                          //73
        ushort _linTableEndPos = 0;                            //74   
        ushort _posHighThreshold = 0;                          //56  
        ushort _posLowThreshold = 0;                            //57   
        short _posOffset = 0;                                   //63   
        double _scaleFactorPosDiff = 0;                         //65   
        ushort _integrationConstantSingleLink = 0;              //66       
        byte _hystereseAccel = 0;                               //88
        ushort _hystereseHAL = 0;                               //58

        int _testVariable = 0;                                  //89

        short _numberOfChainLinks = 0;                         //61
        /// <summary>
        /// In metres. On CCMS hardware it is derived from NumberOfChainLinks and PartitionMm (given
        /// in millimetres) in step 0 of UpdateActualValuesData.
        /// </summary>
        float _nominalLengthChain = 0;                          // m
        float _actualLengthChain = 0;                          // m
        float _singleLinkPos_m = 0;                            // m
        short _hallMaxVoltage = 0;                             //91
        short _hallMinVoltage = 0;                             //92
        ushort _hallMinMaxCount = 0;                           //93
        ushort _hallHysterese = 0;                             //94


        /// <summary>
        /// With createTestData, properties, wear curve and message lists are filled without a
        /// device. locText is used at once by SetMessage in that case.
        /// </summary>
        public DeviceData(LocText locText, bool createTestData = false)
        {
            _locText = locText;

            if (createTestData)
            {
                InitTestData();
            }
        }


        /// <summary>
        /// Set from the firmware version prefix. UpdateActualValuesData, UpdateParamData,
        /// WriteParamData and the type label methods branch on its backing field.
        /// </summary>
        public HardwareID Hardware
        {
            get { return _hardware; }
            set { _hardware = value; OnPropertyChanged("Hardware"); }
        }

        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; OnPropertyChanged("FirmwareVersion"); }
        }

        public string CcmName
        {
            get { return _ccmName; }
            set { _ccmName = value; OnPropertyChanged("CcmName"); }
        }

        /// <summary>
        /// The setter is only used when a whole new label object is assigned. Device reads copy
        /// fields into the existing object instead.
        /// </summary>
        public TypeLabelItem TypeLabel
        {
            get { return _typeLabel; }
            set { _typeLabel = value; OnPropertyChanged("TypeLabel"); }
        }

        public TypeLabelItem TypeLabelInput
        {
            get { return _typeLabelInput; }
            set { _typeLabelInput = value; OnPropertyChanged("TypeLabelInput"); }
        }

        public uint OperatingHours
        {
            get { return _operatingHours; }
            set { _operatingHours = value; OnPropertyChanged("OperatingHours"); }
        }

        public ushort NumberOfChainElements
        {
            get { return _numberOfChainElements; }
            set { _numberOfChainElements = value; OnPropertyChanged("NumberOfChainElements"); }
        }

        public ushort MinimalVelocity
        {
            get { return _minimalVelocity; }
            set { _minimalVelocity = value; OnPropertyChanged("MinimalVelocity"); }
        }

        public ushort MaximalVelocity
        {
            get { return _maximalVelocity; }
            set { _maximalVelocity = value; OnPropertyChanged("MaximalVelocity"); }
        }

        public ushort InitMeasureCount
        {
            get { return _initMeasureCount; }
            set { _initMeasureCount = value; OnPropertyChanged("InitMeasureCount"); }
        }

        public ushort IntegrationConstant
        {
            get { return _integrationConstant; }
            set { _integrationConstant = value; OnPropertyChanged("IntegrationConstant"); }
        }

        public uint MeasureCounter
        {
            get { return _measureCounter; }
            set { _measureCounter = value; OnPropertyChanged("MeasureCounter"); }
        }

        public uint PulseWidthSignalA
        {
            get { return _pulseWidthSignalA; }
            set { _pulseWidthSignalA = value; OnPropertyChanged("PulseWidthSignalA"); }
        }

        public uint OffsetSignalAToB
        {
            get { return _offsetSignalAToB; }
            set { _offsetSignalAToB = value; OnPropertyChanged("OffsetSignalAToB"); }
        }

        public uint OffsetSignalBToC
        {
            get { return _offsetSignalBToC; }
            set { _offsetSignalBToC = value; OnPropertyChanged("OffsetSignalBToC"); }
        }

        public ushort InitMeasureCounter
        {
            get { return _initMeasureCounter; }
            set { _initMeasureCounter = value; OnPropertyChanged("InitMeasureCounter"); }
        }

        public double PulseRatio
        {
            get { return _pulseRatio; }
            set { _pulseRatio = value; OnPropertyChanged("PulseRatio"); }
        }

        public double InitPulseRatioLeft
        {
            get { return _initPulseRatioLeft; }
            set { _initPulseRatioLeft = value; OnPropertyChanged("InitPulseRatioLeft"); }
        }

        public double InitPulseRatio
        {
            get { return _initPulseRatio; }
            set { _initPulseRatio = value; OnPropertyChanged("InitPulseRatio"); }
        }

        public double LengthAlternationRate
        {
            get { return _lengthAlternationRate; }
            set { _lengthAlternationRate = value; OnPropertyChanged("LengthAlternationRate"); }
        }

        public double MeanPulseRatio
        {
            get { return _meanPulseRatio; }
            set { _meanPulseRatio = value; OnPropertyChanged("MeanPulseRatio"); }
        }

        public double SystemVoltage5V
        {
            get { return _systemVoltage5V; }
            set { _systemVoltage5V = value; OnPropertyChanged("SystemVoltage5V"); }
        }

        public double SystemVoltage24V
        {
            get { return _systemVoltage24V; }
            set { _systemVoltage24V = value; OnPropertyChanged("SystemVoltage24V"); }
        }

        public double PosSensor1Voltage
        {
            get { return _posSensor1Voltage; }
            set { _posSensor1Voltage = value; OnPropertyChanged("PosSensor1Voltage"); }
        }

        public double PosSensor2Voltage
        {
            get { return _posSensor2Voltage; }
            set { _posSensor2Voltage = value; OnPropertyChanged("PosSensor2Voltage"); }
        }

        public ushort PosSensor1VoltageDigit
        {
            get { return _posSensor1VoltageDigit; }
            set { _posSensor1VoltageDigit = value; OnPropertyChanged("PosSensor1VoltageDigit"); }
        }

        public ushort PosSensor2VoltageDigit
        {
            get { return _posSensor2VoltageDigit; }
            set { _posSensor2VoltageDigit = value; OnPropertyChanged("PosSensor2VoltageDigit"); }
        }

        public double HALLSensor1Voltage
        {
            get { return _hallSensor1Voltage; }
            set { _hallSensor1Voltage = value; OnPropertyChanged("HALLSensor1Voltage"); }
        }

        public double HALLSensor2Voltage
        {
            get { return _hallSensor2Voltage; }
            set { _hallSensor2Voltage = value; OnPropertyChanged("HALLSensor2Voltage"); }
        }

        public double ChainFrequency
        {
            get { return _chainFrequency; }
            // Also announces ChainFrequencyInverse, because that property has no setter and is
            // computed from this field.
            set { _chainFrequency = value; OnPropertyChanged("ChainFrequency"); OnPropertyChanged("ChainFrequencyInverse"); }
        }

        /// <summary>
        /// Returns 1000 divided by the frequency, guarded against zero: 50 gives 20.0, and 0 gives
        /// 0.0 instead of infinity.
        /// </summary>
        public double ChainFrequencyInverse
        {
            get
            {
                if (_chainFrequency != 0) return (1000.0 / _chainFrequency); else return 0.0;

            }
        }

        public uint TargetRuntime
        {
            get { return _targetRuntime; }
            set { _targetRuntime = value; OnPropertyChanged("TargetRuntime"); }
        }

        public uint CurrentRuntime
        {
            get { return _currentRuntime; }
            set { _currentRuntime = value; OnPropertyChanged("CurrentRuntime"); }
        }

        /// <summary>
        /// ReadModuleStates replaces the collection as a whole, and only when one of the 14 values
        /// differs. Subscribers therefore see a property change, not item changes.
        /// </summary>
        public ObservableCollection<uint> ModuleStates
        {
            get { return _moduleStates; }
            set
            {
                _moduleStates = value; OnPropertyChanged("ModuleStates");
            }
        }

        /// <summary>
        /// Only assignment raises a notification. Calling Clear or Add on the list, as InitTestData
        /// does, raises nothing.
        /// </summary>
        public List<Tuple<uint, double>> WearData
        {
            get { return _wearData; }
            set { _wearData = value; OnPropertyChanged("WearData"); }
        }

        /// <summary>
        /// Step 0 of UpdateActualValuesData copies LengthAlternationRate into it.
        /// </summary>
        public double CurrentWear
        {
            get { return _currentWear; }
            set { _currentWear = value; OnPropertyChanged("CurrentWear"); }
        }

        public double PosDiffDigitMW
        {
            get { return _posDiffDigitMW; }
            set { _posDiffDigitMW = value; OnPropertyChanged("PosDiffDigitMW"); }
        }

        public bool DataAvail
        {
            get { return _dataAvail; }
            set { _dataAvail = value; OnPropertyChanged("DataAvail"); }
        }

        public bool ParamDataAvail
        {
            get { return _paramDataAvail; }
            set { _paramDataAvail = value; OnPropertyChanged("ParamDataAvail"); }
        }

        public string ChainCaption
        {
            get { return _chainCaption; }
            // ValidateChainCaption runs before the field is stored. Invalid text throws
            // ArgumentException, which leaves the old caption in place and raises no notification.
            set { ValidateChainCaption(value); _chainCaption = value; OnPropertyChanged("ChainCaption"); } // symbol name --> events.rc
        }

        public bool ReadMessageDeviceLog
        {
            get { return _readMessageDeviceLog; }
            set { _readMessageDeviceLog = value; OnPropertyChanged("ReadMessageDeviceLog"); }
        }

        public ObservableCollection<ErrorMessageItem> ErrorItems
        {
            get { return _errorItems; }
            set { _errorItems = value; OnPropertyChanged("ErrorItems"); }
        }

        public ObservableCollection<ErrorMessageItem> ErrorItemsDevice
        {
            get { return _errorItemsDevice; }
            set { _errorItemsDevice = value; OnPropertyChanged("ErrorItemsDevice"); }
        }

        public double ServiceRuntimeWear
        {
            get { return _serviceRuntimeWear; }
            set { _serviceRuntimeWear = value; OnPropertyChanged("ServiceRuntimeWear"); }
        }

        public uint TotalWay
        {
            get { return _totalWay; }
            set { _totalWay = value; OnPropertyChanged("TotalWay"); }
        }

        public double AverageSpeed
        {
            get { return _averageSpeed; }
            set { _averageSpeed = value; OnPropertyChanged("AverageSpeed"); }
        }

        public double CurrentSpeed
        {
            get { return _currentSpeed; }
            set { _currentSpeed = value; OnPropertyChanged("CurrentSpeed"); }
        }

        /// <summary>
        /// Written to the device as a float by StartNewChain and read back in step 0 of
        /// UpdateActualValuesData.
        /// </summary>
        public double ScaleLimit
        {
            get { return _scaleLimit; }
            set { _scaleLimit = value; OnPropertyChanged("ScaleLimit"); }
        }

        /// <summary>
        /// Also serves as the elongation log's time base, which ReadMessageLogElongation reads
        /// directly from the device.
        /// </summary>
        public ushort LogTimeElongation
        {
            get { return _LogTimeElongation; }
            set { _LogTimeElongation = value; OnPropertyChanged("LogTimeElongation"); }
        }

        public double PartitionMm
        {
            get { return _partitionMm; }
            set { _partitionMm = value; OnPropertyChanged("PartitionMm"); }
        }


        public byte ProtocolVersion
        {
            get { return _protocolVersion; }
            set { _protocolVersion = value; OnPropertyChanged("ProtocolVersion"); }
        }

        public short TemperatureCPU
        {
            get { return _temperatureCPU; }
            set { _temperatureCPU = value; OnPropertyChanged("TemperatureCPU"); }
        }

        public short TemperatureExt
        {
            get { return _temperatureExt; }
            set { _temperatureExt = value; OnPropertyChanged("TemperatureExt"); }
        }

        public short TemperatureMin
        {
            get { return _temperatureMin; }
            set { _temperatureMin = value; OnPropertyChanged("TemperatureMin"); }
        }

        public short TemperatureMax
        {
            get { return _temperatureMax; }
            set { _temperatureMax = value; OnPropertyChanged("TemperatureMax"); }
        }

        public short ShockActValue
        {
            get { return _shockActValue; }
            set { _shockActValue = value; OnPropertyChanged("ShockActValue"); }
        }

        public short ShockMaxValue
        {
            get { return _shockMaxValue; }
            set { _shockMaxValue = value; OnPropertyChanged("ShockMaxValue"); }
        }

        public short ShockMaxPosValue
        {
            get { return _shockMaxPosValue; }
            set { _shockMaxPosValue = value; OnPropertyChanged("ShockMaxPosValue"); }
        }

        public short ShockAvgValue
        {
            get { return _shockAvgValue; }
            set { _shockAvgValue = value; OnPropertyChanged("ShockAvgValue"); }
        }

        public ushort SingleLinkMax
        {
            get { return _singleLinkMax; }
            set { _singleLinkMax = value; OnPropertyChanged("SingleLinkMax"); }
        }

        public ushort SingleLinkPos
        {
            get { return _singleLinkPos; }
            set { _singleLinkPos = value; OnPropertyChanged("SingleLinkPos"); }
        }

        public byte RotatingDirection
        {
            get { return _rotatingDirection; }
            set { _rotatingDirection = value; OnPropertyChanged("RotatingDirection"); }
        }

        public uint SingleLinkCount
        {
            get { return _singleLinkCount; }
            set { _singleLinkCount = value; OnPropertyChanged("SingleLinkCount"); }
        }

        public short SingleLinkIndex
        {
            get { return _singleLinkIndex; }
            set { _singleLinkIndex = value; OnPropertyChanged("SingleLinkIndex"); }
        }

        public ushort LinTableIndex
        {
            get { return _linTableIndex; }
            set { _linTableIndex = value; OnPropertyChanged("LinTableIndex"); }
        }

        public ushort LinTablePartition
        {
            get { return _linTablePartition; }
            set { _linTablePartition = value; OnPropertyChanged("LinTablePartition"); }
        }

        public ushort LinTableStartPos
        {
            get { return _linTableStartPos; }
            set { _linTableStartPos = value; OnPropertyChanged("LinTableStartPos"); }
        }

        public ushort LinTableEndPos
        {
            get { return _linTableEndPos; }
            set { _linTableEndPos = value; OnPropertyChanged("LinTableEndPos"); }
        }

        public ushort PosHighThreshold
        {
            get { return _posHighThreshold; }
            set { _posHighThreshold = value; OnPropertyChanged("PosHighThreshold"); }
        }

        public ushort PosLowThreshold
        {
            get { return _posLowThreshold; }
            set { _posLowThreshold = value; OnPropertyChanged("PosLowThreshold"); }
        }

        public short PosOffset
        {
            get { return _posOffset; }
            set { _posOffset = value; OnPropertyChanged("PosOffset"); }
        }

        public ObservableCollection<float> LogElongation
        {
            get { return _LogElongation; }
            set { _LogElongation = value; OnPropertyChanged("LogElongation"); }
        }

        /// <summary>
        /// ReadSingleLinkData assigns a new list at the end of a read, and this setter then raises
        /// the read's only notification.
        /// </summary>
        public List<double> SingleLinkData
        {
            get { return _singleLinkData; }
            set { _singleLinkData = value; OnPropertyChanged("SingleLinkData"); }
        }

        /// <summary>
        /// Notifies only when set through this property. ReadSingleLinkData and
        /// CreateSingleLinkTestData write the backing field directly.
        /// </summary>
        public double SingleLinkMinValue
        {
            get { return _singleLinkMinValue; }
            set { _singleLinkMinValue = value; OnPropertyChanged("SingleLinkMinValue"); }
        }

        public double SingleLinkMaxValue
        {
            get { return _singleLinkMaxValue; }
            set { _singleLinkMaxValue = value; OnPropertyChanged("SingleLinkMaxValue"); }
        }

        public double ScaleFactorPosDiff
        {
            get { return _scaleFactorPosDiff; }
            set { _scaleFactorPosDiff = value; OnPropertyChanged("ScaleFactorPosDiff"); }
        }

        public ushort IntegrationConstantSingleLink
        {
            get { return _integrationConstantSingleLink; }
            set { _integrationConstantSingleLink = value; OnPropertyChanged("IntegrationConstantSingleLink"); }
        }

        public byte HystereseAccel
        {
            get { return _hystereseAccel; }
            set { _hystereseAccel = value; OnPropertyChanged("HystereseAccel"); }
        }

        public ushort HystereseHAL
        {
            get { return _hystereseHAL; }
            set { _hystereseHAL = value; OnPropertyChanged("HystereseHAL"); }
        }

        public int TestVariable
        {
            get { return _testVariable; }
            set { _testVariable = value; OnPropertyChanged("TestVariable"); }
        }

        public short NumberOfChainLinks
        {
            get { return _numberOfChainLinks; }
            set { _numberOfChainLinks = value; OnPropertyChanged("NumberOfChainLinks"); }
        }

        public float NominalLengthChain
        {
            get { return _nominalLengthChain; }
            set { _nominalLengthChain = value; OnPropertyChanged("NominalLengthChain"); }
        }

        public float ActualLengthChain
        {
            get { return _actualLengthChain; }
            set { _actualLengthChain = value; OnPropertyChanged("ActualLengthChain"); }
        }

        public float SingleLinkPos_m
        {
            get { return _singleLinkPos_m; }
            set { _singleLinkPos_m = value; OnPropertyChanged("SingleLinkPos_m"); }
        }

        public short HallMaxVoltage
        {
            get { return _hallMaxVoltage; }
            set { _hallMaxVoltage = value; OnPropertyChanged("HallMaxVoltage"); }
        }

        public short HallMinVoltage
        {
            get { return _hallMinVoltage; }
            set { _hallMinVoltage = value; OnPropertyChanged("HallMinVoltage"); }
        }

        public ushort HallMinMaxCount
        {
            get { return _hallMinMaxCount; }
            set { _hallMinMaxCount = value; OnPropertyChanged("HallMinMaxCount"); }
        }

        public ushort HallHysterese
        {
            get { return _hallHysterese; }
            set { _hallHysterese = value; OnPropertyChanged("HallHysterese"); }
        }


        /// <summary>
        /// Fills a demonstration state. ChainCaption still goes through validation, and "XYZ 100"
        /// passes with seven allowed characters.
        /// </summary>
        void InitTestData()
        {
            TargetRuntime = 15000;       //CCM_LifeTime_h
            CurrentRuntime = 63670;      //CCM_Life
            CurrentWear = 1.03;          //LenVarValue_1000
            FirmwareVersion = "1.0.0.0";   //Version_CCM
            ChainCaption = "XYZ 100";            //Chain_Type
            CcmName = "Kette ABC";

            WearData.Clear();
            // Creates 30000 points whose wear rises linearly with i / 10000: point 10000 has 1.0
            // and point 29999 has 2.9999.
            for (uint i = 0; i < 30000; ++i)
            {
                WearData.Add(new Tuple<uint, double>(i, i / 10000.0));
            }

            // Creates seven messages at 0, 1000, …, 5000 hours, with 6500 for code 6. Inserting
            // each at 0 leaves the highest hours first, the same order ReadMessageLogs produces.
            for (uint err = 0; err <= 6; ++err)
            {
                uint hours = err * 1000;
                if (err == 6) hours += 500;
                ErrorMessageItem errorTest1 = new ErrorMessageItem() { hardwareId = HardwareID.CCMS, ErrorModule = 1, ErrorCode = err, Hours = hours };
                errorTest1.SetMessage(_locText);
                ErrorItems.Insert(0, errorTest1);
            }

            // Traced through CalcWearValueItems: Hours 1000 stops at point 1000 and gives 0.1, and
            // Hours 6500 gives 0.65. Hours 0 finds no point from index 1 upward that is at or
            // below it, so it gets 0.0.
            CalcWearValueItems(ErrorItems);

            {
                // ErrorItemsDevice entries never pass through CalcWearValueItems, so this item
                // carries a fixed WearCalculated.
                ErrorMessageItem errorTest2 = new ErrorMessageItem() { hardwareId = HardwareID.CCMS, ErrorModule = 1, ErrorCode = 5, Hours = 5000, WearCalculated = 0.5 };
                errorTest2.SetMessage(_locText);
                ErrorItemsDevice.Insert(0, errorTest2);

                ServiceRuntimeWear = 1.75;

                // Marks both data sets as available so views show the test values without any
                // device read.
                DataAvail = true;
                ParamDataAvail = true;
            }
        }

        // clears the observable collections on connect
        public void InitConnect()
        {
            // No lock is taken here. The lists are cleared in place, so bound views see the
            // removals, and the next log reads differ in count and replace them.
            ErrorItems.Clear();

            ErrorItemsDevice.Clear();
        }

        #region Read parameters from CCM device
        // read every data item only once: access to multiple items can interrupt the initial update of actual values
        public bool UpdateActualValuesData(DeviceCommunicationHandler devComHandler)
        {
            // The lock is held for the whole step. Step 0 makes many parameter reads, so a write
            // or command issued meanwhile waits until they finish.
            lock (_lockObj)
            {
                try
                {
                    // Performs one step per call. A full cycle takes five calls, because the
                    // default case only resets the counter.
                    switch (_updateActualValuesStep)
                    {
                        // Relies on Hardware, ProtocolVersion and PartitionMm from
                        // UpdateParamData. With Hardware Undefined, only the common reads after
                        // the hardware branch run.
                        case 0:
                            OperatingHours = devComHandler.ReadParameterUInt32((int)ReadParams.OperatingHours);
                            MeasureCounter = devComHandler.ReadParameterUInt32((int)ReadParams.MeasureCounter);
                            InitMeasureCounter = devComHandler.ReadParameterUInt16((int)ReadParams.InitMeasureCounter);

                            // CCM hardware reads pulse signal values. CCMS hardware instead reads
                            // sensor and Hall voltages, temperature, single-link data and the
                            // chain link count.
                            if (_hardware == HardwareID.CCM)
                            {
                                PulseWidthSignalA = devComHandler.ReadParameterUInt32((int)ReadParams.PulseWidthSignalA);
                                OffsetSignalAToB = devComHandler.ReadParameterUInt32((int)ReadParams.OffsetSignalAToB);
                                OffsetSignalBToC = devComHandler.ReadParameterUInt32((int)ReadParams.OffsetSignalBToC);

                                PulseRatio = devComHandler.ReadParameterFloat((int)ReadParams.PulseRatio);
                                InitPulseRatio = devComHandler.ReadParameterFloat((int)ReadParams.InitPulseRatio);
                                InitPulseRatioLeft = devComHandler.ReadParameterFloat((int)ReadParams.InitPulseRatioLeft);
                                MeanPulseRatio = devComHandler.ReadParameterFloat((int)ReadParams.MeanPulseRatio);

                            }
                            else if (_hardware == HardwareID.CCMS)
                            {
                                PosSensor1Voltage = devComHandler.ReadParameterFloat((int)ReadParams.PosSensor1Voltage);
                                PosSensor2Voltage = devComHandler.ReadParameterFloat((int)ReadParams.PosSensor2Voltage);
                                SystemVoltage24V = devComHandler.ReadParameterFloat((int)ReadParams.SystemVoltage24V);

                                HALLSensor1Voltage = devComHandler.ReadParameterFloat((int)ReadParams.HALLSensor1Voltage);
                                HALLSensor2Voltage = devComHandler.ReadParameterFloat((int)ReadParams.HALLSensor2Voltage);

                                TemperatureExt = devComHandler.ReadParameterInt16((int)ReadParams.TemperatureExt);

                                PosDiffDigitMW = devComHandler.ReadParameterFloat((int)ReadParams.PosDiffDigitMW);

                                PosSensor1VoltageDigit = devComHandler.ReadParameterUInt16((int)ReadParams.PosSensor1VoltageDigit);
                                PosSensor2VoltageDigit = devComHandler.ReadParameterUInt16((int)ReadParams.PosSensor2VoltageDigit);
                                SingleLinkCount = devComHandler.ReadParameterUInt32((int)ReadParams.SingleLinkCount);
                                SingleLinkIndex = devComHandler.ReadParameterInt16((int)ReadParams.SingleLinkIndex);
                                SingleLinkMax = devComHandler.ReadParameterUInt16((int)ReadParams.SingleLinkMax);
                                SingleLinkPos = devComHandler.ReadParameterUInt16((int)ReadParams.SingleLinkPos);
                                NumberOfChainLinks = devComHandler.ReadParameterInt16((int)ReadParams.NumberOfChainLinks);
                                // Example: 200 links × 15.875 mm / 1000 = 3.175 m. Until
                                // UpdateParamData has set PartitionMm, the result is 0.
                                NominalLengthChain = (float)(NumberOfChainLinks * PartitionMm / 1000.0);

                                // Shock values and TestVariable exist from protocol 4, and Hall
                                // min/max from protocol 5. With older firmware these properties
                                // keep their previous values.
                                if (ProtocolVersion >= 4)
                                {
                                    ShockActValue = devComHandler.ReadParameterInt16((int)ReadParams.ShockActualValue);
                                    ShockAvgValue = devComHandler.ReadParameterInt16((int)ReadParams.ShockAvgValue);
                                    ShockMaxValue = devComHandler.ReadParameterInt16((int)ReadParams.ShockMaxValue);
                                    ShockMaxPosValue = devComHandler.ReadParameterInt16((int)ReadParams.ShockMaxPosValue);
                                    TestVariable = devComHandler.ReadParameterInt32((int)ReadParams.TestVariable);
                                }

                                if (ProtocolVersion >= 5)
                                {
                                    HallMaxVoltage = devComHandler.ReadParameterInt16((int)ReadParams.HallMaxVoltage);
                                    HallMinVoltage = devComHandler.ReadParameterInt16((int)ReadParams.HallMinVoltage);
                                }
                            }

                            // The rate is divided by 100: ActualLengthChain = nominal × (1 +
                            // rate/100), so 3.175 m at 1.5 gives about 3.2226 m. On CCM hardware,
                            // NominalLengthChain is not recomputed in this step and keeps its
                            // previous value.
                            LengthAlternationRate = devComHandler.ReadParameterFloat((int)ReadParams.LengthAlternationRate);
                            CurrentWear = LengthAlternationRate;
                            ActualLengthChain = (float)(NominalLengthChain * LengthAlternationRate / 100.0) + NominalLengthChain;
                            // Scales the position by the stretched pitch: 100 × (15.875 × 1.015) /
                            // 1000 ≈ 1.6113 m.
                            SingleLinkPos_m = (float)(SingleLinkPos * ((PartitionMm * LengthAlternationRate / 100.0) + PartitionMm) / 1000.0);


                            SystemVoltage5V = devComHandler.ReadParameterFloat((int)ReadParams.SystemVoltage5V);
                            CurrentRuntime = devComHandler.ReadParameterUInt32((int)ReadParams.CurrentRuntime);

                            // Reads the wear curve in step 0 of every cycle, so WearData is
                            // current before step 2 computes message wear values.
                            ReadWearData(devComHandler);

                            ServiceRuntimeWear = devComHandler.ReadParameterFloat((int)ReadParams.ServiceRuntimeWear);

                            // Protocol 1 delivers the frequency as an unsigned integer and later
                            // versions as a float. Either way it is stored as a double.
                            if (ProtocolVersion == 1) ChainFrequency = devComHandler.ReadParameterUInt32((int)ReadParams.ChainFrequency);
                            else ChainFrequency = devComHandler.ReadParameterFloat((int)ReadParams.ChainFrequency);

                            TotalWay = devComHandler.ReadParameterUInt32((int)ReadParams.TotalWay);
                            AverageSpeed = devComHandler.ReadParameterFloat((int)ReadParams.AverageSpeed);
                            CurrentSpeed = devComHandler.ReadParameterFloat((int)ReadParams.CurrentSpeed);

                            ScaleLimit = devComHandler.ReadParameterFloat((int)ReadParams.ScaleLimit);
                            RotatingDirection = devComHandler.ReadParameterUInt8((int)ReadParams.RotatingDirection);

                            // Protocol 1 has no temperature parameters, so they are set to 0
                            // rather than left at earlier values.
                            if (ProtocolVersion > 1)
                            {
                                TemperatureCPU = devComHandler.ReadParameterInt16((int)ReadParams.TemperatureCPU);
                                TemperatureMin = devComHandler.ReadParameterInt16((int)ReadParams.TemperatureMin);
                                TemperatureMax = devComHandler.ReadParameterInt16((int)ReadParams.TemperatureMax);
                            }
                            else
                            {
                                TemperatureCPU = 0;
                                TemperatureMin = 0;
                                TemperatureMax = 0;
                                LogTimeElongation = 0;
                            }

                            // LogTimeElongation exists from protocol 3 onward.
                            if (ProtocolVersion > 2)
                            {
                                LogTimeElongation = devComHandler.ReadParameterUInt16((int)ReadParams.LogTimeElongation);
                            }
                            else
                            {
                                LogTimeElongation = 0;
                            }

                            break;

                        case 1:
                            // Log 0 is read only when requested. The flag is cleared only after a
                            // successful read, so a failed read is retried on the next cycle.
                            if (ReadMessageDeviceLog)
                            {
                                ReadMessageLogs(devComHandler, 0);
                                ReadMessageDeviceLog = false;
                            }
                            break;
                        case 2:
                            // Log 1 is read on every cycle and gets wear values from the curve
                            // read in step 0.
                            ReadMessageLogs(devComHandler, 1);
                            break;
                        case 3:
                            // Module states are replaced only when they differ from the current
                            // ones.
                            ReadModuleStates(devComHandler);
                            break;
                        default:
                            // Setting -1 makes the increment below produce 0. This call reads
                            // nothing, yet still sets DataAvail.
                            _updateActualValuesStep = -1;   // restart with step 0
                            break;
                    }

                    // Skipped when a step throws, so the failed step is repeated on the next call
                    // instead of being passed over.
                    ++_updateActualValuesStep;      // start next step or step 0

                    DataAvail = true;

                    return true;
                }
                catch (Exception ex)
                {
                    // Logs the exception with a fixed message. DataAvail stays false until a later
                    // step succeeds.
                    MessageLogger.AddException("Lesen der Istwerte fehlgeschlagen", ex);
                    DataAvail = false;
                    return false;
                }
            }
        }

        public bool UpdateParamData(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                try
                {
                    // Reads the version first, because the hardware kind decides the type label
                    // format and which parameters exist. The protocol version follows, since later
                    // blocks depend on it.
                    CCMFirmwareVersion fwVersion = new CCMFirmwareVersion();
                    fwVersion.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.Version, fwVersion.ArraySize()));
                    FirmwareVersion = fwVersion.Version;

                    // Only the first six characters decide the hardware kind. A version shorter
                    // than six characters makes Remove throw, which ends in the catch with
                    // ParamDataAvail false.
                    string tempStr = FirmwareVersion.Remove(6);
                    if(string.Equals(tempStr, "CCM010"))
                    {
                        Hardware = HardwareID.CCMS;
                    }
                    else if(string.Equals(tempStr, "CCM001"))
                    {
                        Hardware = HardwareID.CCM;
                    }
                    else
                    {
                        Hardware = HardwareID.Undefined;
                    }

                    // Must come before the protocol-gated reads below. UpdateActualValuesData and
                    // the write methods also use it.
                    ProtocolVersion = devComHandler.ReadParameterUInt8((int)ReadParams.ProtocolVersion);

                    // CCM uses CCMTypeLabel, and CCMS uses CCMTypeLabel2 with an extra VER field.
                    // Fields are copied into the existing TypeLabel object, so this class raises
                    // no TypeLabel notification for them.
                    if (_hardware == HardwareID.CCM)
                    {
                        CCMTypeLabel typeLabel = new CCMTypeLabel();
                        typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));

                        TypeLabel.Model = typeLabel.Model;
                        TypeLabel.CPN = typeLabel.CPN;
                        TypeLabel.PN = typeLabel.PN;
                        TypeLabel.SN = typeLabel.SN;
                        TypeLabel.PD = typeLabel.PD;
                        TypeLabel.TRIC = typeLabel.TRIC;
                    }
                    else if (_hardware == HardwareID.CCMS)
                    {
                        CCMTypeLabel2 typeLabel = new CCMTypeLabel2();
                        typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));

                        TypeLabel.Model = typeLabel.Model;
                        TypeLabel.CPN = typeLabel.CPN;
                        TypeLabel.PN = typeLabel.PN;
                        TypeLabel.SN = typeLabel.SN;
                        TypeLabel.PD = typeLabel.PD;
                        TypeLabel.VER = typeLabel.VER;
                        TypeLabel.TRIC = typeLabel.TRIC;

                        // The linear table, position thresholds and single-link settings exist
                        // only on CCMS. WriteParamData writes the same set back.
                        LinTablePartition = devComHandler.ReadParameterUInt16((int)ReadParams.LinTablePartition);
                        LinTableStartPos = devComHandler.ReadParameterUInt16((int)ReadParams.LinTableStartPos);
                        LinTableEndPos = devComHandler.ReadParameterUInt16((int)ReadParams.LinTableEndPos);
                        LinTableIndex = devComHandler.ReadParameterUInt16((int)ReadParams.LinTableIndex);

                        PosHighThreshold = devComHandler.ReadParameterUInt16((int)ReadParams.PosHighThreshold);
                        PosLowThreshold = devComHandler.ReadParameterUInt16((int)ReadParams.PosLowThreshold);
                        PosOffset = devComHandler.ReadParameterInt16((int)ReadParams.PosOffset);
                        ScaleFactorPosDiff = devComHandler.ReadParameterFloat((int)ReadParams.ScaleFactorPosDiff);
                        IntegrationConstantSingleLink = devComHandler.ReadParameterUInt16((int)ReadParams.IntegrationConstantSingleLink);

                        // The device name and hysteresis values exist from protocol 4 and the Hall
                        // settings from protocol 5. These match the gates in WriteParamData and
                        // StartNewChain.
                        if (ProtocolVersion >= 4)
                        {
                            CCMName name = new CCMName();
                            name.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.Name, name.ArraySize()));
                            CcmName = name.Name;

                            HystereseAccel = devComHandler.ReadParameterUInt8((int)ReadParams.HystereseAccel);
                            HystereseHAL = devComHandler.ReadParameterUInt16((int)ReadParams.HystereseHAL);
                        }

                        if (ProtocolVersion >= 5)
                        {
                            HallMinMaxCount = devComHandler.ReadParameterUInt16((int)ReadParams.HallMinMaxCount);
                            HallHysterese = devComHandler.ReadParameterUInt16((int)ReadParams.HallHysterese);
                        }
                    }

                    NumberOfChainElements = devComHandler.ReadParameterUInt16((int)ReadParams.NumberOfChainElements);
                    MinimalVelocity = devComHandler.ReadParameterUInt16((int)ReadParams.MinimalVelocity);
                    MaximalVelocity = devComHandler.ReadParameterUInt16((int)ReadParams.MaximalVelocity);
                    InitMeasureCount = devComHandler.ReadParameterUInt16((int)ReadParams.InitMeasureCount);
                    IntegrationConstant = devComHandler.ReadParameterUInt16((int)ReadParams.IntegrationConstant);

                    CCMChainType chainType = new CCMChainType();
                    chainType.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.ChainType, chainType.ArraySize()));
                    // Goes through the ChainCaption setter. Device text that fails
                    // ValidateChainCaption therefore throws here, and the whole read counts as
                    // failed.
                    ChainCaption = chainType.ChainType;


                    TargetRuntime = devComHandler.ReadParameterUInt32((int)ReadParams.TargetRuntime);
                    // Step 0 of UpdateActualValuesData needs this value to derive the metre
                    // lengths.
                    PartitionMm = devComHandler.ReadParameterFloat((int)ReadParams.PartitionMm);

                    // Set only after every read has succeeded. An earlier exception leaves the
                    // properties already read updated but reports failure.
                    ParamDataAvail = true;

                    return true;
                }
                catch (Exception ex)
                {
                    MessageLogger.AddException("Lesen der Parameter fehlgeschlagen", ex);
                    ParamDataAvail = false;
                    return false;
                }
            }
        }

        public bool ReadFirmwareDeviceInfo(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                // Reads only the version and type label, without the protocol version or the
                // parameter block. When not connected, it returns false without logging.
                if(devComHandler.IsConnected)
                {
                    try
                    {
                        CCMFirmwareVersion fwVersion = new CCMFirmwareVersion();
                        fwVersion.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.Version, fwVersion.ArraySize()));
                        FirmwareVersion = fwVersion.Version;

                        // Uses the same six-character prefix rule as UpdateParamData, and the same
                        // way of failing on shorter strings.
                        string tempStr = FirmwareVersion.Remove(6);
                        if(string.Equals(tempStr, "CCM010"))
                        {
                            Hardware = HardwareID.CCMS;
                        }
                        else if (string.Equals(tempStr, "CCM001"))
                        {
                            Hardware = HardwareID.CCM;
                        }
                        else
                        {
                            Hardware = HardwareID.Undefined;
                        }

                        if (_hardware == HardwareID.CCM)
                        {
                            CCMTypeLabel typeLabel = new CCMTypeLabel();
                            typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));

                            TypeLabel.Model = typeLabel.Model;
                            TypeLabel.CPN = typeLabel.CPN;
                            TypeLabel.PN = typeLabel.PN;
                            TypeLabel.SN = typeLabel.SN;
                            TypeLabel.PD = typeLabel.PD;
                            TypeLabel.TRIC = typeLabel.TRIC;
                        }
                        else if (_hardware == HardwareID.CCMS)
                        {
                            CCMTypeLabel2 typeLabel = new CCMTypeLabel2();
                            typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));

                            TypeLabel.Model = typeLabel.Model;
                            TypeLabel.CPN = typeLabel.CPN;
                            TypeLabel.PN = typeLabel.PN;
                            TypeLabel.SN = typeLabel.SN;
                            TypeLabel.PD = typeLabel.PD;
                            TypeLabel.VER = typeLabel.VER;
                            TypeLabel.TRIC = typeLabel.TRIC;
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.AddException("Lesen der Parameter fehlgeschlagen", ex);
                        return false;
                    }
                }
                return false;
            }
        }

        public bool WriteParamData(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                // Writes the current property values in a fixed order. A failure midway leaves the
                // earlier writes on the device and returns false without logging.
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        devComHandler.WriteParameterUInt16((int)WriteParams.NumberOfChainElements, NumberOfChainElements);
                        devComHandler.WriteParameterUInt16((int)WriteParams.MinimalVelocity, MinimalVelocity);
                        devComHandler.WriteParameterUInt16((int)WriteParams.MaximalVelocity, MaximalVelocity);
                        devComHandler.WriteParameterUInt16((int)WriteParams.InitMeasureCount, InitMeasureCount);
                        devComHandler.WriteParameterUInt16((int)WriteParams.IntegrationConstant, IntegrationConstant);

                        // ChainCaption has passed ValidateChainCaption if it was assigned through
                        // its setter.
                        CCMChainType chainType = new CCMChainType() { ChainType = ChainCaption };
                        byte[] byteChainType;
                        chainType.ConvertToByteArray(out byteChainType);
                        devComHandler.WriteParameterArray((int)WriteParams.ChainType, byteChainType);

                        // PartitionMm is narrowed from double to float for the device.
                        devComHandler.WriteParameterFloat((int)WriteParams.PartitionMm, (float)PartitionMm);

                        // CCM hardware receives only the common parameters above. CCMS settings
                        // are gated by protocol version, as in UpdateParamData.
                        if (_hardware == HardwareID.CCMS)
                        {
                            devComHandler.WriteParameterUInt16((int)WriteParams.LinTablePartition, LinTablePartition);
                            devComHandler.WriteParameterUInt16((int)WriteParams.LinTableStartPos, LinTableStartPos);
                            devComHandler.WriteParameterUInt16((int)WriteParams.LinTableEndPos, LinTableEndPos);
                            devComHandler.WriteParameterUInt16((int)WriteParams.LinTableIndex, LinTableIndex);

                            devComHandler.WriteParameterUInt16((int)WriteParams.PosHighThreshold, PosHighThreshold);
                            devComHandler.WriteParameterUInt16((int)WriteParams.PosLowThreshold, PosLowThreshold);
                            devComHandler.WriteParameterInt16((int)WriteParams.PosOffset, PosOffset);
                            devComHandler.WriteParameterFloat((int)WriteParams.ScaleFactorPosDiff, (float)ScaleFactorPosDiff);
                            devComHandler.WriteParameterUInt16((int)WriteParams.IntegrationConstantSingleLink, IntegrationConstantSingleLink);

                            if (ProtocolVersion >= 4)
                            {
                                devComHandler.WriteParameterUInt8((int)WriteParams.HystereseAccel, HystereseAccel);
                                devComHandler.WriteParameterUInt16((int)WriteParams.HystereseHAL, HystereseHAL);
                            }

                            if (ProtocolVersion >= 5)
                            {
                                devComHandler.WriteParameterUInt16((int)WriteParams.HallMinMaxCount, HallMinMaxCount);
                                devComHandler.WriteParameterUInt16((int)WriteParams.HallHysterese, HallHysterese);
                            }
                        }

                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else return false;
            }
        }

        public bool WriteTypeLabelData(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                // Writes TypeLabelInput and then reads the label back, so TypeLabel shows what the
                // device stored. With Hardware Undefined nothing is written, and the method still
                // returns true.
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        if (_hardware == HardwareID.CCM)
                        {
                            byte[] byteTypeLabel;
                            CCMTypeLabel typeLabel = new CCMTypeLabel()
                            {
                                Model = TypeLabelInput.Model,
                                CPN = TypeLabelInput.CPN,
                                PN = TypeLabelInput.PN,
                                SN = TypeLabelInput.SN,
                                PD = TypeLabelInput.PD,
                                TRIC = TypeLabelInput.TRIC
                            };

                            typeLabel.ConvertToByteArray(out byteTypeLabel);
                            devComHandler.WriteParameterArray((int)WriteParams.TypeLabel, byteTypeLabel);

                            // Reads into a fresh object, so the displayed fields come from the
                            // device rather than from the input.
                            typeLabel = new CCMTypeLabel();
                            typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));


                            TypeLabel.Model = typeLabel.Model;
                            TypeLabel.CPN = typeLabel.CPN;
                            TypeLabel.PN = typeLabel.PN;
                            TypeLabel.SN = typeLabel.SN;
                            TypeLabel.PD = typeLabel.PD;
                            TypeLabel.TRIC = typeLabel.TRIC;

                            // Input fields are blanked only after both the write and the read-back
                            // succeeded. If either throws, the entered values stay.
                            TypeLabelInput.Model = "";
                            TypeLabelInput.CPN = "";
                            TypeLabelInput.PN = "";
                            TypeLabelInput.SN = "";
                            TypeLabelInput.PD = "";
                            TypeLabelInput.TRIC = "";
                        }
                        else if (_hardware == HardwareID.CCMS)
                        {
                            byte[] byteTypeLabel;
                            CCMTypeLabel2 typeLabel = new CCMTypeLabel2()
                            {
                                Model = TypeLabelInput.Model,
                                CPN = TypeLabelInput.CPN,
                                PN = TypeLabelInput.PN,
                                SN = TypeLabelInput.SN,
                                PD = TypeLabelInput.PD,
                                VER = TypeLabelInput.VER,
                                TRIC = TypeLabelInput.TRIC,
                            };

                            typeLabel.ConvertToByteArray(out byteTypeLabel);
                            devComHandler.WriteParameterArray((int)WriteParams.TypeLabel, byteTypeLabel);

                            typeLabel = new CCMTypeLabel2();
                            typeLabel.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.TypeLabel, typeLabel.ArraySize()));


                            TypeLabel.Model = typeLabel.Model;
                            TypeLabel.CPN = typeLabel.CPN;
                            TypeLabel.PN = typeLabel.PN;
                            TypeLabel.SN = typeLabel.SN;
                            TypeLabel.PD = typeLabel.PD;
                            TypeLabel.VER = typeLabel.VER;
                            TypeLabel.TRIC = typeLabel.TRIC;

                            TypeLabelInput.Model = "";
                            TypeLabelInput.CPN = "";
                            TypeLabelInput.PN = "";
                            TypeLabelInput.SN = "";
                            TypeLabelInput.PD = "";
                            TypeLabelInput.VER = "";
                            TypeLabelInput.TRIC = "";
                        }

                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else return false;
            }
        }

        public bool Calibrate(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                // Returns once action code 3 is written. It does not wait for calibration to
                // finish.
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, 3);   // start calibration

                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        public bool CreateLinearTable(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        // Sends action code 10. On CCMS the table index is then increased and
                        // written as well.
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, 10);   // start linear table

                        if(_hardware == HardwareID.CCMS)
                        {
                            // start linear table is only available for hardware CCMS
                            LinTableIndex += 1;
                            // The property is increased before the write, so the local value and
                            // the device agree. In the default unchecked context, 65535 wraps to
                            // 0.
                            devComHandler.WriteParameterUInt16((int)WriteParams.LinTableIndex, LinTableIndex);
                        }

                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        public bool ProgramLinearTable(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        // Sends action code 11 only and returns true once that write succeeds.
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, 11);   // program linear table
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        void ReadWearData(DeviceCommunicationHandler devComHandler)
        {
            // Builds the wear curve from up to three parts. Part 1 is read only when part 0 was
            // full, and part 2 only when part 1 was full.
            CCMWearDataPart wearData = new CCMWearDataPart(0);
            wearData.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.WearData, wearData.ArraySize()));
            // The origin point lets interpolation start from zero wear at zero hours.
            wearData.WearData.Insert(0, new Tuple<uint, double>(0, 0.0));   // set wear to zero at start point

            // Because of the inserted origin, Count exceeds ArraySize()/4 exactly when part 0
            // delivered at least ArraySize()/4 points. If that quotient is 50, a part 0 with 50
            // points yields 51 and part 1 is read; one with 49 yields 50 and reading stops. This
            // matches the >= test on part 1.
            if (wearData.WearData.Count > wearData.ArraySize() / 4)
            {
                CCMWearDataPart wearData1 = new CCMWearDataPart(1);
                wearData1.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.WearData1, wearData1.ArraySize()));

                for (int i = 0; i < wearData1.WearData.Count; i++)
                {
                    wearData.WearData.Add(wearData1.WearData[i]);
                }

                if (wearData1.WearData.Count >= wearData1.ArraySize() / 4)
                {
                    CCMWearDataPart wearData2 = new CCMWearDataPart(2);
                    wearData2.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.WearData2, wearData2.ArraySize()));

                    for (int i = 0; i < wearData2.WearData.Count; i++)
                    {
                        wearData.WearData.Add(wearData2.WearData[i]);
                    }
                }
            }

            // The combined list replaces WearData. If any part read throws, the exception reaches
            // UpdateActualValuesData and WearData keeps the previous curve.
            WearData = wearData.WearData;
        }

        void ReadModuleStates(DeviceCommunicationHandler devComHandler)
        {
            // When not connected, nothing is read and the states stay as they are. Read errors and
            // a short array that makes ReadUInt32 throw propagate to UpdateActualValuesData's
            // catch.
            if (devComHandler.IsConnected)
            {
                MemoryStream stream = null;
                BinaryReader reader = null;
                // Reads 14 states of four bytes each, 56 bytes in one array read.
                byte[] byteArray = devComHandler.ReadParameterArray((int)ReadParams.Modules, 14 * 4);

                try
                {
                    stream = new MemoryStream(byteArray);
                    // BinaryReader reads little-endian, so each state is taken from four bytes
                    // with the low byte first.
                    reader = new BinaryReader(stream);

                    ObservableCollection<uint> moduleStates = new ObservableCollection<uint>();

                    for (int i = 0; i < 14; ++i)
                    {
                        moduleStates.Add(reader.ReadUInt32());
                    }

                    // The collection is replaced only on a difference, so an unchanged poll raises
                    // no notification and leaves ModuleStatesChanged as it was.
                    if (CheckModuleStatesChanged(moduleStates, ModuleStates))
                    {
                        ModuleStates = moduleStates;
                        ModuleStatesChanged = true;
                    }
                }
                finally
                {
                    // The finally block closes the reader and stream even when a read throws.
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                }
            }
        }

        public float RoundFloat(float value)//Hier ist die rundung der Werte aus der CCM zusammengefasst
        {
            // Adds half of the last kept digit away from zero, then truncates to four decimals:
            // 2.71828 becomes 2.71833, then 27183, then 2.7183; -2.71828 becomes -2.7183.
            value = value + (value < 0 ? -0.00005f : 0.00005f);
            int intValue = (int)(value * 10000.0f);

            // Dividing by 10000f returns the nearest float to the four-decimal value, which is not
            // always that exact decimal.
            return intValue / 10000.0f;
        }

        public bool ReadMessageLogElongation(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        // Parameter numbers are used directly here: 1000 for the header, and 1001
                        // plus the slot number for each entry.
                        int headerIndex = 1000;
                        int logIndex = 1001;

                        CCMLogHeaderElongation logHeaderElongation = new CCMLogHeaderElongation();
                        logHeaderElongation.ConvertFromByteArray(devComHandler.ReadParameterArray(headerIndex, logHeaderElongation.ArraySize()));

                        int index;


                        // The ring is read backwards, starting two slots behind NextID. With
                        // NextID 0 or 1 it starts at MaxSize, the slot before 0.
                        if (logHeaderElongation.NextID > 1)
                        {
                            // Example: NextID 5 starts at slot 3 and reads 3, 2, 1, 0, then
                            // MaxSize, MaxSize − 1 and so on. The ring therefore spans slots 0 to
                            // MaxSize.
                            index = logHeaderElongation.NextID - 2;
                        }
                        else
                        {
                            index = logHeaderElongation.MaxSize;
                        }

                        ushort timebase = devComHandler.ReadParameterUInt16((int)ReadParams.LogTimeElongation);


                        // Times run backwards from the newest row. With timebase 10 and Size 4,
                        // the rows get 40/10 = 4.0, then 3.0, 2.0 and 1.0. After Size subtractions
                        // the counter is exactly 0, so the uint never goes below zero inside the
                        // loop.
                        uint logElongationTime = (uint)timebase * logHeaderElongation.Size;

                        ObservableCollection<ElongationListItem> elongationList = new ObservableCollection<ElongationListItem>();

                        for (int i = 0; i < logHeaderElongation.Size; i++)
                        {
                            short rawElongation = devComHandler.ReadParameterInt16(logIndex + index);

                            // The raw value is in thousandths: 1523 becomes 1.523.
                            float logElongation = rawElongation / 1000.0f;

                            // After slot 0 the index wraps to MaxSize.
                            if (index <= 0)
                            {
                                index = logHeaderElongation.MaxSize;
                            }
                            else
                            {
                                index--;
                            }

                            float time = logElongationTime / 10.0f;

                            elongationList.Add(new ElongationListItem(time, logElongation));


                            logElongationTime -= timebase;
                        }

                        // The dialog opens while _lockObj is held, so polling and commands on
                        // DeviceData wait until the user closes it. Cancelling still returns true
                        // with nothing written.
                        Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                        dlg.Filter = "CSV (*.csv)|*.csv";

                        if (dlg.ShowDialog() == true)
                        {
                            using (StreamWriter outputFile = new StreamWriter(dlg.FileName))
                            {
                                outputFile.WriteLine("Runtime[hrs];Elongation[%]");

                                for (int i = 0; i < logHeaderElongation.Size; i++)
                                {
                                    // Rows keep the newest-first order. string.Format uses the
                                    // current culture, so the decimal mark follows it while fields
                                    // are separated by semicolons.
                                    outputFile.WriteLine(string.Format("{0:0.0};{1:0.000}", elongationList[i].Time, elongationList[i].Elongation));
                                }
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.AddException("Lesen der Daten fehlgeschlagen", ex);
                        return false;
                    }
                }
                return false;
            }
        }

        void ReadMessageLogs(DeviceCommunicationHandler devComHandler, uint logId)
        {
            int headerIndex, logIndex;

            // Log 0 uses MemHeader/MemLog and log 1 uses LogHeader/Log. Entry i is parameter
            // logIndex + i, so the header's Size entries are read one at a time.
            if (logId == 0)
            {
                headerIndex = (int)ReadParams.MemHeader;
                logIndex = (int)ReadParams.MemLog;
            }
            else
            {
                headerIndex = (int)ReadParams.LogHeader;
                logIndex = (int)ReadParams.Log;
            }

            CCMLogHeader logHeader = new CCMLogHeader();
            logHeader.ConvertFromByteArray(devComHandler.ReadParameterArray(headerIndex, logHeader.ArraySize()));

            ObservableCollection<ErrorMessageItem> messageItemList = new ObservableCollection<ErrorMessageItem>();

            for (int i = 0; i < logHeader.Size; ++i)
            {

                CCMLogItem logItem = new CCMLogItem();
                logItem.ConvertFromByteArray(devComHandler.ReadParameterArray(logIndex + i, logItem.ArraySize()));

                uint hours;
                if (logId == 0)
                {
                    // Stored hours are divided by 10 with integer truncation, so 12345 becomes
                    // 1234. Log 0 takes OperatingHours and log 1 takes OperatingHoursChain.
                    hours = logItem.OperatingHours / 10;
                }
                else
                {
                    hours = logItem.OperatingHoursChain / 10;
                }

                ErrorMessageItem messageItem = new ErrorMessageItem() { hardwareId = Hardware, ErrorCode = logItem.ModulError, ErrorModule = logItem.ModulID, Hours = hours };
                messageItem.SetMessage(_locText);

                // Insertion sort keeping Hours descending. A new item goes before the first
                // existing item whose Hours is less than or equal, so among equal hours the item
                // read later comes first. For example, [50, 30] plus 40 gives [50, 40, 30], and
                // plus 20 reaches the end and is appended.
                if (messageItemList.Count == 0)
                {
                    messageItemList.Add(messageItem);
                }
                else
                {
                    bool toInsert = false;
                    int j = 0;
                    while (!toInsert)
                    {
                        if (messageItemList[j].Hours <= messageItem.Hours)
                        {
                            messageItemList.Insert(j, messageItem);
                            toInsert = true;
                        }
                        // After an insert, j + 1 is still below the grown Count, so the append
                        // branch cannot add the item a second time.
                        j = j + 1;
                        if (j >= messageItemList.Count)
                        {
                            messageItemList.Add(messageItem);
                            toInsert = true;
                        }
                    }
                }
            }

            // Log 0 is stored without wear values and without setting a changed flag.
            if (logId == 0)
            {
                if (CheckLogChanged(ErrorItemsDevice, messageItemList))
                {
                    ErrorItemsDevice = messageItemList;
                }
            }
            else
            {
                // Wear values are computed before the comparison, so CheckLogChanged also sees
                // changes in WearCalculated that come only from a new wear curve.
                CalcWearValueItems(messageItemList);

                if (CheckLogChanged(ErrorItems, messageItemList))
                {
                    ErrorItems = messageItemList;
                    ErrorItemsChanged = true;
                }
            }
        }

        bool CheckLogChanged(ObservableCollection<ErrorMessageItem> coll1, ObservableCollection<ErrorMessageItem> coll2)
        {
            // Returns true when either list is null, the counts differ, or any position differs in
            // WearCalculated, ErrorCode, ErrorModule or Hours. Message text is not compared, so
            // new texts alone do not count as a change.
            if (coll1 == null || coll2 == null) return true;

            if (coll1.Count != coll2.Count) return true;

            bool hasChanged = false;

            for (int i = 0; i < coll1.Count; ++i)
            {
                if (coll1[i].WearCalculated != coll2[i].WearCalculated
                    || coll1[i].ErrorCode != coll2[i].ErrorCode
                    || coll1[i].ErrorModule != coll2[i].ErrorModule
                    || coll1[i].Hours != coll2[i].Hours)
                {
                    hasChanged = true;
                    break;
                }
            }
            return hasChanged;
        }

        bool CheckModuleStatesChanged(ObservableCollection<uint> coll1, ObservableCollection<uint> coll2)
        {
            // Compares the states position by position. A null list or a different count counts as
            // changed, so the first read after the empty initial collection always replaces it.
            if (coll1 == null || coll2 == null) return true;

            if (coll1.Count != coll2.Count) return true;

            bool hasChanged = false;

            for (int i = 0; i < coll1.Count; ++i)
            {
                if (coll1[i] != coll2[i])
                {
                    hasChanged = true;
                    break;
                }
            }
            return hasChanged;
        }

        /// <summary>
        /// Compute wear value at the time of an error message. WearData must contain valid data!
        /// </summary>
        void CalcWearValueItems(ObservableCollection<ErrorMessageItem> messageItemList)
        {
            for (int j = 0; j < messageItemList.Count; ++j)
            {
                // With fewer than three curve points the search loop never runs, and every message
                // gets 0.0.
                int index = -1;
                for (int i = WearData.Count - 2; i >= 1; --i) // index-0 == 0-entry, then wearCalculated=0. also half-parameter must be at least 1
                {
                    // Finds the last point from the second-to-last down to index 1 whose Item1 is
                    // at or below Hours. The result is then interpolated toward the next point and
                    // rounded to two decimals.
                    if (messageItemList[j].Hours >= WearData[i].Item1)
                    {
                        index = i;
                        break;
                    }
                }
                if (index < 0)
                {
                    // No such point exists, for example Hours 50 with points (0,0), (100,0.5),
                    // (200,1.0), (300,1.2). The result is 0.0 rather than a value interpolated
                    // from the origin.
                    messageItemList[j].WearCalculated = 0.0;
                }
                else if (WearData[index + 1].Item1 - WearData[index].Item1 == 0)
                {
                    // Two points at equal hours would divide by zero, so their wear values are
                    // averaged instead.
                    messageItemList[j].WearCalculated = Math.Round((WearData[index].Item2 + WearData[index + 1].Item2) / 2, 2);
                }
                else
                {
                    // With the same points, Hours 150 gives index 1 and 0.5 + 50 × 0.5 / 100 =
                    // 0.75. Hours 400 stops at index 2 and extrapolates 1.0 + 200 × 0.2 / 100 =
                    // 1.4, because the last point is never chosen as index.
                    messageItemList[j].WearCalculated = Math.Round(WearData[index].Item2 + (messageItemList[j].Hours - WearData[index].Item1) * (WearData[index + 1].Item2 - WearData[index].Item2) / (WearData[index + 1].Item1 - WearData[index].Item1), 2);
                }
            }
        }


        public void SetMessageTexts()
        {
            // Re-applies SetMessage with _locText to every item in both lists. It takes no lock
            // and does not replace the collections.
            for (int i = 0; i < ErrorItems.Count; i++)
            {
                ErrorItems[i].SetMessage(_locText);
            }

            for (int i = 0; i < ErrorItemsDevice.Count; i++)
            {
                ErrorItemsDevice[i].SetMessage(_locText);
            }
        }
        public bool StartNewChain(DeviceCommunicationHandler devComHandler, uint targetRuntime, double serviceRuntimeWear, double scaleLimit, ushort logTimeElongation, string ccmName, ushort sleHystereseThreshold, ushort hallMinMaxCount)
        {
            lock (_lockObj)
            {
                // The local properties are assigned before the connection check, so they change
                // even when the method returns false.
                TargetRuntime = targetRuntime;
                ServiceRuntimeWear = serviceRuntimeWear;
                ScaleLimit = scaleLimit;
                LogTimeElongation = logTimeElongation;
                HystereseHAL = sleHystereseThreshold;
                HallMinMaxCount = hallMinMaxCount;

                if (devComHandler.IsConnected)
                {
                    try
                    {
                        if (ProtocolVersion >= 4)
                        {
                            // The name is written and read back at once, so CcmName shows what the
                            // device stored.
                            CCMName name = new CCMName() { Name = ccmName };
                            byte[] byteName;
                            name.ConvertToByteArray(out byteName);
                            devComHandler.WriteParameterArray((int)WriteParams.Name, byteName);

                            name = new CCMName();
                            name.ConvertFromByteArray(devComHandler.ReadParameterArray((int)ReadParams.Name, name.ArraySize()));
                            CcmName = name.Name;

                            devComHandler.WriteParameterUInt16((int)WriteParams.HystereseHAL, HystereseHAL);
                        }

                        if (ProtocolVersion >= 5)
                        {
                            devComHandler.WriteParameterUInt16((int)WriteParams.HallMinMaxCount, HallMinMaxCount);
                        }

                        // ScaleLimit is written on every protocol version, narrowed to float.
                        devComHandler.WriteParameterFloat((int)WriteParams.ScaleLimit, (float)ScaleLimit);

                        if (ProtocolVersion > 2)
                        {
                            devComHandler.WriteParameterUInt16((int)WriteParams.LogTimeElongation, LogTimeElongation);
                        }

                        // Action code 2 is written last, after all new-chain settings are on the
                        // device.
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, 2);   // start new chain
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        public bool UsbCommand(DeviceCommunicationHandler devComHandler, ushort param, string ccmName)
        {
            lock (_lockObj)
            {
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        // Writes the caller's param as the action code unchanged, with no range
                        // check.
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, param);  // start
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        public bool ResetError(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                if (devComHandler.IsConnected)
                {
                    try
                    {
                        // Sends action code 4 only. ErrorItems are not touched here; the next log
                        // 1 read replaces them if they differ.
                        devComHandler.WriteParameterUInt16((int)WriteParams.SetAction, 4);  // reset fehler
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        public bool ReadSingleLinkData(DeviceCommunicationHandler devComHandler)
        {
            lock (_lockObj)
            {
                // Resets the data before the connection check, so a call while disconnected leaves
                // an empty list and the sentinel minimum and maximum.
                _singleLinkMinValue = double.MaxValue;
                _singleLinkMaxValue = double.MinValue;
                _singleLinkData.Clear();

                if (devComHandler.IsConnected)
                {
                    try
                    {
                        int headerIndex = 2000;
                        int dataBlockIndexStart = 2001;

                        CCMSingleLinkHeader logHeader = new CCMSingleLinkHeader();
                        logHeader.ConvertFromByteArray(devComHandler.ReadParameterArray(headerIndex, logHeader.ArraySize()));

                        // The loop below treats SizeBytes as a count of Int16 samples, which are
                        // doubled to bytes; blocks are rounded up. Example: SizeBytes 300 and
                        // BlockSize 64 give 600 bytes, which is 9 blocks remainder 24, so 10
                        // blocks.
                        int sizeBytes = logHeader.SizeBytes * 2;
                        int blockCount = sizeBytes / logHeader.BlockSize;

                        if (sizeBytes % logHeader.BlockSize != 0) blockCount = blockCount + 1;

                        int bytesCopied = 0;

                        List<double> data = new List<double>();

                        // build copy loop
                        for (int i = 0; i < blockCount; ++i)
                        {
                            byte[] byteArray = devComHandler.ReadParameterArray(dataBlockIndexStart + i, logHeader.BlockSize);

                            MemoryStream stream = new MemoryStream(byteArray);
                            BinaryReader reader = new BinaryReader(stream);

                            // Each block holds BlockSize/2 samples, and bytesCopied counts samples
                            // across all blocks. In the example, the tenth block yields only 300 −
                            // 9 × 32 = 12 samples.
                            for (int j = 0; (bytesCopied < logHeader.SizeBytes && j < logHeader.BlockSize / 2); bytesCopied++, j++)
                            {
                                short valS = reader.ReadInt16();
                                // Values are in thousandths, so −250 becomes −0.25. The minimum
                                // and maximum are tracked in the fields without notification.
                                double val = valS / 1000.0;
                                data.Add(val);

                                if (val < _singleLinkMinValue)
                                {
                                    _singleLinkMinValue = val;
                                }
                                if (val > _singleLinkMaxValue)
                                {
                                    _singleLinkMaxValue = val;
                                }
                            }
                            reader.Dispose();
                            stream.Dispose();
                        }

                        SingleLinkData = data;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.AddException("Lesen der SingleLink-Daten fehlgeschlagen", ex);
                        return false;
                    }
                }
                return false;
            }
        }

        void CreateSingleLinkTestData()
        {
            // Produces 350 values spread over [−0.5, 0.5), tracking the minimum and maximum the
            // same way as ReadSingleLinkData. It writes the fields directly and raises no
            // notifications.
            _singleLinkData = new List<double>();
            _singleLinkMinValue = double.MaxValue;
            _singleLinkMaxValue = double.MinValue;

            // An unseeded Random gives different values on each call.
            Random rnd = new Random();

            for (int i = 0; i < 350; i++)
            {
                double val = -0.5 + rnd.NextDouble();

                _singleLinkData.Add(val);

                if (val < _singleLinkMinValue)
                {
                    _singleLinkMinValue = val;
                }
                if (val > _singleLinkMaxValue)
                {
                    _singleLinkMaxValue = val;
                }
            }
        }
        #endregion

        void ValidateChainCaption(string data)
        {
            // Allows ASCII letters, digits, hyphen and space, up to 10 characters. The empty
            // string passes because the pattern allows zero characters. "XYZ 100" passes;
            // "Kette_1" fails on the underscore. A null caption makes IsMatch throw
            // ArgumentNullException.
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9\\- ]*$");

            if (!rgx.IsMatch(data) || data.Length > 10) // max 10 chars
            {
                // The exception message includes the rejected value.
                throw new ArgumentException(string.Format("Parameter ungültig: {0}", data));
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;    // part of the INotifyPropertyChanged interface

        //set methods must have the Notify Method in their as last statement
        public void OnPropertyChanged(string propertyName)
        {
            // Public, so code outside this class can raise notifications on this object. With no
            // subscribers the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
