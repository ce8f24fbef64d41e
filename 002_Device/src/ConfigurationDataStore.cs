/*
 * Holds device memory-layout and log-file settings as plain get/set properties, each reading and
 * writing one private field with no other logic. Numeric settings start at zero and the two string
 * settings start empty until a caller assigns them. No property checks ranges, alignment, or
 * whether the regions it describes fit in FlashSize or overlap.
 */
namespace Device
{
   public class ConfigurationDataStore
   {
      /// <summary>
      /// This is the only signed numeric setting here. All the others are uint, so they span 0 to
      /// 4294967295, and a negative int cannot be assigned to them without an explicit cast.
      /// </summary>
      private int _deviceIdentifier;
      private uint _flashSize;
      private uint _sectorSize;
      private uint _bootloaderStartAddress;
      private uint _bootloaderMaxSize;
      private uint _applicationStartAddress;
      private uint _applicationMaxSize;
      private uint _parameterStartAddress;
      /// <summary>
      /// Kept apart from the primary parameter start address, yet both share the single
      /// ParameterMaxSize setting.
      /// </summary>
      private uint _parameterBackupStartAddress;
      private uint _parameterMaxSize;
      private uint _logDataUpdateCycle;
      private uint _logDataFileSwitchCycle;

      /// <summary>
      /// A second set of sector size and start addresses under the _CCMS suffix. It has no max-size
      /// fields of its own, and nothing in this class links it to the unsuffixed values.
      /// </summary>
      private uint _sectorSize_CCMS;
      private uint _applicationStartAddress_CCMS;
      private uint _parameterStartAddress_CCMS;
      private uint _parameterBackupStartAddress_CCMS;

      public int DeviceIdentifier
      {
         get { return _deviceIdentifier; }
         set { _deviceIdentifier = value; }
      }

      public uint FlashSize
      {
         get { return _flashSize; }
         set { _flashSize = value; }
      }

      public uint SectorSize
      {
         get { return _sectorSize; }
         set { _sectorSize = value; }
      }

      public uint BootloaderStartAddress
      {
         get { return _bootloaderStartAddress; }
         set { _bootloaderStartAddress = value; }
      }

      public uint BootloaderMaxSize
      {
         get { return _bootloaderMaxSize; }
         set { _bootloaderMaxSize = value; }
      }

      public uint ApplicationStartAddress
      {
         get { return _applicationStartAddress; }
         set { _applicationStartAddress = value; }
      }

      public uint ApplicationMaxSize
      {
         get { return _applicationMaxSize; }
         set { _applicationMaxSize = value; }
      }

      public uint ParameterStartAddress
      {
         get { return _parameterStartAddress; }
         set { _parameterStartAddress = value; }
      }

      public uint ParameterBackupStartAddress
      {
         get { return _parameterBackupStartAddress; }
         set { _parameterBackupStartAddress = value; }
      }

      public uint ParameterMaxSize
      {
         get { return _parameterMaxSize; }
         set { _parameterMaxSize = value; }
      }

      public uint LogDataUpdateCycle
      {
         get { return _logDataUpdateCycle; }
         set { _logDataUpdateCycle = value; }
      }

      /// <summary>
      /// Returns an empty string rather than null until set, because the backing field is
      /// initialized where it is declared; assigning null stores null.
      /// </summary>
      public string LogDataPath
      {
         get { return _logDataPath; }
         set { _logDataPath = value; }
      }

      public string LogDataBaseFilename
      {
         get { return _logDataBaseFilename; }
         set { _logDataBaseFilename = value; }
      }

      public uint LogDataFileSwitchCycle
      {
         get { return _logDataFileSwitchCycle; }
         set { _logDataFileSwitchCycle = value; }
      }

      public uint SectorSize_CCMS
      {
         get { return _sectorSize_CCMS; }
         set { _sectorSize_CCMS = value; }
      }
      public uint ApplicationStartAddress_CCMS
      {
         get { return _applicationStartAddress_CCMS; }
         set { _applicationStartAddress_CCMS = value; }
      }
      public uint ParameterStartAddress_CCMS
      {
         get { return _parameterStartAddress_CCMS; }
         set { _parameterStartAddress_CCMS = value; }
      }
      public uint ParameterBackupStartAddress_CCMS
      {
         get { return _parameterBackupStartAddress_CCMS; }
         set { _parameterBackupStartAddress_CCMS = value; }
      }

      /// <summary>
      /// Declared after the properties that use them, which does not matter here, since field
      /// initializers run before any constructor body.
      /// </summary>
      private string _logDataPath = string.Empty;
      private string _logDataBaseFilename = string.Empty;
   }
}
