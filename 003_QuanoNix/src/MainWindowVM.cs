/*
 * Drives the main window of a chain wear monitor: it opens a device link through a communication
 * handler, polls parameters and actual values every 100 ms into one shared DeviceData object, and
 * turns that data into OxyPlot wear, runtime and single-link charts plus margins and a color for a
 * wear bar. A timer tick starts a BackgroundWorker read, and its completion handler redraws on the
 * dispatcher. After one failed read it reconnects, and after a second it disconnects with an
 * error. Bound commands cover connection, login levels, pages, uploads, device writes and exports.
 * Upload flags pause polling until the flash-finished event clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using CommonWPF;
using CommonWPF.Localization;
using Device;
using Microsoft.Win32;
using QuanoNix.Dialogs;
using QuanoNix.Properties;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace QuanoNix
{
    /// <summary>
    /// The view model carries a fixed GuidAttribute and raises PropertyChanged for its bindable
    /// properties. Dispose only detaches event handlers.
    /// </summary>
    [Guid("72B19713-B64E-4496-8587-9A77442F3E93")]
    public class MainWindowVM : INotifyPropertyChanged, IDisposable
    {
        #region commands

        /// <summary>
        /// Each command pairs a private CommandHelper with a read-only ICommand property for
        /// binding. The private field is kept so UpdateCommandStates can raise its
        /// CanExecuteChanged. All commands are created in the constructor.
        /// </summary>
        private readonly CommandHelper _openConnectionCommand;
        public ICommand OpenConnectionCommand { get { return _openConnectionCommand; } }
        private readonly CommandHelper _closeConnectionCommand;
        public ICommand CloseConnectionCommand { get { return _closeConnectionCommand; } }
        private readonly CommandHelper _changeConnectionCommand;
        public ICommand ChangeConnectionCommand { get { return _changeConnectionCommand; } }
        private readonly CommandHelper _languageGermanCommand;
        public ICommand LanguageGermanCommand { get { return _languageGermanCommand; } }
        private readonly CommandHelper _languageEnglishCommand;
        public ICommand LanguageEnglishCommand { get { return _languageEnglishCommand; } }
        private readonly CommandHelper _newChainCommand;
        public ICommand NewChainCommand { get { return _newChainCommand; } }
        private readonly CommandHelper _exitCommand;
        public ICommand ExitCommand { get { return _exitCommand; } }
        private readonly CommandHelper _loginoutCommand;
        public ICommand LoginoutCommand { get { return _loginoutCommand; } }
        private readonly CommandHelper _loginCommand;
        public ICommand LoginCommand { get { return _loginCommand; } }
        private readonly CommandHelper _logoutCommand;
        public ICommand LogoutCommand { get { return _logoutCommand; } }
        private readonly CommandHelper _settingsPageCommand;
        public ICommand SettingsPageCommand { get { return _settingsPageCommand; } }
        private readonly CommandHelper _userPageCommand;
        public ICommand UserPageCommand { get { return _userPageCommand; } }
        private readonly CommandHelper _singleLinkPageCommand;
        public ICommand SingleLinkPageCommand { get { return _singleLinkPageCommand; } }
        private readonly CommandHelper _adminPageCommand;
        public ICommand AdminPageCommand { get { return _adminPageCommand; } }
        private readonly CommandHelper _dralevoAdminPageCommand;
        public ICommand DralevoAdminPageCommand { get { return _dralevoAdminPageCommand; } }
        private readonly CommandHelper _dralevoAdminPageCommandCCMS;
        public ICommand DralevoAdminPageCommandCCMS { get { return _dralevoAdminPageCommandCCMS; } }
        private readonly CommandHelper _infoDeviceCommand;
        public ICommand InfoDeviceCommand { get { return _infoDeviceCommand; } }
        private readonly CommandHelper _infoSoftwareCommand;
        public ICommand InfoSoftwareCommand { get { return _infoSoftwareCommand; } }
        private readonly CommandHelper _aboutCommand;
        public ICommand AboutCommand { get { return _aboutCommand; } }
        private readonly CommandHelper _conditionsCommand;
        public ICommand ConditionsCommand { get { return _conditionsCommand; } }
        private readonly CommandHelper _readLogElongationCommand;
        public ICommand ReadLogElongationCommand { get { return _readLogElongationCommand; } }
        private readonly CommandHelper _userUpdateFirmwareCommand;
        public ICommand UserUpdateFirmwareCommand { get { return _userUpdateFirmwareCommand; } }
        private readonly CommandHelper _resetErrorCommand;
        public ICommand ResetErrorCommand { get { return _resetErrorCommand; } }
        private readonly CommandHelper _errorProtocolCommand;
        public ICommand ErrorProtocolCommand { get { return _errorProtocolCommand; } }
        private readonly CommandHelper _saveActualValuesCommand;
        public ICommand SaveActualValuesCommand { get { return _saveActualValuesCommand; } }
        private readonly CommandHelper _errorProtocolDeviceCommand;
        public ICommand ErrorProtocolDeviceCommand { get { return _errorProtocolDeviceCommand; } }
        private readonly CommandHelper _writeParameterCommand;
        public ICommand WriteParameterCommand { get { return _writeParameterCommand; } }
        private readonly CommandHelper _writeTypeLabelCommand;
        public ICommand WriteTypeLabelCommand { get { return _writeTypeLabelCommand; } }
        private readonly CommandHelper _calibrateCommand;
        public ICommand CalibrateCommand { get { return _calibrateCommand; } }
        private readonly CommandHelper _linearizationCommand;
        public ICommand LinearizationCommand { get { return _linearizationCommand; } }
        /// <summary>
        /// Holds the command that programs the linearization table into the device, as opposed to
        /// the command above that creates it.
        /// </summary>
        private readonly CommandHelper _linearizationProgram;
        public ICommand LinearizationProgram { get { return _linearizationProgram; } }
        private readonly CommandHelper _usbCommand;
        public ICommand UsbCommand { get { return _usbCommand; } }
        private readonly CommandHelper _moduleStateCommand;
        public ICommand ModuleStateCommand { get { return _moduleStateCommand; } }
        private readonly CommandHelper _updateFirmwareCommand;
        public ICommand UpdateFirmwareCommand { get { return _updateFirmwareCommand; } }
        private readonly CommandHelper _sysadminUpdateFirmwareCommand;
        public ICommand SysadminUpdateFirmwareCommand { get { return _sysadminUpdateFirmwareCommand; } }
        private readonly CommandHelper _updateParameterDataCommand;
        public ICommand UpdateParameterDataCommand { get { return _updateParameterDataCommand; } }
        private readonly CommandHelper _testCommand;
        public ICommand TestCommand { get { return _testCommand; } }
        private readonly CommandHelper _singleLinkMoveBackCommand;
        public ICommand SingleLinkMoveBackCommand { get { return _singleLinkMoveBackCommand; } }
        private readonly CommandHelper _singleLinkMoveForwardCommand;
        public ICommand SingleLinkMoveForwardCommand { get { return _singleLinkMoveForwardCommand; } }
        private readonly CommandHelper _singleLinkSaveCommand;
        public ICommand SingleLinkSaveCommand { get { return _singleLinkSaveCommand; } }

        #endregion

        private const bool TestMode = false;

        /// <summary>
        /// Period of the poll timer in milliseconds. Each tick starts one device read unless the
        /// previous read is still running.
        /// </summary>
        public const int UpdateTimerIntervalMs = 100;

        /// <summary>
        /// A 0.01 margin with two uses: it is added to the scale limit to get the wear axis range,
        /// and subtracted from the largest single-link value to get the red/green threshold.
        /// </summary>
        private const double SingleLinkLimitAbsStep = 0.01;

        /// <summary>
        /// The most links the single-link column chart shows at once. The paging commands move the
        /// window by this many links.
        /// </summary>
        private const int MaxNoOfSingleLinksDisplay = 100; 

        /// <summary>
        /// Poll timer that runs its callback on a thread-pool thread. Change(-1, -1) stops it and
        /// Change(UpdateTimerIntervalMs, UpdateTimerIntervalMs) restarts it.
        /// </summary>
        private Timer _updateTimer;
        /// <summary>
        /// Optional polling thread with its wake-up handle and stop flag. Close handling and
        /// TriggerUpdateThread do nothing with them while they are null.
        /// </summary>
        private Thread _updateThread;
        private EventWaitHandle _updateTrigger;
        private bool _terminateUpdateThread;
        /// <summary>
        /// Runs each device read off the UI thread. Its IsBusy state keeps timer ticks from
        /// starting overlapping reads.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Set when the first failed read triggers an automatic reconnect. A second consecutive
        /// failure then reports an error instead of reconnecting again, and a successful read
        /// clears the flag.
        /// </summary>
        private bool _reconnectFlag;
        private bool _dralevoMode;
        private LocText _locText;

        #region config

        /// <summary>
        /// Holds the configuration read at construction; its DeviceIdentifier is passed to the
        /// device driver.
        /// </summary>
        private readonly ConfigurationDataStore _dataStore;
        private readonly ConfigurationDataStoreHandler _dataStoreHandler;
        /// <summary>
        /// All device I/O goes through this handler. Its events drive the connection and progress
        /// handlers of this class.
        /// </summary>
        private readonly DeviceCommunicationHandler _deviceComHandler;
        private readonly IComDeviceDriver _comDeviceDriver;
        private readonly Window _mainWindow;

        #endregion

        #region plots

        /// <summary>
        /// User-page and admin-page variants of the wear and runtime charts. The Init methods
        /// replace each pair together.
        /// </summary>
        private PlotModel _wearPlotModel;
        private PlotModel _wearPlotModelAdmin;
        private PlotModel _runtimePlotModel;
        private PlotModel _runtimePlotModelAdmin;
        private PlotModel _singleLinkPlotModel;
        private OxyPalette _colorPalette;
        /// <summary>
        /// The scale limit the axes and extension labels were last built for. The initial -1 makes
        /// the first comparison see a change, and any later change of the limit makes the poll
        /// handlers rebuild the plot models.
        /// </summary>
        private double _scaleLimitDisplayed = -1;

        #endregion

        #region progress

        /// <summary>
        /// Progress values for the two upload paths. The progress handlers route each device update
        /// to one pair or the other according to IsFirmwareUpdateActive.
        /// </summary>
        private double _maxTransferProgressValue = 100;
        private double _currentTransferProgressValue;
        private double _userFirmwareMaxTransferProgressValue = 100;
        private double _userFirmwareCurrentTransferProgressValue;

        #endregion

        #region connect

        private bool _isConnected;
        private ConnectStates _connectState;
        /// <summary>
        /// Set just before a user-requested close, so the connection-lost handler records
        /// Disconnected instead of ConnectError. That handler resets it.
        /// </summary>
        private bool _disconnectFlag;

        #endregion

        #region device data

        /// <summary>
        /// Selected tab page; TabPageIndex exposes it to the view as an int.
        /// </summary>
        private TabPages _tabPageIndex;
        /// <summary>
        /// Current login. Commands compare its level with UserLevel values by order, so a higher
        /// level also passes every lower check.
        /// </summary>
        private User _user;
        private DeviceData _data;
        /// <summary>
        /// Makes the next poll read parameter data before actual values. It is set again on every
        /// connect.
        /// </summary>
        private bool _firstRead;
        /// <summary>
        /// Result of the last worker read. DoWork writes it and RunWorkerCompleted reads it.
        /// </summary>
        private bool _workerResult;

        #endregion

        #region single link test

        /// <summary>
        /// Inclusive indices into SingleLinkData of the window shown in the column chart.
        /// </summary>
        private int _singleLinkDisplayStartIndex;
        private int _singleLinkDisplayEndIndex;
        /// <summary>
        /// Threshold above which a link column is drawn red.
        /// </summary>
        private double _singleLinkLimitAbs;

        #endregion

        #region diagram geometry

        /// <summary>
        /// Widths come from the view. The margins are pixel offsets derived from them for the
        /// current-wear and planned-service marks.
        /// </summary>
        private double _wearDiagramWidth;
        private double _wearDiagramWidthAdmin;
        private double _plannedServiceMargin;
        private double _wearDiagramMargin;
        private double _wearDiagramMarginAdmin;
        private Brush _wearDiagramBrush;

        #endregion

        #region update state

        /// <summary>
        /// Flags bound by the view. The two firmware flags also stop every poll read and pick which
        /// progress pair is updated.
        /// </summary>
        private bool _isUpdateTimerActive;
        private bool _isFirmwareUpdateActive;
        private bool _isUserFirmwareUpdateActive;
        private bool _isUpdateLogDataActive;

        #endregion

        /// <summary>
        /// Wiring order matters here. The language is activated before DeviceData, which takes the
        /// LocText. The configuration is read before the driver uses its device identifier. The
        /// timer, palette and plot models are built before any handler that touches them can run.
        /// </summary>
        public MainWindowVM(Window mainWindow)
        {
            _locText = new LocText();
            // LoadLanguage returns the language code saved in the user settings by SaveLanguage.
            _locText.ActivateLanguage(LoadLanguage());
            _locText.LanguageChangedEvent += HandleLanguageChangedEvent;

            // Reads the mode flag from the running App. This class only passes it on to the
            // password window.
            _dralevoMode = (Application.Current as App).DralevoMode;
            _user = new User();

            _mainWindow = mainWindow;
            _mainWindow.Closed += HandleMainWindowClosed;

            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;

            // MessageLogger raises this event statically, so Dispose detaches the handler again.
            MessageLogger.NewMessageReceived += HandleNewMessageReceived;

            _dataStoreHandler = new ConfigurationDataStoreHandler();
            _dataStore = new ConfigurationDataStore();
            // Fills _dataStore before the driver reads DeviceIdentifier from it.
            _dataStoreHandler.ReadConfiguration(_dataStore);

            _comDeviceDriver = new DRALEVOComDeviceDriver(_dataStore.DeviceIdentifier);
            _deviceComHandler = new DeviceCommunicationHandler(_dataStore, _comDeviceDriver);

            _deviceComHandler.ConnectionStateChanged += HandleConnectionStateChangedFromComHandler;
            _deviceComHandler.MaxTransferProgressValueChanged += HandleMaxTransferProgressValueChanged;
            _deviceComHandler.CurrentTransferProgressValueChanged += HandleCurrentTransferProgressValueChanged;
            _deviceComHandler.WriteToFlashFinished += HandleWriteToFlashFinished;

            _openConnectionCommand = new CommandHelper(HandleCanOpenConnection, HandleExecuteOpenConnection);
            _closeConnectionCommand = new CommandHelper(HandleCanCloseConnection, HandleExecuteCloseConnection);
            _changeConnectionCommand = new CommandHelper(HandleExecuteChangeConnectionCommand);
            _languageGermanCommand = new CommandHelper(HandleCanLanguageGerman, HandleExecuteLanguageGerman);
            _languageEnglishCommand = new CommandHelper(HandleCanLanguageEnglish, HandleExecuteLanguageEnglish);
            _newChainCommand = new CommandHelper(HandleCanNewChain, HandleNewChain);
            _exitCommand = new CommandHelper(HandleExit);
            _loginoutCommand = new CommandHelper(HandleLoginout);
            _loginCommand = new CommandHelper(HandleCanLogin, HandleLogin);
            _logoutCommand = new CommandHelper(HandleCanLogout, HandleLogout);
            _settingsPageCommand = new CommandHelper(HandleSettingsPage);
            _userPageCommand = new CommandHelper(HandleUserPage);
            _singleLinkPageCommand = new CommandHelper(HandleCanSingleLinkPage, HandleSingleLinkPage);
            _adminPageCommand = new CommandHelper(HandleCanAdminPage, HandleAdminPage);
            _dralevoAdminPageCommand = new CommandHelper(HandleCanDralevoAdminPage, HandleDralevoAdminPage);
            _dralevoAdminPageCommandCCMS = new CommandHelper(HandleCanDralevoAdminPageCCMS, HandleDralevoAdminPageCCMS);
            _infoDeviceCommand = new CommandHelper(HandleInfoDevice);
            _aboutCommand = new CommandHelper(HandleAbout);
            _conditionsCommand = new CommandHelper(HandleConditions);
            _userUpdateFirmwareCommand = new CommandHelper(HandleCanUserUpdateFirmware, HandleUserUpdateFirmware);
            _readLogElongationCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleReadMessageLogElongation);
            _resetErrorCommand = new CommandHelper(HandleCanResetError, HandleResetError);
            _errorProtocolCommand = new CommandHelper(HandleCanErrorProtocol, HandleErrorProtocol);
            _errorProtocolDeviceCommand = new CommandHelper(HandleCanErrorProtocolDevice, HandleErrorProtocolDevice);
            _saveActualValuesCommand = new CommandHelper(HandleCanSaveActualValues, HandleSaveActualValues);
            _infoSoftwareCommand = new CommandHelper(HandleInfoSoftware);
            _writeParameterCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleWriteParameter);
            _writeTypeLabelCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleWriteTypeLabel);
            _calibrateCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleCalibrate);
            _linearizationCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleCreateLinearTable);
            _linearizationProgram = new CommandHelper(HandleCanExecuteIfConnected, HandleProgramLinearTable);
            _usbCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleUsbCommand);
            _moduleStateCommand = new CommandHelper(HandleCanExecuteIfConnected, HandleModuleState);
            _updateFirmwareCommand = new CommandHelper(HandleUpdateFirmware);
            _sysadminUpdateFirmwareCommand = new CommandHelper(HandleSysadminUpdateFirmware);
            _updateParameterDataCommand = new CommandHelper(HandleUpdateParameterData);
            _testCommand = new CommandHelper(HandleTest);
            _singleLinkMoveBackCommand = new CommandHelper(HandleCanSingleLinkMoveBack, HandleSingleLinkMoveBack);
            _singleLinkMoveForwardCommand = new CommandHelper(HandleCanSingleLinkMoveForward, HandleSingleLinkMoveForward);
            _singleLinkSaveCommand = new CommandHelper(HandleCanSingleLinkSave, HandleSingleLinkSave);

            // DeviceData holds all device values and is shared by the poll reads, the commands and
            // the charts.
            _data = new DeviceData(_locText, false);

            InitExtensionDiagram();
            // Creates the poll timer that the connection handlers later start and stop.
            InitActualValueView();
            // The palette must exist before InitWearPlotModel and UpdateRuntimePlotModel read it.
            // Each Init call must also precede its Update call, which casts the series created
            // there.
            InitColorPalette();
            InitWearPlotModel();
            InitRuntimePlotModel();
            UpdateWearPlotModel();
            UpdateRuntimePlotModel();
            UpdateWearDiagramColor();
        }

        /// <summary>
        /// Reapplies texts that were copied into the plots when they were built. It then raises
        /// PropertyChanged with an empty name on DeviceData and on this view model, so every
        /// binding re-reads its text. Series index 2 exists only on the admin wear plot.
        /// </summary>
        private void HandleLanguageChangedEvent(object sender, LanguageChangedEventArgs languageChangedEventArgs)
        {
            WearPlotModel.Series[0].TrackerFormatString = _locText["WearTrackerFormatString"];
            WearPlotModel.Series[1].TrackerFormatString = _locText["WearTrackerFormatString"];
            WearPlotModelAdmin.Series[0].TrackerFormatString = _locText["WearTrackerFormatString"];
            WearPlotModelAdmin.Series[1].TrackerFormatString = _locText["WearTrackerFormatString"];
            WearPlotModelAdmin.Series[2].TrackerFormatString = _locText["ErrorTrackerFormatString"];
            _data.SetMessageTexts();
            _data.OnPropertyChanged("");
            OnPropertyChanged("");
        }

        #region connect

        /// <summary>
        /// Stops the poll timer first. If a polling thread exists, the stop flag is set before the
        /// handle is signaled, so the thread sees the flag as soon as WaitOne returns. Join then
        /// waits for the loop to end before the fields are cleared.
        /// </summary>
        private void HandleMainWindowClosed(object sender, EventArgs eventArgs)
        {
            _updateTimer.Change(-1, -1);

            if (_updateThread != null)
            {
                _terminateUpdateThread = true;
                _updateTrigger.Set();

                _updateThread.Join();
                _updateTrigger = null;
                _updateThread = null;
            }

            IsUpdateTimerActive = false;
            IsUpdateLogDataActive = false;
        }

        /// <summary>
        /// Detaches only this instance's handlers from the static logger and the communication
        /// handler. The connection itself is left as it is.
        /// </summary>
        public void Dispose()
        {
            MessageLogger.NewMessageReceived -= HandleNewMessageReceived;
            _deviceComHandler.ConnectionStateChanged -= HandleConnectionStateChangedFromComHandler;
            _deviceComHandler.MaxTransferProgressValueChanged -= HandleMaxTransferProgressValueChanged;
            _deviceComHandler.CurrentTransferProgressValueChanged -= HandleCurrentTransferProgressValueChanged;
            _deviceComHandler.WriteToFlashFinished -= HandleWriteToFlashFinished;
        }

        /// <summary>
        /// Called by the communication handler whenever the link goes up or down. On loss, the
        /// polling flags are cleared, the timer is stopped, and the state becomes Disconnected for
        /// a requested close or ConnectError otherwise. On a new link, polling restarts only when
        /// neither firmware flag is set, so no poll reads run during an upload.
        /// </summary>
        private void HandleConnectionStateChangedFromComHandler(object sender, bool newState)
        {
            IsConnected = newState;

            if (!newState)
            {
                IsUpdateTimerActive = false;
                IsUpdateLogDataActive = false;

                if (_disconnectFlag)
                {
                    ConnectState = (int)ConnectStates.Disconnected;
                }
                else
                {
                    ConnectState = (int)ConnectStates.ConnectError;
                }
                // Cleared so that a later unexpected loss counts as an error again.
                _disconnectFlag = false;
                _updateTimer.Change(-1, -1);
            }
            else
            {
                if (!IsFirmwareUpdateActive && !IsUserFirmwareUpdateActive)
                {
                    InitParamAndActualValueUpdate();
                }
            }
            UpdateCommandStates();
        }

        /// <summary>
        /// Starts a fresh poll cycle. DeviceData is reset for the new connection, _firstRead forces
        /// a parameter read on the first tick, and the timer fires after one interval and then
        /// every interval.
        /// </summary>
        private void InitParamAndActualValueUpdate()
        {
            _data.InitConnect();
            _firstRead = true;
            IsUpdateTimerActive = true;
            ConnectState = (int)ConnectStates.Connected;
            // This does nothing unless a polling thread exists.
            TriggerUpdateThread();
            _updateTimer.Change(UpdateTimerIntervalMs, UpdateTimerIntervalMs);
        }

        /// <summary>
        /// Handles the end of a flash write. The body runs through Dispatcher.Invoke, so dialogs
        /// and bound properties are touched on the UI thread whichever thread raises the event.
        /// After the result dialog the connection is toggled. Only then is a flag cleared: the
        /// firmware flag if it is set, otherwise the user-firmware flag.
        /// </summary>
        private void HandleWriteToFlashFinished(object sender, bool result)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (result)
                {
                    MessageDialog messageDialog = new MessageDialog(_mainWindow, _locText["Hint"], _locText["FileWriteSuccess"], MessageButtons.Ok, _locText);
                    messageDialog.ShowDialog();
                }
                else
                {
                    // The last logged message text is appended so the dialog shows the cause of
                    // the failure.
                    MessageDialog messageDialog = new MessageDialog(_mainWindow, _locText["Hint"], _locText["FileWriteError"] + "\n" + CurrentMessageText, MessageButtons.Ok, _locText);
                    messageDialog.ShowDialog();
                }

                // Closes the link if it is still connected, otherwise reopens it.
                HandleExecuteChangeConnectionCommand(null);
                if (IsFirmwareUpdateActive)
                {
                    IsFirmwareUpdateActive = false;
                }
                else
                {
                    IsUserFirmwareUpdateActive = false;
                }
            }));
        }

        /// <summary>
        /// Routes the upload maximum to the firmware pair when IsFirmwareUpdateActive is set,
        /// otherwise to the user-firmware pair. The current-value handler below follows the same
        /// rule.
        /// </summary>
        private void HandleMaxTransferProgressValueChanged(object sender, double newValue)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (IsFirmwareUpdateActive)
                {
                    MaxTransferProgressValue = newValue;
                }
                else
                {
                    UserFirmwareMaxTransferProgressValue = newValue;
                }
            }));
        }

        private void HandleCurrentTransferProgressValueChanged(object sender, double newValue)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (IsFirmwareUpdateActive)
                {
                    CurrentTransferProgressValue = newValue;
                }
                else
                {
                    UserFirmwareCurrentTransferProgressValue = newValue;
                }
            }));
        }

        #endregion

        #region command states

        /// <summary>
        /// Asks bound controls to re-query the enabled state of the listed commands. Call it after
        /// connection, login or device-data changes.
        /// </summary>
        private void UpdateCommandStates()
        {
            _openConnectionCommand.EmitCanExecuteChangedEvent();
            _closeConnectionCommand.EmitCanExecuteChangedEvent();
            _loginCommand.EmitCanExecuteChangedEvent();
            _logoutCommand.EmitCanExecuteChangedEvent();
            _adminPageCommand.EmitCanExecuteChangedEvent();
            _dralevoAdminPageCommand.EmitCanExecuteChangedEvent();
            _dralevoAdminPageCommandCCMS.EmitCanExecuteChangedEvent();
            _newChainCommand.EmitCanExecuteChangedEvent();
            _userUpdateFirmwareCommand.EmitCanExecuteChangedEvent();
            _readLogElongationCommand.EmitCanExecuteChangedEvent();
            _resetErrorCommand.EmitCanExecuteChangedEvent();
            _errorProtocolCommand.EmitCanExecuteChangedEvent();
            _errorProtocolDeviceCommand.EmitCanExecuteChangedEvent();
            _saveActualValuesCommand.EmitCanExecuteChangedEvent();
            _writeParameterCommand.EmitCanExecuteChangedEvent();
            _writeTypeLabelCommand.EmitCanExecuteChangedEvent();
            _calibrateCommand.EmitCanExecuteChangedEvent();
            _linearizationCommand.EmitCanExecuteChangedEvent();
            _linearizationProgram.EmitCanExecuteChangedEvent();
            _moduleStateCommand.EmitCanExecuteChangedEvent();
            _updateFirmwareCommand.EmitCanExecuteChangedEvent();
            _updateParameterDataCommand.EmitCanExecuteChangedEvent();
            _usbCommand.EmitCanExecuteChangedEvent();
            _singleLinkPageCommand.EmitCanExecuteChangedEvent();
            _singleLinkMoveBackCommand.EmitCanExecuteChangedEvent();
            _singleLinkMoveForwardCommand.EmitCanExecuteChangedEvent();
            _singleLinkSaveCommand.EmitCanExecuteChangedEvent();
        }

        #endregion

        #region connect commands

        /// <summary>
        /// Open is offered only while no connection exists, and close only while one does.
        /// </summary>
        private bool HandleCanOpenConnection(object parameter)
        {
            return !_deviceComHandler.IsConnected;
        }

        /// <summary>
        /// Exceptions are logged through MessageLogger, which also feeds the message area. The
        /// connected state is not set here; it arrives through ConnectionStateChanged.
        /// </summary>
        private void HandleExecuteOpenConnection(object parameter)
        {
            if (!_deviceComHandler.IsConnected)
            {
                try
                {
                    _deviceComHandler.OpenConnection();
                }
                catch(Exception ex)
                {
                    MessageLogger.AddException(_locText["ErrorOpeningConnection"], ex);
                }

                // The connect button tooltip is a computed property, so its change must be raised
                // by hand.
                OnPropertyChanged("ConnectButtonToolTip");
            }
        }

        private bool HandleCanCloseConnection(object parameter)
        {
            return _deviceComHandler.IsConnected;
        }

        /// <summary>
        /// _disconnectFlag and ConnectState are set before CloseConnection. This way the
        /// state-change handler, if the close raises it, reports Disconnected rather than
        /// ConnectError.
        /// </summary>
        private void HandleExecuteCloseConnection(object parameter)
        {
            if (_deviceComHandler.IsConnected)
            {
                try
                {
                    _disconnectFlag = true;
                    ConnectState = (int)ConnectStates.Disconnected;
                    _deviceComHandler.CloseConnection();
                }
                catch(Exception ex)
                {
                    MessageLogger.AddException(_locText["ErrorClosingConnection"], ex);
                }
            }
            OnPropertyChanged("ConnectButtonToolTip");
        }

        /// <summary>
        /// Toggles the link: it closes as a requested disconnect when connected, and opens
        /// otherwise. The upload and flash-finished paths use it to close or restore the connection
        /// after an upload.
        /// </summary>
        private void HandleExecuteChangeConnectionCommand(object parameter)
        {
            if (_deviceComHandler.IsConnected)
            {
                try
                {
                    _disconnectFlag = true;
                    ConnectState = (int)ConnectStates.Disconnected;
                    _deviceComHandler.CloseConnection();
                }
                catch (Exception ex)
                {
                    MessageLogger.AddException(_locText["ErrorClosingConnection"], ex);
                }
            }
            else
            {
                try
                {
                    _deviceComHandler.OpenConnection();
                }
                catch (Exception ex)
                {
                    MessageLogger.AddException(_locText["ErrorOpeningConnection"], ex);
                }
            }
            OnPropertyChanged("ConnectButtonToolTip");
        }

        /// <summary>
        /// Shared can-execute rule for the commands that talk to the device.
        /// </summary>
        private bool HandleCanExecuteIfConnected(object parameter)
        {
            return _deviceComHandler.IsConnected;
        }

        #endregion

        #region language commands

        private bool HandleCanLanguageGerman(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The language is saved first so it persists. Activating it then raises
        /// LanguageChangedEvent, which refreshes the texts.
        /// </summary>
        private void HandleExecuteLanguageGerman(object parameter)
        {
            SaveLanguage("de");
            _locText.ActivateLanguage("de");
        }

        private bool HandleCanLanguageEnglish(object parameter)
        {
            return true;
        }

        private void HandleExecuteLanguageEnglish(object parameter)
        {
            SaveLanguage("en");
            _locText.ActivateLanguage("en");
        }
        #endregion 

        /// <summary>
        /// Bound to TestCommand. It moves runtime, wear and scale limit forward and appends a wear
        /// point 500 later and 0.1 higher than the last one, so WearData needs at least one entry.
        /// It then runs the same redraw chain as a successful poll.
        /// </summary>
        private void HandleTest(object parameter)
        {
            _data.CurrentRuntime = _data.CurrentRuntime + 5000;
            _data.CurrentWear = _data.CurrentWear + 0.1;
            // Example: a last point (12000, 1.2) adds the new point (12500, 1.3).
            uint runtime = _data.WearData[_data.WearData.Count - 1].Item1;
            double wear = _data.WearData[_data.WearData.Count - 1].Item2;
            Tuple<uint, double> tupel = new Tuple<uint, double>(runtime + 500, wear + 0.1);
            _data.WearData.Add(tupel);
            _data.ScaleLimit = _data.ScaleLimit + 0.1;

            InitWearPlotModel();
            InitRuntimePlotModel();
            InitExtensionDiagram();
            WearPlotModelsSetXAxisMaximum();
            UpdateWearPlotModel();
            UpdateRuntimePlotModel();
            UpdatePlannedServiceMargin();
            UpdateWearDiagramMargin();
            UpdateWearDiagramMarginAdmin();
            UpdateWearDiagramColor();

            UpdateCommandStates();
        }

        /// <summary>
        /// Starting a new chain needs a live connection and at least Admin level.
        /// </summary>
        private bool HandleCanNewChain(object parameter)
        {
            return (_deviceComHandler.IsConnected) && (_user.CurrentUserLevel >= UserLevel.Admin);
        }

        /// <summary>
        /// Two steps come before anything is written. First the input dialog edits target runtime,
        /// service wear, scale limit, log interval, name and hysteresis values. Then a
        /// Yes/No/Cancel dialog must end with Yes. Only then does StartNewChain send the values,
        /// and on success the wear X axis is rescaled at once.
        /// </summary>
        private void HandleNewChain(object parameter)
        {
            NewChainInputDialog nwInput = new NewChainInputDialog(_mainWindow, _data.TargetRuntime, _data.ServiceRuntimeWear, _data.ScaleLimit,
                                                          _data.LogTimeElongation, _locText, NewChainInputDialog.InputMode.ScaleLimit,
                                                          _data.CcmName,_data.HystereseHAL,_data.HallMinMaxCount) ;

            bool? result = nwInput.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["NewChain"], _locText["NewChainQuestion"], MessageButtons.Yes | MessageButtons.No | MessageButtons.Cancel, _locText);
                result = msgDlg.ShowDialog();
                // ShowDialog must return true and Yes must be the pressed button; No and Cancel
                // both leave the device unchanged.
                if (result.HasValue && result.Value == true && msgDlg.ButtonPressed == MessageButtons.Yes)
                {
                    bool ret = _data.StartNewChain(_deviceComHandler, nwInput.TargetRuntime, nwInput.ServiceRuntimeWear, nwInput.ScaleLimit,
                                                   nwInput.LogTimeElongation, nwInput.CcmName,nwInput.SLEHystereseThreshold,nwInput.SLEHystereseMaxCount);
                    if (!ret)
                    {
                        msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["NewChainError"], MessageButtons.Ok, _locText);
                        msgDlg.ShowDialog();
                        return;
                    }
                    WearPlotModelsSetXAxisMaximum();
                }
            }
        }

        /// <summary>
        /// Closing the main window fires HandleMainWindowClosed, which stops polling.
        /// </summary>
        private void HandleExit(object parameter)
        {
            Application.Current.MainWindow.Close();
        }

        private bool HandleCanLogin(object parameter)
        {
            return _user.CurrentUserLevel == UserLevel.User;
        }

        /// <summary>
        /// One button serves both actions: User level logs in, and any higher level logs out.
        /// </summary>
        private void HandleLoginout(object parameter)
        {
            if (_user.CurrentUserLevel == UserLevel.User)
            {
                HandleLogin(null);
            }
            else
            {
                HandleLogout(null);
            }
        }

        /// <summary>
        /// Shows the password window owned by the main window. On success the page commands are
        /// refreshed and the view jumps to the page that matches the new level. A level without a
        /// case keeps the current page.
        /// </summary>
        private void HandleLogin(object parameter)
        {
            PasswordWindow pw = new PasswordWindow(_user, _locText, _dralevoMode);
            pw.Owner = _mainWindow;
            var result = pw.ShowDialog();
            if (result.HasValue && result.Value)
            {
                _logoutCommand.EmitCanExecuteChangedEvent();
                _adminPageCommand.EmitCanExecuteChangedEvent();
                _dralevoAdminPageCommand.EmitCanExecuteChangedEvent();
                _dralevoAdminPageCommandCCMS.EmitCanExecuteChangedEvent();
                switch (_user.CurrentUserLevel)
                {
                    case UserLevel.Admin:
                        TabPageIndex = (int)TabPages.Admin;
                        break;
                    case UserLevel.DRALEVOAdmin:
                        TabPageIndex = (int)TabPages.DRALEVOAdmin;
                        break;
                    case UserLevel.DRALEVOAdminCCMS:
                        TabPageIndex = (int)TabPages.DRALEVOAdminCCMS;
                        break;
                }

                UpdateCommandStates();
            }
            // Raised in every case, because the tooltip text depends on the login level.
            OnPropertyChanged("LoginButtonToolTip");
        }

        private bool HandleCanLogout(object parameter)
        {
            return _user.CurrentUserLevel > UserLevel.User;
        }

        /// <summary>
        /// After logout the admin pages are no longer allowed, so the view falls back from any of
        /// them to the User page.
        /// </summary>
        private void HandleLogout(object parameter)
        {
            _user.Logout();
            if (_tabPageIndex == TabPages.Admin || _tabPageIndex == TabPages.DRALEVOAdmin || _tabPageIndex == TabPages.DRALEVOAdminCCMS)
            {
                TabPageIndex = (int)TabPages.User;
            }
            UpdateCommandStates();
            OnPropertyChanged("LoginButtonToolTip");
        }

        private void HandleSettingsPage(object parameter)
        {
            TabPageIndex = (int)TabPages.Settings;
        }

        private void HandleUserPage(object parameter)
        {
            TabPageIndex = (int)TabPages.User;
        }

        /// <summary>
        /// The single-link page is only offered for CCMS hardware on a live connection.
        /// </summary>
        private bool HandleCanSingleLinkPage(object parameter)
        {
            return _deviceComHandler.IsConnected && _data.Hardware == HardwareID.CCMS;
        }

        /// <summary>
        /// Switches the page and then reads fresh single-link data from the device.
        /// </summary>
        private void HandleSingleLinkPage(object parameter)
        {
            TabPageIndex = (int)TabPages.SingleLink;
            UpdateSingleLinkChart();
        }

        /// <summary>
        /// Page availability is cumulative: each admin page needs its own level or any higher one.
        /// </summary>
        private bool HandleCanAdminPage(object parameter)
        {
            return _user.CurrentUserLevel >= UserLevel.Admin;
        }

        private void HandleAdminPage(object parameter)
        {
            TabPageIndex = (int)TabPages.Admin;
        }

        private bool HandleCanDralevoAdminPage(object parameter)
        {
            return _user.CurrentUserLevel >= UserLevel.DRALEVOAdmin;
        }

        private void HandleDralevoAdminPage(object parameter)
        {
            TabPageIndex = (int)TabPages.DRALEVOAdmin;
        }

        private bool HandleCanDralevoAdminPageCCMS(object parameter)
        {
            return _user.CurrentUserLevel >= UserLevel.DRALEVOAdminCCMS;
        }

        private void HandleDralevoAdminPageCCMS(object parameter)
        {
            TabPageIndex = (int)TabPages.DRALEVOAdminCCMS;
        }

        private void HandleInfoDevice(object parameter)
        {
            TabPageIndex = (int)TabPages.Firmware;
        }

        private void HandleInfoSoftware(object parameter)
        {
            TabPageIndex = (int)TabPages.Software;
        }

        private void HandleAbout(object parameter)
        {
            TabPageIndex = (int)TabPages.About;
        }

        /// <summary>
        /// Picks the German conditions file when the active language is "de" and the English file
        /// for every other language. It then opens the file from the application folder with the
        /// shell's default handler.
        /// </summary>
        private void HandleConditions(object parameter)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            string fileName;
            if (_locText.ActiveLanguageID.Equals("de"))
            {
                fileName = "selratro-verkaufs-und-lieferbedingungen_agb.pdf";
            }
            else
            {
                fileName = "selratro-terms-and-conditions-of-sale-and-delivery.pdf";
            }
            var file = System.IO.Path.Combine(root, fileName);
            System.Diagnostics.Process.Start(file);
        }

        private bool HandleCanUserUpdateFirmware(object parameter)
        {
            return _user.CurrentUserLevel >= UserLevel.Admin;
        }

        /// <summary>
        /// Bound to the user update command. It takes the checked path, where product number,
        /// version and hardware are verified.
        /// </summary>
        private void HandleUserUpdateFirmware(object parameter)
        {
            HandleUpdateFirmware(false);
        }


        /// <summary>
        /// Reading the elongation log needs a protocol version above 2. The poll timer is stopped
        /// and the flags cleared for the duration, so no new poll starts while the log is read.
        /// Polling resumes afterwards.
        /// </summary>
        private void HandleReadMessageLogElongation(object parameter)
        {
            if (_data.ProtocolVersion > 2)
            {
                _updateTimer.Change(-1, -1);
                IsUpdateTimerActive = false;
                IsUpdateLogDataActive = false;
                _data.ReadMessageLogElongation(_deviceComHandler);
                _updateTimer.Change(UpdateTimerIntervalMs, UpdateTimerIntervalMs);
                IsUpdateLogDataActive = false;
                IsUpdateTimerActive = true;
            }
            else
            {
                MessageDialog dlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["OldFirmwareVersion"], MessageButtons.Ok, _locText);
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// The sysadmin path runs the same upload, but the product number, version and hardware
        /// checks are skipped.
        /// </summary>
        private void HandleSysadminUpdateFirmware(object parameter)
        {
            HandleUpdateFirmware(true);
        }

        /// <summary>
        /// Shared upload flow. IsUserFirmwareUpdateActive blocks poll reads and routes progress to
        /// the user pair, and the link is opened if needed. Once a loaded and checked file is
        /// handed to WriteUpdateToFlash, HandleWriteToFlashFinished clears the flag when the write
        /// ends. Every path that does not start a write clears the flag here and toggles the
        /// connection.
        /// </summary>
        private void HandleUpdateFirmware(bool sysAdminMode)
        {
            bool closeDialog = false;
            IsUserFirmwareUpdateActive = true;
            IsUpdateTimerActive = false;

            if (!_deviceComHandler.IsConnected)
            {
                HandleExecuteOpenConnection(null);
            }

            _data.ReadFirmwareDeviceInfo(_deviceComHandler);

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = _locText["FirmwareFileFilter"];
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == true)
            {
                FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
                
                // An unreadable or invalid file ends the flow at this point.
                if (!firmwareUpdate.LoadFirmwareUpdate(openFileDialog.FileName))
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["FirmwareFileNotValid"], MessageButtons.Ok, _locText);
                    msgDlg.ShowDialog();
                }
                else
                {
                    // Ermittle ob Firmware CCM oder CCMS ist, wenn im HEXFile nicht angegeben
                    if (firmwareUpdate.UpdateInfo.HardwareID == HardwareID.Undefined)
                    {
                        // The default is CCM, so a file without hardware information never counts
                        // as CCMS firmware.
                        firmwareUpdate.UpdateInfo.HardwareID = HardwareID.CCM;
                    }

                    // Check ProductNo
                    if (!sysAdminMode && !firmwareUpdate.UpdateAllowedForProductNo(_data.TypeLabel.PN))
                    {
                        // Outside sysadmin mode the file must allow three things in turn: the
                        // product number from the type label, the current firmware version, and
                        // the device hardware. The first check that fails shows its own message,
                        // and no write starts.
                        MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["FirmwareFileProductNo"], MessageButtons.Ok, _locText);
                        msgDlg.ShowDialog();
                    }
                    // Check version
                    else if (!sysAdminMode && !firmwareUpdate.UpdateAllowedForFirmwareVersion(_data.FirmwareVersion))
                    {
                        MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["FirmwareFileWrongVersion"], MessageButtons.Ok, _locText);
                        msgDlg.ShowDialog();
                    }
                    // Check hardware id
                    else if (!sysAdminMode && _data.Hardware != HardwareID.Undefined && firmwareUpdate.UpdateInfo.HardwareID != _data.Hardware)
                    {
                        // This check is skipped while the device hardware is still Undefined, so
                        // that case reaches the warning below.
                        MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["FirmwareFileHardwareID"], MessageButtons.Ok, _locText);
                        msgDlg.ShowDialog();
                    }
                    else
                    {
                        // Ask user
                        bool startFirmwareUpdate = false;
                        // A mismatch here can only come from sysadmin mode or from Undefined
                        // device hardware, and the user must confirm it with Yes. Example: device
                        // Undefined and a file without hardware info; the file becomes CCM, which
                        // differs from Undefined, so the warning is shown.
                        if (firmwareUpdate.UpdateInfo.HardwareID != _data.Hardware)
                        {
                            MessageDialog msgWarning = new MessageDialog(_mainWindow, _locText["Warning"], _locText["FirmwareFileHardwareIDWarning"], MessageButtons.Yes | MessageButtons.No, _locText);
                            bool? retWarning = msgWarning.ShowDialog();
                            if (retWarning.HasValue && retWarning.Value && msgWarning.ButtonPressed == MessageButtons.Yes)
                            {
                                startFirmwareUpdate = true;
                            }
                        }
                        else
                        {
                            startFirmwareUpdate = true;
                        }

                        if (startFirmwareUpdate)
                        {
                            // This warning offers only OK, so once it is closed the write always
                            // starts.
                            MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Warning"], _locText["FirmwareUpdateWarning"], MessageButtons.Ok, _locText);
                            msgDlg.ShowDialog();

                            _deviceComHandler.WriteUpdateToFlash(firmwareUpdate.ParameterBin, firmwareUpdate.FirmwareBin, firmwareUpdate.UpdateInfo.RestoreParams, sysAdminMode, _data.Hardware);
                            // The flag stays set here; HandleWriteToFlashFinished clears it when
                            // the write ends.
                            closeDialog = true;
                        }
                    }
                }
            }
            // A cancelled dialog, an invalid file, a failed check and a declined warning all end
            // here.
            if (!closeDialog)
            {
                IsUserFirmwareUpdateActive = false;
                HandleExecuteChangeConnectionCommand(null);
            }
        }

        /// <summary>
        /// Reset is offered when connected, at Admin level or above, and when any module state is
        /// non-zero. A null ModuleStates list counts as no error.
        /// </summary>
        private bool HandleCanResetError(object parameter)
        {
            bool errorActive = false;

            if (_data.ModuleStates != null)
            {
                for (int i = 0; i < _data.ModuleStates.Count; i++)
                {
                    if (_data.ModuleStates[i] != 0)
                    {
                        errorActive = true;
                        break;
                    }
                }
            }

            return _deviceComHandler.IsConnected && errorActive && (_user.CurrentUserLevel >= UserLevel.Admin);
        }

        private void HandleResetError(object parameter)
        {
            if (!_data.ResetError(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["ResetErrorError"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Only offered when the cached error list has entries.
        /// </summary>
        private bool HandleCanErrorProtocol(object parameter)
        {
            return _deviceComHandler.IsConnected && (_data.ErrorItems.Count > 0);
        }

        private void HandleErrorProtocol(object parameter)
        {
            ErrorListView dlg = new ErrorListView();
            dlg.Owner = _mainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.DataContext = new ErrorListVM(_data.ErrorItems, _locText);
            dlg.ShowDialog();
        }

        private bool HandleCanErrorProtocolDevice(object parameter)
        {
            return _deviceComHandler.IsConnected;
        }

        /// <summary>
        /// Shows the device's own error log, read on demand, rather than the cached list used by
        /// HandleErrorProtocol.
        /// </summary>
        private void HandleErrorProtocolDevice(object parameter)
        {
            _data.ReadMessageDeviceLog = true;

            do 
            {
                // The poll steps run here until step 1 has read the device log, so the dialog
                // does not wait on the timer's polling, which may be stopped. A failed read
                // leaves the request for the polling and shows the list as it is.
                if (!_data.UpdateActualValuesData(_deviceComHandler))
                    break;
            } while (_data.ReadMessageDeviceLog);

            ErrorListView dlg = new ErrorListView();
            dlg.Owner = _mainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.DataContext = new ErrorListVM(_data.ErrorItemsDevice, _locText);
            dlg.ShowDialog();
        }

        private bool HandleCanSaveActualValues(object parameter)
        {
            return _deviceComHandler.IsConnected;
        }

        /// <summary>
        /// Writes a plain-text report. Each line pads the localized label to 50 characters and
        /// appends the value, and values with decimals use the invariant culture. The wear log and
        /// the device error log follow. Any exception while writing shows one error dialog.
        /// </summary>
        private void HandleSaveActualValues(object parameter)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = _locText["TextFileFilter"];

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    using (StreamWriter outputFile = new StreamWriter(saveFileDialog.FileName))
                    {
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("DateTime").PadRight(50), DateTime.Now));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("CcmName").PadRight(50), _data.CcmName));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("FirmwareVersion").PadRight(50), _data.FirmwareVersion));
                        outputFile.WriteLine(_locText.Localizer.GetText("Identification"));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("Model").PadRight(50), _data.TypeLabel.Model));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("CPN").PadRight(50), _data.TypeLabel.CPN));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("PN").PadRight(50), _data.TypeLabel.PN));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("SN").PadRight(50), _data.TypeLabel.SN));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("PD").PadRight(50), _data.TypeLabel.PD));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("VER").PadRight(50), _data.TypeLabel.VER));
                        outputFile.WriteLine("-----------------------");
                        // OperatingHours and the runtime are divided by 10 and shown with no
                        // decimals; for example, 12340 becomes "1234".
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("OperatingHours").PadRight(50), ConvertUintToString(_data.OperatingHours, 0, 1)));
                        outputFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", _locText.Localizer.GetText("LengthChange").PadRight(50), _data.CurrentWear));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("CurrentRuntimeHours2").PadRight(50), ConvertUintToString(_data.CurrentRuntime, 0, 1)));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("TotalWayUnit").PadRight(50), _data.TotalWay));
                        outputFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", _locText.Localizer.GetText("AverageSpeedUnit").PadRight(50), _data.AverageSpeed));
                        outputFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", _locText.Localizer.GetText("CurrentSpeedUnit").PadRight(50), _data.CurrentSpeed));
                        outputFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", _locText.Localizer.GetText("ChainFrequency2Unit").PadRight(50), _data.ChainFrequency));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("TemperatureExtUnit").PadRight(50), _data.TemperatureExt));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("ChainShockMax").PadRight(50), _data.ShockMaxValue));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("TemperatureCPUUnit").PadRight(50), _data.TemperatureCPU));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("TemperatureMaxUnit").PadRight(50), _data.TemperatureMax));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("TemperatureMinUnit").PadRight(50), _data.TemperatureMin));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("NumberOfChainLinks").PadRight(50), _data.NumberOfChainLinks));
                        // Factor 100 divides by 1000 with three decimals; for example, 1234
                        // becomes "1.234".
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("MaximumElongationOfChainLink").PadRight(50), ConvertUintToString(_data.SingleLinkMax, 3, 100)));
                        outputFile.WriteLine(string.Format("{0}{1}", _locText.Localizer.GetText("PosOfMaximumElongation").PadRight(50), _data.SingleLinkPos));
                        // A section header is written only when its list has entries, and a null
                        // list is skipped.
                        if (_data.WearData != null)
                        {
                            if (_data.WearData.Count > 0)
                            {
                                outputFile.WriteLine("-----------------------");
                                outputFile.WriteLine(_locText.Localizer.GetText("WearDiagram"));
                            }
                            for (int i = 0; i < _data.WearData.Count; i++)
                            {
                                // The caption format takes the wear value, and the runtime follows
                                // after the padding.
                                outputFile.WriteLine(string.Format("{0}{1}",string.Format(_locText.Localizer.GetText("ElongationLogCaption"), _data.WearData[i].Item2).PadRight(50), _data.WearData[i].Item1));
                            }
                        }
                        if (_data.ErrorItemsDevice != null)
                        {
                            if (_data.ErrorItemsDevice.Count > 0)
                            {
                                outputFile.WriteLine("-----------------------");
                                outputFile.WriteLine(_locText.Localizer.GetText("ErrorLog"));
                                outputFile.Write(_locText.Localizer.GetText("Time").PadRight(8));
                                outputFile.Write(_locText.Localizer.GetText("Module").PadRight(8));
                                outputFile.Write(_locText.Localizer.GetText("Code").PadRight(14));
                                outputFile.Write(_locText.Localizer.GetText("Message"));
                                outputFile.WriteLine();
                            }
                            for (int i = 0; i < _data.ErrorItemsDevice.Count; i++)
                            {
                                // Line breaks inside messages become "; " so each log entry stays
                                // on one line. The code is printed as 0x followed by eight hex
                                // digits.
                                string message = _data.ErrorItemsDevice[i].Message.Replace("\n", "; ");
                                outputFile.Write(string.Format("{0}", _data.ErrorItemsDevice[i].Hours).PadRight(8));
                                outputFile.Write(string.Format("{0}", _data.ErrorItemsDevice[i].ErrorModule).PadRight(8));
                                outputFile.Write(string.Format("0x{0:X8}", _data.ErrorItemsDevice[i].ErrorCode).PadRight(14));
                                outputFile.Write(string.Format("{0}", message));
                                outputFile.WriteLine();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["ErrorSavingActualValues"], MessageButtons.Ok, _locText);
                    msgDlg.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Turns a device integer into text by dividing it by 10 × factor and formatting it with
        /// decPlaces decimals in the invariant culture. A factor of 0 or less leaves the value
        /// undivided. Example: (2575, 1, 1) gives 257.5, shown as "257.5".
        /// </summary>
        private string ConvertUintToString(uint parValue, int decPlaces, int factor)
        {
            double value = parValue;
            if (factor > 0)
            {
                value = value / (10 * factor);
            }
            return value.ToString("F" + decPlaces.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The write, type label, calibrate and linearization handlers share one pattern: call the
        /// DeviceData operation, then show a hint on true or an error on false.
        /// </summary>
        private void HandleWriteParameter(object parameter)
        {
            if (_data.WriteParamData(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["ParametersWritten"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
            else
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["ErrorWritingParameters"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        private void HandleWriteTypeLabel(object parameter)
        {
            if (_data.WriteTypeLabelData(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["TypeLabelWritten"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
            else
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["ErrorWritingTypeLabel"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        private void HandleCalibrate(object parameter)
        {
            if (_data.Calibrate(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["CalibrateSuccess"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
            else
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["CalibrateError"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        private void HandleCreateLinearTable(object parameter)
        {
            if (_data.CreateLinearTable(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["LinearizationSuccess"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
            else
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["LinearizationError"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Uses the same success and error texts as creating the table.
        /// </summary>
        private void HandleProgramLinearTable(object parameter)
        {
            if (_data.ProgramLinearTable(_deviceComHandler))
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["LinearizationSuccess"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
            else
            {
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["LinearizationError"], MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Reuses the new-chain input dialog in Uint16 mode to collect one 16-bit value and a name,
        /// then sends both as a USB command.
        /// </summary>
        private void HandleUsbCommand(object parameter)
        {
            NewChainInputDialog nwInput = new NewChainInputDialog(_mainWindow, _data.TargetRuntime, _data.ServiceRuntimeWear, _data.ScaleLimit,
                                                          _data.LogTimeElongation, _locText, NewChainInputDialog.InputMode.Uint16,
                                                          _data.CcmName, _data.HystereseHAL, _data.HallMinMaxCount);

            bool? result = nwInput.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                if(!_data.UsbCommand(_deviceComHandler, nwInput.Uint16Data,nwInput.CcmName))
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["UsbCommandError"], MessageButtons.Ok, _locText);
                    msgDlg.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Lists each non-zero module state with its index through the ModuleError format. When no
        /// state is non-zero the dialog shows NoError. Example: states [0, 4, 0] give one line for
        /// module 1 with value 4.
        /// </summary>
        private void HandleModuleState(object parameter)
        {
            if (_deviceComHandler.IsConnected)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _data.ModuleStates.Count; i++)
                {
                    uint value = _data.ModuleStates[i];
                    if (value != 0)
                    {
                        sb.Append(string.Format(_locText["ModuleError"], i, value));
                    }
                }
                if (sb.Length == 0)
                {
                    sb.Append(_locText["NoError"]);
                }
                MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["ModuleState"], sb.ToString(), MessageButtons.Ok, _locText);
                msgDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Bound to the image upload command; the method group conversion picks this object
        /// overload, while the user path calls the bool overload. It sets IsFirmwareUpdateActive,
        /// so polling pauses and progress goes to the firmware pair. HandleWriteToFlashFinished
        /// clears the flag once the write ends.
        /// </summary>
        private void HandleUpdateFirmware(object parameter)
        {
            IsFirmwareUpdateActive = true;
            IsUpdateTimerActive = false;

            if (!_deviceComHandler.IsConnected)
            {
                HandleExecuteOpenConnection(null);
            }

            _data.ReadFirmwareDeviceInfo(_deviceComHandler);

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = _locText["ImageFileFilter"];
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == true)
            {
                // With unknown hardware the user picks the type. Only Yes means CCMS; No or
                // closing the dialog falls back to CCM. The choice is stored in DeviceData and
                // reused afterwards.
                if(_data.Hardware == HardwareID.Undefined)
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["HardwareCcmOrCcms"], MessageButtons.Yes|MessageButtons.No, _locText);
                    bool? retMsg = msgDlg.ShowDialog();
                    _data.Hardware = HardwareID.CCM;
                    if (retMsg.HasValue && retMsg.Value && (msgDlg.ButtonPressed == MessageButtons.Yes))
                    {
                        _data.Hardware = HardwareID.CCMS;
                    }
                }

                _deviceComHandler.WriteApplicationToFlash(openFileDialog.FileName, _data.Hardware);
            }
            else
            {
                // No write starts, so WriteToFlashFinished will not clear the flag: it is reset
                // and the connection toggled here, as for a cancelled user update.
                IsFirmwareUpdateActive = false;
                HandleExecuteChangeConnectionCommand(null);
            }
        }

        /// <summary>
        /// Same flow as the image upload, but it writes a parameter file and does not read firmware
        /// info first.
        /// </summary>
        private void HandleUpdateParameterData(object parameter)
        {
            IsFirmwareUpdateActive = true;
            IsUpdateTimerActive = false;

            if (!_deviceComHandler.IsConnected)
            {
                HandleExecuteOpenConnection(null);
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = _locText["ImageFileFilter"];
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == true)
            {
                if (_data.Hardware == HardwareID.Undefined)
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Hint"], _locText["HardwareCcmOrCcms"], MessageButtons.Yes | MessageButtons.No, _locText);
                    bool? retMsg = msgDlg.ShowDialog();
                    _data.Hardware = HardwareID.CCM;
                    if (retMsg.HasValue && retMsg.Value && msgDlg.ButtonPressed == MessageButtons.Yes)
                    {
                        _data.Hardware = HardwareID.CCMS;
                    }
                }
                _deviceComHandler.WriteParamFileToFlash(openFileDialog.FileName, _data.Hardware);
            }
            else
            {
                IsFirmwareUpdateActive = false;
                HandleExecuteChangeConnectionCommand(null);
            }
        }

        #region single link test commands

        /// <summary>
        /// Paging back is possible while the window does not start at the first link, and paging
        /// forward while it ends before the last.
        /// </summary>
        private bool HandleCanSingleLinkMoveBack(object parameter)
        {
            return _singleLinkDisplayStartIndex > 0;
        }

        private void HandleSingleLinkMoveBack(object parameter)
        {
            SingleLinkMoveDisplay(SingleLinkMoveMode.Back);
        }

        private bool HandleCanSingleLinkMoveForward(object parameter)
        {
            return (_data.SingleLinkData != null) &&
                   (_singleLinkDisplayEndIndex < _data.SingleLinkData.Count - 1);
        }

        private void HandleSingleLinkMoveForward(object parameter)
        {
            SingleLinkMoveDisplay(SingleLinkMoveMode.Forward);
        }

        private bool HandleCanSingleLinkSave(object parameter)
        {
            return (_data.SingleLinkData != null) && (_data.SingleLinkData.Count > 0);
        }

        /// <summary>
        /// Writes a header line, then one line per link with its 1-based number and its value to
        /// two decimals in the invariant culture. Each line ends with a semicolon, for example
        /// "1;0.25;".
        /// </summary>
        private void HandleSingleLinkSave(object parameter)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = _locText["CsvFileFilter"];

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    using (StreamWriter outputFile = new StreamWriter(saveFileDialog.FileName))
                    {
                        outputFile.WriteLine(_locText.Localizer.GetText("SingleLinkDataHeader"));
                        for (int i = 0; i < _data.SingleLinkData.Count; i++)
                        {
                            outputFile.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0};{1:0.00};", i + 1, _data.SingleLinkData[i]));
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageDialog msgDlg = new MessageDialog(_mainWindow, _locText["Error"], _locText["ErrorSavingActualValues"], MessageButtons.Ok, _locText);
                    msgDlg.ShowDialog();
                }
            }
        }

        #endregion

        #region thread access

        /// <summary>
        /// The timer is created stopped; InitParamAndActualValueUpdate starts it after a connect.
        /// </summary>
        private void InitActualValueView()
        {
            _updateTimer = new Timer(UpdateTimerHandler);
        }

        /// <summary>
        /// Runs on a thread-pool thread at every interval. A tick that finds the worker still busy
        /// is skipped, so reads never overlap and slow reads simply lower the rate.
        /// </summary>
        private void UpdateTimerHandler(object state)
        {
            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }
        }

        private void TriggerUpdateThread()
        {
            if (_updateTrigger != null)
            {
                _updateTrigger.Set();
            }
        }

        /// <summary>
        /// Polling loop for the optional thread. Each signal on _updateTrigger does one read under
        /// the same rules as the worker and redraws through the dispatcher on success. On failure
        /// it first reconnects, and if the next read fails too, it reports the error. Setting
        /// _terminateUpdateThread and then signaling ends the loop.
        /// </summary>
        private void UpdateActualValuesThread()
        {
            while (!_terminateUpdateThread)
            {
                _updateTrigger.WaitOne();
                if (!_terminateUpdateThread)
                {
                    if (_deviceComHandler.IsConnected && !IsFirmwareUpdateActive && !IsUserFirmwareUpdateActive)
                    {
                        bool result = true;
                        // Parameter data is read once after each connect, before the actual
                        // values. A failed parameter read skips the value read and counts as a
                        // failed poll.
                        if (_firstRead)
                        {
                            result = _data.UpdateParamData(_deviceComHandler);
                            _firstRead = false;
                        }
                        if (result)
                        {
                            result = _data.UpdateActualValuesData(_deviceComHandler);

                            if (result)
                            {
                                Application.Current.Dispatcher.Invoke((Action)(() =>
                                {
                                    // The plot models are rebuilt only when the scale limit
                                    // changed, because the axis limits are fixed when a model is
                                    // created.
                                    if (_data.ScaleLimit != _scaleLimitDisplayed)
                                    {
                                        InitWearPlotModel();
                                        InitRuntimePlotModel();
                                        InitExtensionDiagram();
                                    }
                                    WearPlotModelsSetXAxisMaximum();
                                    UpdateWearPlotModel();
                                    UpdateRuntimePlotModel();
                                    UpdatePlannedServiceMargin();
                                    UpdateWearDiagramMargin();
                                    UpdateWearDiagramMarginAdmin();
                                    UpdateWearDiagramColor();
                                    UpdateCommandStates();
                                    if (_data.ModuleStatesChanged)
                                    {
                                        _data.ModuleStatesChanged = false;
                                        UpdateCommandStates();
                                    }
                                    _scaleLimitDisplayed = _data.ScaleLimit;
                                }));
                            }
                        }
                        if (!result)
                        {
                            if (!_reconnectFlag)
                            {
                                MessageLogger.AddMessage(string.Format("Erneuter Verbindungsaufbau nach Kommunikationsfehler"));

                                // IsConnected is forced to false because
                                // HandleExecuteOpenConnection only opens when the handler reports
                                // no connection.
                                _deviceComHandler.CloseConnection();
                                _deviceComHandler.IsConnected = false;
                                HandleExecuteOpenConnection(null); // Automatic reconnect after communication error
                                _reconnectFlag = true; 
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke((Action)(() =>
                                {
                                    DeviceReadError();
                                    UpdateCommandStates();
                                }));
                                _reconnectFlag = false;
                            }
                        }
                        else
                        {
                            _reconnectFlag = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. It skips the read entirely while disconnected or during an
        /// upload, leaving _workerResult at its last value. The first read after a connect fetches
        /// parameters and then refreshes the command states.
        /// </summary>
        void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool updateCommandState = false;
            if (_deviceComHandler.IsConnected && !IsFirmwareUpdateActive && !IsUserFirmwareUpdateActive)
            {
                _workerResult = true;
                if (_firstRead)
                {
                    _workerResult = _data.UpdateParamData(_deviceComHandler);
                    _firstRead = false;
                    updateCommandState = true;
                }
                if (_workerResult)
                {
                    _workerResult = _data.UpdateActualValuesData(_deviceComHandler);
                }
            }
            if (updateCommandState)
            {
                UpdateCommandStates();
            }
        }

        /// <summary>
        /// Runs after each worker read and moves all work to the UI thread. On success the charts,
        /// margins, colors and command states are updated, and _scaleLimitDisplayed records the
        /// limit the axes were built for. The first failure, while the timer is marked active,
        /// closes and reopens the connection. The next failure, with _reconnectFlag still set,
        /// stops the timer, shows ReadDataError and disconnects.
        /// </summary>
        void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (_workerResult)
                {
                    if (_data.ScaleLimit != _scaleLimitDisplayed)
                    {
                        InitWearPlotModel();
                        InitRuntimePlotModel();
                        InitExtensionDiagram();
                    }
                    WearPlotModelsSetXAxisMaximum();
                    UpdateWearPlotModel();
                    UpdateRuntimePlotModel();
                    UpdatePlannedServiceMargin();
                    UpdateWearDiagramMargin();
                    UpdateWearDiagramMarginAdmin();
                    UpdateWearDiagramColor();
                    UpdateCommandStates();
                    if (_data.ModuleStatesChanged)
                    {
                        _data.ModuleStatesChanged = false;
                        UpdateCommandStates();
                    }
                    _scaleLimitDisplayed = _data.ScaleLimit;
                    _reconnectFlag = false;
                }
                else
                {
                    if (!_reconnectFlag)
                    {
                        // A failed read while polling is marked inactive, as during a log read,
                        // triggers no reconnect.
                        if (IsUpdateTimerActive)
                        {
                            MessageLogger.AddMessage(string.Format("Erneuter Verbindungsaufbau nach Kommunikationsfehler"));
                            
                            _deviceComHandler.CloseConnection();
                            _deviceComHandler.IsConnected = false;
                            HandleExecuteOpenConnection(null); // Automatic reconnect after communication error
                            _reconnectFlag = true;
                        }
                    }
                    else
                    {
                        DeviceReadError();
                        UpdateCommandStates();
                    }
                }
            }));
        }

        /// <summary>
        /// Stops polling first so no further ticks arrive while the modal dialog is open. It then
        /// closes as a requested disconnect, so the state becomes Disconnected.
        /// </summary>
        private void DeviceReadError()
        {
            _updateTimer.Change(-1, -1);
            MessageDialog msgDlg =  new MessageDialog(_mainWindow, _locText["Error"], _locText["ReadDataError"], MessageButtons.Ok, _locText);
            msgDlg.ShowDialog();
            HandleExecuteCloseConnection(null);
        }

        #endregion

        public LocText LocText
        {
            get
            {
                return _locText;
            }
        }

        public User User
        {
            get
            {
                return _user;
            }
        }

        /// <summary>
        /// Mirrors the handler's connection state for bindings; the connection-state handler sets
        /// it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        /// <summary>
        /// Exposes the ConnectStates enum as an int for binding; callers pass enum values cast to
        /// int.
        /// </summary>
        public int ConnectState
        {
            get
            {
                return (int) _connectState;
            }
            set
            {
                _connectState = (ConnectStates) value;
                OnPropertyChanged("ConnectState");
            }
        }

        /// <summary>
        /// The view sets this from the actual diagram width, and the wear and planned-service
        /// margins are recomputed from it at once.
        /// </summary>
        public double WearDiagramWidth
        {
            get
            {
                return _wearDiagramWidth;
            }
            set
            {
                _wearDiagramWidth = value;
                UpdateWearDiagramMargin();
                UpdatePlannedServiceMargin();
                OnPropertyChanged("WearDiagramWidth");
            }
        }

        public double WearDiagramWidthAdmin
        {
            get
            {
                return _wearDiagramWidthAdmin;
            }
            set
            {
                _wearDiagramWidthAdmin = value;
                UpdateWearDiagramMarginAdmin();
                OnPropertyChanged("WearDiagramWidthAdmin");
            }
        }

        public double PlannedServiceMargin
        {
            get
            {
                return _plannedServiceMargin;
            }
            set
            {
                _plannedServiceMargin = value;
                OnPropertyChanged("PlannedServiceMargin");
            }
        }

        public double WearDiagramMargin
        {
            get { return _wearDiagramMargin; }
            set
            {
                _wearDiagramMargin = value;
                OnPropertyChanged("WearDiagramMargin");
            }
        }

        public double WearDiagramMarginAdmin
        {
            get { return _wearDiagramMarginAdmin; }
            set
            {
                _wearDiagramMarginAdmin = value;
                OnPropertyChanged("WearDiagramMarginAdmin");
            }
        }

        public Brush WearDiagramBrush
        {
            get
            {
                return _wearDiagramBrush;
            }
            set
            {
                _wearDiagramBrush = value;
                OnPropertyChanged("WearDiagramBrush");
            }
        }

        /// <summary>
        /// Formats the scale limit with two decimals in the current culture, then strips trailing
        /// zeros. "3.00%" first loses one zero to become "3.0%", and the second check then removes
        /// the separator and the zero to give "3%". "2.50%" becomes "2.5%", and "2.05%" stays as it
        /// is.
        /// </summary>
        public string ScaleLimitFormatted
        {
            get
            {
                double scaleLimit = _data.ScaleLimit;
                string ret = string.Format(CultureInfo.CurrentCulture, "{0:F2}%", scaleLimit);
                if (ret[ret.Length - 2].Equals('0'))
                {
                    ret = ret.Remove(ret.Length - 2, 1);
                }
                if (ret[ret.Length - 2].Equals('0'))
                {
                    // Removes two characters at once: the decimal separator and the last zero.
                    ret = ret.Remove(ret.Length - 3, 2);
                }
                return ret;
            }
        }

        /// <summary>
        /// The five labels mark the first five sixths of the scale limit on the extension diagram.
        /// </summary>
        public string ChainExt1
        {
            get
            {
                return GetChainExt(0);
            }
        }

        public string ChainExt2
        {
            get
            {
                return GetChainExt(1);
            }
        }

        public string ChainExt3
        {
            get
            {
                return GetChainExt(2);
            }
        }

        public string ChainExt4
        {
            get
            {
                return GetChainExt(3);
            }
        }

        public string ChainExt5
        {
            get
            {
                return GetChainExt(4);
            }
        }

        public bool IsUpdateTimerActive {
            get
            {
                return _isUpdateTimerActive;
            }
            set
            {
                _isUpdateTimerActive = value;
                OnPropertyChanged("IsUpdateTimerActive");
            }
        }

        public bool IsFirmwareUpdateActive {
            get
            {
                return _isFirmwareUpdateActive;
            }
            set
            {
                _isFirmwareUpdateActive = value;
                OnPropertyChanged("IsFirmwareUpdateActive");
            }
        }

        public bool IsUserFirmwareUpdateActive
        {
            get
            {
                return _isUserFirmwareUpdateActive;
            }
            set
            {
                _isUserFirmwareUpdateActive = value;
                OnPropertyChanged("IsUserFirmwareUpdateActive");
            }
        }

        public bool IsUpdateLogDataActive
        {
            get
            {
                return _isUpdateLogDataActive;
            }
            set
            {
                _isUpdateLogDataActive = value;
                OnPropertyChanged("IsUpdateLogDataActive");
            }
        }

        /// <summary>
        /// Starts at 100 until the communication handler reports the real maximum.
        /// </summary>
        public double MaxTransferProgressValue
        {
            get
            {
                return _maxTransferProgressValue;
            }
            set
            {
                _maxTransferProgressValue = value;
                OnPropertyChanged("MaxTransferProgressValue");
            }
        }

        public double CurrentTransferProgressValue
        {
            get
            {
                return _currentTransferProgressValue;
            }
            set
            {
                _currentTransferProgressValue = value;
                OnPropertyChanged("CurrentTransferProgressValue");
            }
        }

        public double UserFirmwareMaxTransferProgressValue
        {
            get
            {
                return _userFirmwareMaxTransferProgressValue;
            }
            set
            {
                _userFirmwareMaxTransferProgressValue = value;
                OnPropertyChanged("UserFirmwareMaxTransferProgressValue");
            }
        }

        public double UserFirmwareCurrentTransferProgressValue
        {
            get
            {
                return _userFirmwareCurrentTransferProgressValue;
            }
            set
            {
                _userFirmwareCurrentTransferProgressValue = value;
                OnPropertyChanged("UserFirmwareCurrentTransferProgressValue");
            }
        }

        /// <summary>
        /// Holds the TabPages enum as an int so the view's tab selection can bind to it.
        /// </summary>
        public int TabPageIndex
        {
            get
            {
                return (int) _tabPageIndex;
            }
            set
            {
                _tabPageIndex = (TabPages) value;
                OnPropertyChanged("TabPageIndex");
            }
        }

        public string Version
        {
            get
            {
                var info = Assembly.GetExecutingAssembly();
                var infoVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(info.Location);
                var curVersion = string.Format("V {0}.{1}.{2}", infoVersion.FileMajorPart, infoVersion.FileMinorPart, infoVersion.FilePrivatePart);
                return curVersion;
            }
        }

        public DeviceData Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                OnPropertyChanged("Data");
            }
        }

        /// <summary>
        /// Assigning a new model raises PropertyChanged so the bound view switches to it. The Init
        /// methods rely on this when they rebuild the charts.
        /// </summary>
        public PlotModel WearPlotModel
        {
            get
            {
                return _wearPlotModel;
            }
            set
            {
                _wearPlotModel = value;
                OnPropertyChanged("WearPlotModel");
            }
        }

        public PlotModel WearPlotModelAdmin
        {
            get
            {
                return _wearPlotModelAdmin;
            }
            set
            {
                _wearPlotModelAdmin = value;
                OnPropertyChanged("WearPlotModelAdmin");
            }
        }

        public PlotModel RuntimePlotModel
        {
            get
            {
                return _runtimePlotModel;
            }
            set
            {
                _runtimePlotModel = value;
                OnPropertyChanged("RuntimePlotModel");
            }
        }

        public PlotModel RuntimePlotModelAdmin
        {
            get
            {
                return _runtimePlotModelAdmin;
            }
            set
            {
                _runtimePlotModelAdmin = value;
                OnPropertyChanged("RuntimePlotModelAdmin");
            }
        }

        public PlotModel SingleLinkPlotModel
        {
            get
            {
                return _singleLinkPlotModel;
            }
            set
            {
                _singleLinkPlotModel = value;
                OnPropertyChanged("SingleLinkPlotModel");
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public double SingleLinkLimitAbs
        {
            get
            {
                return _singleLinkLimitAbs;
            }
            set
            {
                if (value != _singleLinkLimitAbs)
                {
                    _singleLinkLimitAbs = value;
                    OnPropertyChanged("SingleLinkLimitAbs");
                }
            }
        }

        /// <summary>
        /// Computed from the login level; the login and logout handlers raise its change.
        /// </summary>
        public string LoginButtonToolTip
        {
            get
            {
                if (_user.CurrentUserLevel > UserLevel.User)
                {
                    return LocText["Logout"];
                }
                return LocText["Login"];
            }
        }

        public string ConnectButtonToolTip
        {
            get
            {
                if (_deviceComHandler.IsConnected)
                {
                    return LocText["Disconnect"];
                }
                return LocText["Connect"];
            }
        }

        #region implementation

        /// <summary>
        /// Label for the (index+1)th sixth of the scale limit, with a non-positive limit treated as
        /// 1. It formats with three decimals in the current culture and then removes up to two
        /// trailing zeros. Example: limit 3 and index 0 give 0.5, then "0.500%", then "0.50%", then
        /// "0.5%".
        /// </summary>
        private string GetChainExt(int index)
        {
            double scaleLimit = _data.ScaleLimit;
            if (scaleLimit <= 0)
            {
                scaleLimit = 1;
            }

            double val = (scaleLimit / 6) * (index + 1);
            string ret = string.Format(CultureInfo.CurrentCulture, "{0:F3}%", val);
            if (ret[ret.Length - 2].Equals('0'))
            {
                ret = ret.Remove(ret.Length - 2, 1);
            }
            if (ret[ret.Length - 2].Equals('0'))
            {
                ret = ret.Remove(ret.Length - 2, 1);
            }
            return ret;
        }

        /// <summary>
        /// A 10000-step gradient from green through yellow to red. The wear color axis uses it, and
        /// the runtime ring and the wear bar index it by the fraction of their limit.
        /// </summary>
        private void InitColorPalette()
        {
            _colorPalette = OxyPalette.Interpolate(10000, OxyColors.Green, OxyColors.Yellow, OxyColors.Red);
        }

        #region wear plot model

        /// <summary>
        /// Builds two new plot models: index 0 for the user page and 1 for the admin page. Both get
        /// a runtime X axis, plus a Y axis with blank labels and a color axis that span 0 to the
        /// scale limit plus 0.01. Each has a black wear line and a scatter series colored by wear,
        /// and the admin model adds an error-marker series at index 2.
        /// </summary>
        private void InitWearPlotModel()
        {
            for (int i = 0; i < 2; i++)
            {
                PlotModel plotModel = new PlotModel();
                plotModel.PlotMargins = new OxyThickness(60, 0, 40, 20);

                var linearAxisX = new LinearAxis();
                linearAxisX.Position = AxisPosition.Bottom;
                // Placeholder range; WearPlotModelsSetXAxisMaximum later sets the real maximum and
                // step.
                linearAxisX.Maximum = 15000;
                linearAxisX.IsZoomEnabled = false;
                linearAxisX.IsPanEnabled = false;
                linearAxisX.LabelFormatter = AxisHourFormatter;
                linearAxisX.MajorStep = 5000;
                linearAxisX.MinorStep = 1000;
                linearAxisX.MajorGridlineStyle = LineStyle.Dot;
                linearAxisX.MinorGridlineStyle = LineStyle.Dot;
                plotModel.Axes.Add(linearAxisX);

                var linearAxisY = new LinearAxis();
                linearAxisY.Position = AxisPosition.Right;
                // Points above the scale limit plus 0.01 are filtered out; the extra 0.01 keeps a
                // point exactly at the limit visible.
                linearAxisY.FilterMaxValue = _data.ScaleLimit + SingleLinkLimitAbsStep;
                linearAxisY.Minimum = 0;
                linearAxisY.Maximum = _data.ScaleLimit + SingleLinkLimitAbsStep;
                linearAxisY.IsZoomEnabled = false;
                linearAxisY.IsPanEnabled = false;
                // The Y labels are blank, and the color axis on the left carries the percent
                // labels instead.
                linearAxisY.LabelFormatter = AxisInvisibleFormatter;
                linearAxisY.MajorStep = 1;
                linearAxisY.MinorStep = 0.5;
                linearAxisY.MajorGridlineStyle = LineStyle.Solid;
                linearAxisY.MinorGridlineStyle = LineStyle.Dot;
                linearAxisY.TickStyle = TickStyle.None;
                plotModel.Axes.Add(linearAxisY);

                var linearColorAxis = new LinearColorAxis();
                linearColorAxis.Palette = _colorPalette;
                linearColorAxis.Position = OxyPlot.Axes.AxisPosition.Left;
                linearColorAxis.Minimum = 0;
                linearColorAxis.Maximum = _data.ScaleLimit + SingleLinkLimitAbsStep;
                linearColorAxis.FilterMinValue = 0;
                linearColorAxis.FilterMaxValue = _data.ScaleLimit + SingleLinkLimitAbsStep;
                linearColorAxis.IsZoomEnabled = false;
                linearColorAxis.IsPanEnabled = false;
                linearColorAxis.LabelFormatter = AxisPercentFormatter;
                linearColorAxis.MajorStep = 1;
                plotModel.Axes.Add(linearColorAxis);

                LineSeries wearSeries = new LineSeries();
                wearSeries.Color = OxyColors.Black;
                wearSeries.TrackerFormatString = _locText["WearTrackerFormatString"];
                if (i == 0)
                {
                    // Only the user model's wear points use the default tracker; the admin model
                    // gives them the DisabledTracker key.
                    wearSeries.TrackerKey = "DefaultTracker";
                }
                else
                {
                    wearSeries.TrackerKey = "DisabledTracker";
                }
                wearSeries.CanTrackerInterpolatePoints = false;
                plotModel.Series.Add(wearSeries);

                var scatterSeries = new ScatterSeries();
                scatterSeries.MarkerSize = 6;
                scatterSeries.MarkerType = MarkerType.Circle;
                scatterSeries.TrackerFormatString = _locText["WearTrackerFormatString"];
                if (i == 0)
                {
                    scatterSeries.TrackerKey = "DefaultTracker";
                }
                else
                {
                    scatterSeries.TrackerKey = "DisabledTracker";
                }
                plotModel.Series.Add(scatterSeries);

                if (i == 1)
                {
                    var errorLineSeries = new LineSeries();
                    // Bound to ErrorItems with Hours as X and WearCalculated as Y. The zero stroke
                    // leaves only white triangles with red outlines visible.
                    errorLineSeries.ItemsSource = _data.ErrorItems;
                    errorLineSeries.DataFieldX = "Hours";
                    errorLineSeries.DataFieldY = "WearCalculated";
                    errorLineSeries.Color = OxyColors.White;
                    errorLineSeries.StrokeThickness = 0;
                    errorLineSeries.MarkerSize = 12;
                    errorLineSeries.MarkerType = MarkerType.Triangle;
                    errorLineSeries.MarkerFill = OxyColors.White;
                    errorLineSeries.MarkerStroke = OxyColors.Red;
                    errorLineSeries.MarkerStrokeThickness = 3;
                    errorLineSeries.TrackerFormatString = _locText["ErrorTrackerFormatString"];
                    errorLineSeries.TrackerKey = "ErrorTracker";
                    errorLineSeries.CanTrackerInterpolatePoints = false;
                    plotModel.Series.Add(errorLineSeries);
                }
                
                if (i == 0)
                {
                    WearPlotModel = plotModel;
                }
                else
                {
                    WearPlotModelAdmin = plotModel;
                }
            }
        }

        private string AxisPercentFormatter(double x)
        {
            return string.Format("{0:N1}%", x);
        }

        private string AxisHourFormatter(double x)
        {
            return string.Format(_locText["AxisHoursFormat"], x);
        }

        private string AxisInvisibleFormatter(double x)
        {
            return "";
        }

        #endregion

        #region extension diagram
        private void InitExtensionDiagram()
        {
            if (_data.ScaleLimit != _scaleLimitDisplayed)
            {
                OnPropertyChanged("ScaleLimitFormatted");
                OnPropertyChanged("ChainExt1");
                OnPropertyChanged("ChainExt2");
                OnPropertyChanged("ChainExt3");
                OnPropertyChanged("ChainExt4");
                OnPropertyChanged("ChainExt5");
            }
        } 
        #endregion

        /// <summary>
        /// Rounds the current runtime, divided by 10, up to the next multiple of 1000, and picks a
        /// step for about four major ticks. An exact multiple still moves up a full 1000. Example:
        /// 123450 gives 12345, rounded up to 13000, and CalcStepSize(13000, 4) gives 5000.
        /// </summary>
        private void WearPlotModelsSetXAxisMaximum()
        {
            uint value, roundedvalue;
            double stepsize;

            value = _data.CurrentRuntime / 10;
            roundedvalue = value + 1000 - (value % 1000);
            if (roundedvalue > 0)
            {
                stepsize = CalcStepSize(roundedvalue, 4);
            }
            else
            {
                stepsize = 5000;
            }

            // The axis is changed and the plot invalidated only when the maximum differs, so an
            // unchanged runtime does not redraw both plots on every poll.
            if (WearPlotModel.Axes[0].Maximum != roundedvalue)
            {
                WearPlotModel.Axes[0].Maximum = roundedvalue;
                WearPlotModel.Axes[0].MajorStep = stepsize;
                WearPlotModel.InvalidatePlot(false);
            }

            if (WearPlotModelAdmin.Axes[0].Maximum != roundedvalue)
            {
                WearPlotModelAdmin.Axes[0].Maximum = roundedvalue;
                WearPlotModelAdmin.Axes[0].MajorStep = stepsize;
                WearPlotModelAdmin.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Computes a round step: it divides the range by the wanted number of steps, splits the
        /// result into a power of ten and a leading digit rounded to the nearest whole number, and
        /// raises that digit to 1, 2, 5 or 10. Examples: (13000, 4) gives 3250, which is 3 × 1000
        /// and becomes 5000; (1000, 4) gives 250 and becomes 500; (100, 10) gives 10.
        /// </summary>
        public double CalcStepSize(double range, double targetSteps)
        {
            double step = range / targetSteps;

            float magn = (float)Math.Floor(Math.Log10(step));
            float magPow = (float)Math.Pow(10, magn);
            float magMsd = (int)(step / magPow + 0.5);

            if (magMsd > 5.0)
            {
                magMsd = 10f;
            }
            else if (magMsd > 2.0)
            {
                magMsd = 5.0f;
            }
            else if (magMsd > 1.0)
            {
                magMsd = 2.0f;
            }

            return magMsd * magPow;
        }

        /// <summary>
        /// Refreshes both wear models. The points are rebuilt only when the count or any wear (Y)
        /// value differs from WearData, and the scatter copy uses the wear value as its color
        /// value. On the admin model, a set ErrorItemsChanged flag rebinds the error series and is
        /// then cleared. A model is invalidated only when something changed.
        /// </summary>
        private void UpdateWearPlotModel()
        {
            for (int i = 0; i < 2; i++)
            {
                PlotModel plotModel;
                if (i == 0)
                {
                    plotModel = WearPlotModel;
                }
                else
                {
                    plotModel = WearPlotModelAdmin;
                }
                bool update = true;
                var wearSeries = (LineSeries)plotModel.Series[0];
                if (wearSeries.Points.Count == _data.WearData.Count)
                {
                    update = false;
                    for (int k = 0; k < wearSeries.Points.Count; k++)
                    {
                        if (wearSeries.Points[k].Y != _data.WearData[k].Item2)
                        {
                            update = true;
                            break;
                        }
                    }
                }
                if (update)
                {
                    wearSeries.Points.Clear();
                    for (int j = 0; j < _data.WearData.Count; j++)
                    {
                        wearSeries.Points.Add(new DataPoint(_data.WearData[j].Item1, _data.WearData[j].Item2));
                    }
                    var scatterSeries = (ScatterSeries)plotModel.Series[1];
                    scatterSeries.Points.Clear();
                    for (int j = 0; j < _data.WearData.Count; j++)
                    {
                        // The NaN size makes the point use the series' marker size, and the fourth
                        // argument feeds the color axis.
                        scatterSeries.Points.Add(new ScatterPoint(_data.WearData[j].Item1, _data.WearData[j].Item2, double.NaN, _data.WearData[j].Item2));
                    }
                }

                if (i == 1)
                {
                    // Error series
                    var errorLineSeries = (LineSeries)plotModel.Series[2];
                    if (_data.ErrorItemsChanged)
                    {
                        errorLineSeries.ItemsSource = _data.ErrorItems;
                        update = true;
                        _data.ErrorItemsChanged = false;
                    }
                }

                if(update)
                {
                    plotModel.InvalidatePlot(true);
                }
            }
        }

        #endregion

        #region runtime plot model

        /// <summary>
        /// Builds the user and admin runtime ring charts. Each has an optional background image
        /// centered under the series, and an empty pie series with a 0.5 inner diameter that starts
        /// at -90 degrees.
        /// </summary>
        private void InitRuntimePlotModel()
        {
            for (int j = 0; j < 2; j++)
            {
                PlotModel plotModel = new PlotModel();

                Stream imageStream;
                StreamResourceInfo info = Application.GetResourceStream(new Uri("/Images/PieBackground.png",UriKind.Relative));
                // If the resource is missing, the ring is drawn without a background image.
                if (info != null)
                {
                    imageStream = info.Stream;
                    OxyImage oxyImage = new OxyImage(imageStream);
                    imageStream.Close();
                    var imageAnnotation = new ImageAnnotation();
                    imageAnnotation.ImageSource = oxyImage;
                    imageAnnotation.X = new PlotLength(0.5, PlotLengthUnit.RelativeToPlotArea);
                    imageAnnotation.Y = new PlotLength(0.5, PlotLengthUnit.RelativeToPlotArea);
                    imageAnnotation.Height = new PlotLength(0.77, PlotLengthUnit.RelativeToPlotArea);
                    imageAnnotation.Layer = AnnotationLayer.BelowSeries;
                    imageAnnotation.HorizontalAlignment = OxyPlot.HorizontalAlignment.Center;
                    imageAnnotation.VerticalAlignment = OxyPlot.VerticalAlignment.Middle;
                    imageAnnotation.Interpolate = true;
                    plotModel.Annotations.Add(imageAnnotation);
                }

                var pieSeries = new PieSeries();
                pieSeries.InsideLabelPosition = 0.8;
                pieSeries.StrokeThickness = 2;
                pieSeries.StartAngle = -90;
                pieSeries.InnerDiameter = 0.5;
                pieSeries.OutsideLabelFormat = null;
                pieSeries.InsideLabelFormat = null;
                pieSeries.AngleIncrement = 10;
                pieSeries.TickDistance = 0;
                pieSeries.TickRadialLength = 6;
                pieSeries.TickHorizontalLength = 8;
                pieSeries.TickLabelDistance = 4;
                plotModel.Series.Add(pieSeries);

                if (j == 0)
                {
                    RuntimePlotModel = plotModel;
                }
                else
                {
                    RuntimePlotModelAdmin = plotModel;
                }
            }
        }

        /// <summary>
        /// Each ring has two slices: the elapsed runtime (runtime/10, capped at TargetRuntime) in a
        /// palette color, and the rest transparent. The color index is the elapsed fraction times
        /// 9999, capped at the last color, and a target of 0 gives the first color. Example:
        /// runtime 50000 and target 10000 give 5000, and 0.5 × 9999 = 4999. The slices are replaced
        /// only when their values differ.
        /// </summary>
        private void UpdateRuntimePlotModel()
        {
            for (int i = 0; i < 2; i++)
            {
                PlotModel plotModel;
                if (i == 0)
                {
                    plotModel = RuntimePlotModel;
                }
                else
                {
                    plotModel = RuntimePlotModelAdmin;
                }

                var pieSeries = (PieSeries)plotModel.Series[0];
                // Get color
                int colorCount = _colorPalette.Colors.Count-1;
                int colorIndex;
                if (_data.TargetRuntime == 0)
                {
                    colorIndex = 0;
                }
                else
                {
                    colorIndex = (int)((_data.CurrentRuntime / 10.0 / _data.TargetRuntime) * colorCount);
                }
                if (colorIndex > colorCount)
                {
                    colorIndex = colorCount;
                }
                var color = _colorPalette.Colors[colorIndex];
                double currentRuntime = _data.CurrentRuntime / 10.0;
                if (currentRuntime > _data.TargetRuntime)
                {
                    currentRuntime = _data.TargetRuntime;
                }

                bool update = true;
                if (pieSeries.Slices.Count == 2)
                {
                    if ((currentRuntime == pieSeries.Slices[0].Value) && ((_data.TargetRuntime - currentRuntime) == pieSeries.Slices[1].Value))
                    {
                        update = false;
                    }
                }
                if (update)
                {
                    pieSeries.Slices.Clear();
                    pieSeries.Slices.Add(new PieSlice("", currentRuntime) { IsExploded = false, Fill = color });
                    pieSeries.Slices.Add(new PieSlice("", _data.TargetRuntime - currentRuntime) {IsExploded = false, Fill = OxyColors.Transparent});
                }
            }
            RuntimePlotModel.InvalidatePlot(true);
            RuntimePlotModelAdmin.InvalidatePlot(true);
        }

        #endregion

        /// <summary>
        /// Width of the planned-service mark: six eighths of the diagram width, times service wear
        /// over scale limit, capped at 1. With no positive limit the full six eighths are used.
        /// Example: width 800, service wear 1.5 and limit 3 give 600 × 0.5 = 300.
        /// </summary>
        private void UpdatePlannedServiceMargin()
        {
            // The chain link extension diagram is 8 Units, the logo part of the diagram is 2 Unit. Therefore main diagram is 6 Units.
            double drawingWidth = WearDiagramWidth * 6 / 8;
            double factor = 1;
            if (_data.ScaleLimit > 0)
            {
                factor = _data.ServiceRuntimeWear / _data.ScaleLimit;
            }
            if (factor > 1) factor = 1;
            PlannedServiceMargin = drawingWidth * factor;
        }

        /// <summary>
        /// Same geometry for the current wear, but the fraction is also floored at 0, so negative
        /// wear gives no margin.
        /// </summary>
        private void UpdateWearDiagramMargin()
        {
            // The chain link extension diagram is 8 Units, the logo part of the diagram is 2 Unit. Therefore main diagram is 6 Units.
            double drawingWidth = WearDiagramWidth * 6 / 8;
            double factor = 1;
            if (_data.ScaleLimit > 0)
            {
                factor = _data.CurrentWear / _data.ScaleLimit;
            }
            if (factor > 1) factor = 1;
            if (factor < 0) factor = 0;
            WearDiagramMargin = drawingWidth * factor;
        }

        /// <summary>
        /// The admin diagram uses six tenths of its width instead of six eighths.
        /// </summary>
        private void UpdateWearDiagramMarginAdmin()
        {
            double drawingWidth = WearDiagramWidthAdmin * 6 / 10;
            double factor = 1;
            if (_data.ScaleLimit > 0)
            {
                factor = _data.CurrentWear / _data.ScaleLimit;
            }
            if (factor > 1) factor = 1;
            if (factor < 0) factor = 0;
            WearDiagramMarginAdmin = drawingWidth * factor;
        }

        /// <summary>
        /// Wear bar color: the wear, with negatives taken as 0, is divided by the scale limit, or
        /// by 3 when no positive limit is set. The result times 9999, capped at the last color, is
        /// the palette index. Example: wear 1.5 and limit 3 give index 4999.
        /// </summary>
        private void UpdateWearDiagramColor()
        {
            int colorCount = _colorPalette.Colors.Count - 1;
            double currWear = _data.CurrentWear;
            if (currWear < 0)
            {
                currWear = 0;
            }
            double scaleLimit = 3.0;
            if (_data.ScaleLimit > 0)
            {
                scaleLimit = _data.ScaleLimit;
            }
            int color = (int)((currWear/scaleLimit)*colorCount);
            if (color > colorCount) color = colorCount;
            OxyColor oxyColor = _colorPalette.Colors[color];
            WearDiagramBrush = OxyPlot.Wpf.ConverterExtensions.ToBrush(oxyColor);
        }

        #region message area

        /// <summary>
        /// Every non-empty message text received from MessageLogger is appended here and kept for
        /// the message area.
        /// </summary>
        private readonly ObservableCollection<string> _messages = new ObservableCollection<string>();
        public ObservableCollection<string> Messages { get { return _messages; } }

        private string _currentMessageHeader;
        public string CurrentMessageHeader 
        { 
            get
            {
                return _currentMessageHeader;
            }
            set
            {
                _currentMessageHeader = value;
                OnPropertyChanged("CurrentMessageHeader");
            }
        }

        private string _currentMessageText;
        public string CurrentMessageText
        {
            get
            {
                return _currentMessageText;
            }
            set
            {
                _currentMessageText = value;
                OnPropertyChanged("CurrentMessageText");
            }
        }

        /// <summary>
        /// MessageLogger may call this from any thread, so the work is dispatched to the UI thread.
        /// A non-empty header replaces the current header and text, and every non-empty text is
        /// appended to the message list.
        /// </summary>
        private void HandleNewMessageReceived(string newMessageHeader, string newMessageText)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (!string.IsNullOrEmpty(newMessageHeader))
                {
                    CurrentMessageHeader = newMessageHeader;
                    CurrentMessageText = newMessageText;
                }
                if (!string.IsNullOrEmpty(newMessageText))
                {
                    Messages.Add(newMessageText);
                }
            }));
        }

        #endregion

        #region single link chart

        /// <summary>
        /// Stops polling while the single-link data is read. With no data an error is shown and the
        /// timer stays stopped. Otherwise the window resets to the first links and polling
        /// restarts.
        /// </summary>
        private void UpdateSingleLinkChart()
        {
            _updateTimer.Change(-1, -1);
            IsUpdateTimerActive = false;

            _data.ReadSingleLinkData(_deviceComHandler);

            if (_data.SingleLinkData.Count <= 0)
            {
                MessageDialog dlg = new MessageDialog(_mainWindow, _locText["Error"],
                                                      _locText["NoSingleLinkDataAvailable"],
                                                      MessageButtons.Ok, _locText);
                dlg.ShowDialog();
            }
            else
            {
                SingleLinkMoveDisplay(SingleLinkMoveMode.Start);

                _updateTimer.Change(UpdateTimerIntervalMs, UpdateTimerIntervalMs);
                IsUpdateTimerActive = true;
            }
        }

        /// <summary>
        /// Builds a new column chart for the current window. The red limit is 0.01 below the
        /// largest link value, so only links within 0.01 of the maximum turn red. Example: max 0.80
        /// gives limit 0.79, so 0.80 is red and 0.785 is green. The value axis starts at the
        /// smallest value rounded to two decimals.
        /// </summary>
        private void SetupSingleLinkPlotModel()
        {
            double minVal = _data.SingleLinkMinValue;
            SingleLinkLimitAbs = _data.SingleLinkMaxValue - SingleLinkLimitAbsStep;
            minVal = Math.Round(minVal, 2, MidpointRounding.AwayFromZero);

            var plotModel = new PlotModel { Title = _locText.Localizer.GetText("SingleLinkChart")};

            int singleLinkCount;
            if (_data.SingleLinkData.Count > MaxNoOfSingleLinksDisplay)
            {
                singleLinkCount = MaxNoOfSingleLinksDisplay;
            }
            else
            {
                singleLinkCount = _data.SingleLinkData.Count;
            }

            CategoryAxis categoryAxis = new CategoryAxis(); 
            // Ten or more links get a rounded label step aiming at about ten labels; for example,
            // 100 shown links give a step of 10.
            if (singleLinkCount >= 10)
            {
                categoryAxis.MajorStep = CalcStepSize(_singleLinkDisplayEndIndex - _singleLinkDisplayStartIndex + 1, 10);
            }
            else
            {
                categoryAxis.MajorStep = 1;
            }
            categoryAxis.GapWidth = 0;
            categoryAxis.Title = _locText.Localizer.GetText("ChainLink");

            // Category labels are the 1-based positions of the shown links in the whole chain.
            for (int i = _singleLinkDisplayStartIndex; i <= _singleLinkDisplayEndIndex; i++)
            {
                categoryAxis.ActualLabels.Add(string.Format("{0}",(i+1)));
            }

            var valueAxis = new LinearAxis { Minimum = minVal, Unit = "%", Title = _locText.Localizer.GetText("MeasuredLengthChange") };

            categoryAxis.IsZoomEnabled = false;
            categoryAxis.IsPanEnabled = false;
            valueAxis.IsZoomEnabled = false;
            valueAxis.IsPanEnabled = false;

            plotModel.Axes.Add(categoryAxis);
            plotModel.Axes.Add(valueAxis);
            var series = new ColumnSeries();
            series.TrackerFormatString = _locText.Localizer.GetText("SingleLinkChartLabel");
            plotModel.Series.Add(series);

            plotModel.InvalidatePlot(true);
            SingleLinkPlotModel = plotModel;

            UpdateSingleLinkData();
            UpdateColumnColors(true);
            SingleLinkPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Each column uses its category index relative to the window start, which matches the
        /// labels added for the same range.
        /// </summary>
        private void UpdateSingleLinkData()
        {
            var dataSeries = (ColumnSeries)(_singleLinkPlotModel.Series[0]);
            dataSeries.Items.Clear();
            for (int i = _singleLinkDisplayStartIndex; i <= _singleLinkDisplayEndIndex; i++)
            {
                dataSeries.Items.Add(new ColumnItem(_data.SingleLinkData[i], i - _singleLinkDisplayStartIndex));
            }
        }

        /// <summary>
        /// In absolute mode, each column above SingleLinkLimitAbs turns red and the rest turn
        /// green; otherwise the colors are left as they are.
        /// </summary>
        private void UpdateColumnColors(bool absMode)
        {
            int countOK = 0;

            var dataSeries = (ColumnSeries)(SingleLinkPlotModel.Series[0]);

            if (absMode)
            {
                for (int i = 0; i < dataSeries.Items.Count; i++)
                {
                    if (dataSeries.Items[i].Value > SingleLinkLimitAbs)
                    {
                        dataSeries.Items[i].Color = OxyColors.Red;
                    }
                    else
                    {
                        dataSeries.Items[i].Color = OxyColors.Green;
                        countOK++;
                    }
                }
            }

            SingleLinkPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Moves the window by one page, whose size is the link count but at most 100. The start is
        /// clamped to 0 through count minus page size, and the end is start plus page size minus 1.
        /// Example with 250 links: Start shows 0–99, Forward 100–199, Forward again 150–249 after
        /// clamping, and Back 50–149. The chart is then rebuilt and the paging commands re-queried.
        /// </summary>
        private void SingleLinkMoveDisplay(SingleLinkMoveMode mode)
        {
            // Ermittle Anzahl einzelner Glieder, die maximal gleichzeitig dargestellt werden können.
            int displayLineMax;
            if (_data.SingleLinkData.Count < MaxNoOfSingleLinksDisplay)
            {
                displayLineMax = _data.SingleLinkData.Count;
            }
            else
            {
                displayLineMax = MaxNoOfSingleLinksDisplay;
            }

            switch (mode)
            {
                case SingleLinkMoveMode.Start:
                    _singleLinkDisplayStartIndex = 0;
                    break;
                case SingleLinkMoveMode.Forward:
                    _singleLinkDisplayStartIndex = _singleLinkDisplayStartIndex + displayLineMax;
                    break;
                case SingleLinkMoveMode.Back:
                    _singleLinkDisplayStartIndex = _singleLinkDisplayStartIndex - displayLineMax;
                    break;
                default:
                    break;
            }
           
            if (_singleLinkDisplayStartIndex < 0)
            {
                _singleLinkDisplayStartIndex = 0;
            }
            if (_singleLinkDisplayStartIndex > (_data.SingleLinkData.Count - displayLineMax))
            {
                _singleLinkDisplayStartIndex = _data.SingleLinkData.Count - displayLineMax;
                if (_singleLinkDisplayStartIndex < 0)
                {
                    _singleLinkDisplayStartIndex = 0;
                }
            }

            _singleLinkDisplayEndIndex = _singleLinkDisplayStartIndex + displayLineMax - 1;
            if (_singleLinkDisplayEndIndex >= _data.SingleLinkData.Count)
            {
                _singleLinkDisplayEndIndex = _data.SingleLinkData.Count - 1;
            }

            // Zeichne Diagramm
            SetupSingleLinkPlotModel();

            _singleLinkMoveBackCommand.EmitCanExecuteChangedEvent();
            _singleLinkMoveForwardCommand.EmitCanExecuteChangedEvent();
        }

        private void UpdateLimitRel()
        {
            OnPropertyChanged("LimitRel");
        }

        #endregion

        #region implement INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty name tells the bindings that all properties changed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
   
        /// <summary>
        /// Persists the code in the user settings, so LoadLanguage returns it on the next start.
        /// </summary>
        private void SaveLanguage(string langCode)
        {
            Settings setting = Settings.Default;
            setting.Language = langCode;
            setting.Save();
        }

        private string LoadLanguage()
        {
            Settings setting = Settings.Default;
            return setting.Language;
        }
    }
}
