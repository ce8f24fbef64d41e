/*
 * Persists the language, device identifier, flash memory layout and data logging choices as
 * user-scoped application settings, each property reading and writing its value through the base
 * class indexer under its own name. The flash values are byte counts and byte offsets given in
 * decimal. The four properties with the _CCMS suffix hold the CCMS sector size and offsets; the
 * others have no CCMS counterpart.
 */
using System.Configuration;

namespace QuanoNix.Properties
{
    /// <summary>
    /// User-scoped settings. CCM layout: 0x400-byte sectors, application at 0x20000 (sector 128),
    /// parameters at 0xFC000 (sector 1008), backup behind them at 0xFE000. CCMS layout: 0x20000-byte
    /// sectors, application at 0xA0000 (sector 5), parameters at 0x160000 (sector 11), backup at
    /// 0x140000 (sector 10). The maximum sizes fit between the regions of both layouts.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One instance for the whole process, marked synchronized by the base class so access to
        /// its values is serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("de")]
        public string Language
        {
            // Each getter casts the indexer result to its property's type; the settings provider
            // creates each value with that type from its default string, so "1048576" comes back
            // as a uint.
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int DeviceIdentifier
        {
            get { return (int)this["DeviceIdentifier"]; }
            set { this["DeviceIdentifier"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1048576")]
        public uint FlashSize
        {
            get { return (uint)this["FlashSize"]; }
            set { this["FlashSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1024")]
        public uint FlashSectorSize
        {
            get { return (uint)this["FlashSectorSize"]; }
            set { this["FlashSectorSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public uint BootloaderOffset
        {
            get { return (uint)this["BootloaderOffset"]; }
            set { this["BootloaderOffset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("131072")]
        public uint BootloaderMaxSize
        {
            // 131072 is 0x20000: starting at offset 0, the bootloader ends exactly where
            // ApplicationOffset begins.
            get { return (uint)this["BootloaderMaxSize"]; }
            set { this["BootloaderMaxSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("131072")]
        public uint ApplicationOffset
        {
            get { return (uint)this["ApplicationOffset"]; }
            set { this["ApplicationOffset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("655360")]
        public uint ApplicationMaxSize
        {
            // 655360 is 0xA0000: in the CCM layout the application spans 0x20000 to 0xC0000, below
            // the parameters at 0xFC000; in the CCMS layout it spans 0xA0000 to exactly 0x140000,
            // the backup offset.
            get { return (uint)this["ApplicationMaxSize"]; }
            set { this["ApplicationMaxSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1032192")]
        public uint ParameterOffset
        {
            get { return (uint)this["ParameterOffset"]; }
            set { this["ParameterOffset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1040384")]
        public uint ParameterBackupOffset
        {
            // 0xFC000 plus the 8192-byte (0x2000) maximum ends right at 0xFE000, and the backup
            // then ends at 0x100000, the 1048576-byte FlashSize.
            get { return (uint)this["ParameterBackupOffset"]; }
            set { this["ParameterBackupOffset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("8192")]
        public uint ParameterMaxSize
        {
            get { return (uint)this["ParameterMaxSize"]; }
            set { this["ParameterMaxSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public uint LogDataUpdateCycle
        {
            get { return (uint)this["LogDataUpdateCycle"]; }
            set { this["LogDataUpdateCycle"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LogDataPath
        {
            get { return (string)this["LogDataPath"]; }
            set { this["LogDataPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LogDataBaseFilename
        {
            get { return (string)this["LogDataBaseFilename"]; }
            set { this["LogDataBaseFilename"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public uint LogDataFileSwitchCycle
        {
            get { return (uint)this["LogDataFileSwitchCycle"]; }
            set { this["LogDataFileSwitchCycle"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("131072")]
        public uint FlashSectorSize_CCMS
        {
            // Each CCMS offset below divides evenly by 131072, so each region starts on a sector
            // boundary; the 8192 parameter bytes use only part of one sector.
            get { return (uint)this["FlashSectorSize_CCMS"]; }
            set { this["FlashSectorSize_CCMS"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("655360")]
        public uint ApplicationOffset_CCMS
        {
            get { return (uint)this["ApplicationOffset_CCMS"]; }
            set { this["ApplicationOffset_CCMS"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1441792")]
        public uint ParameterOffset_CCMS
        {
            get { return (uint)this["ParameterOffset_CCMS"]; }
            set { this["ParameterOffset_CCMS"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1310720")]
        public uint ParameterBackupOffset_CCMS
        {
            // In the CCMS layout the backup lies below the parameters, exactly one 131072-byte
            // sector lower.
            get { return (uint)this["ParameterBackupOffset_CCMS"]; }
            set { this["ParameterBackupOffset_CCMS"] = value; }
        }
    }
}
