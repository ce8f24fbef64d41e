/*
 * Copies the flash layout and log-data settings between the application's saved settings and a
 * ConfigurationDataStore object, in both directions. ReadConfiguration fills the store from
 * Properties.Settings.Default, and WriteConfiguration copies the store's values back and then
 * saves them. Each value moves straight across, with no checks or conversions, so the two methods
 * must keep the same pairs of properties and settings. A second group of values with the _CCMS
 * suffix is copied after the main group in both methods.
 */
using Device;

namespace QuanoNix
{
    public class ConfigurationDataStoreHandler
    {
        /// <summary>
        /// Overwrites each listed store property with the current setting but never saves anything,
        /// so calling it has no effect on disk; a null store throws at the first assignment.
        /// </summary>
        public void ReadConfiguration(ConfigurationDataStore datastore)
        {
            datastore.DeviceIdentifier = Properties.Settings.Default.DeviceIdentifier;
            datastore.FlashSize = Properties.Settings.Default.FlashSize;
            // The names differ on each side: the store's SectorSize maps to the FlashSectorSize
            // setting, and each ...StartAddress maps to an ...Offset setting, so any new field
            // needs the same pairing here and in WriteConfiguration.
            datastore.SectorSize = Properties.Settings.Default.FlashSectorSize;
            datastore.BootloaderStartAddress = Properties.Settings.Default.BootloaderOffset;
            datastore.BootloaderMaxSize = Properties.Settings.Default.BootloaderMaxSize;
            datastore.ApplicationStartAddress = Properties.Settings.Default.ApplicationOffset;
            datastore.ApplicationMaxSize = Properties.Settings.Default.ApplicationMaxSize;
            datastore.ParameterStartAddress = Properties.Settings.Default.ParameterOffset;
            datastore.ParameterBackupStartAddress = Properties.Settings.Default.ParameterBackupOffset;
            datastore.ParameterMaxSize = Properties.Settings.Default.ParameterMaxSize;
            datastore.LogDataUpdateCycle = Properties.Settings.Default.LogDataUpdateCycle;
            datastore.LogDataPath = Properties.Settings.Default.LogDataPath;
            datastore.LogDataBaseFilename = Properties.Settings.Default.LogDataBaseFilename;
            datastore.LogDataFileSwitchCycle = Properties.Settings.Default.LogDataFileSwitchCycle;

            // Only sector size and the three start offsets have _CCMS counterparts; flash size,
            // the maximum sizes and the log values have just one setting, which both groups share.
            datastore.SectorSize_CCMS = Properties.Settings.Default.FlashSectorSize_CCMS;
            datastore.ApplicationStartAddress_CCMS = Properties.Settings.Default.ApplicationOffset_CCMS;
            datastore.ParameterStartAddress_CCMS = Properties.Settings.Default.ParameterOffset_CCMS;
            datastore.ParameterBackupStartAddress_CCMS = Properties.Settings.Default.ParameterBackupOffset_CCMS;

        }
        /// <summary>
        /// Mirrors ReadConfiguration property for property, so after this call a read returns the
        /// same values that were written.
        /// </summary>
        public void WriteConfiguration(ConfigurationDataStore dataStore)
        {
            Properties.Settings.Default.DeviceIdentifier = dataStore.DeviceIdentifier;
            Properties.Settings.Default.FlashSize = dataStore.FlashSize;
            Properties.Settings.Default.FlashSectorSize = dataStore.SectorSize;
            Properties.Settings.Default.BootloaderOffset = dataStore.BootloaderStartAddress;
            Properties.Settings.Default.BootloaderMaxSize = dataStore.BootloaderMaxSize;
            Properties.Settings.Default.ApplicationOffset = dataStore.ApplicationStartAddress;
            Properties.Settings.Default.ApplicationMaxSize = dataStore.ApplicationMaxSize;
            Properties.Settings.Default.ParameterOffset = dataStore.ParameterStartAddress;
            Properties.Settings.Default.ParameterBackupOffset = dataStore.ParameterBackupStartAddress;
            Properties.Settings.Default.ParameterMaxSize = dataStore.ParameterMaxSize;
            Properties.Settings.Default.LogDataUpdateCycle = dataStore.LogDataUpdateCycle;
            Properties.Settings.Default.LogDataPath = dataStore.LogDataPath;
            Properties.Settings.Default.LogDataBaseFilename = dataStore.LogDataBaseFilename;
            Properties.Settings.Default.LogDataFileSwitchCycle = dataStore.LogDataFileSwitchCycle;

            Properties.Settings.Default.FlashSectorSize_CCMS = dataStore.SectorSize_CCMS;
            Properties.Settings.Default.ApplicationOffset_CCMS = dataStore.ApplicationStartAddress_CCMS;
            Properties.Settings.Default.ParameterOffset_CCMS = dataStore.ParameterStartAddress_CCMS;
            Properties.Settings.Default.ParameterBackupOffset_CCMS = dataStore.ParameterBackupStartAddress_CCMS;

            // Without Save, the assignments above only change the in-memory settings and are lost
            // when the process ends.
            Properties.Settings.Default.Save();
        }
    }
}
