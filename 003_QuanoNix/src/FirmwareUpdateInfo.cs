/*
 * Describes the update rules for one hardware ID: the product numbers it allows, the old firmware
 * versions that may be updated, and the parameters to restore. XmlSerializer stores it as XML.
 * Save writes this object to a file, and either Load overload reads it back from a path or an open
 * stream. XmlSerializer fills only public read/write properties, so these setters must stay.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Windows;

using Device;
#pragma warning disable 0168

namespace QuanoNix
{
    [Serializable]
    public class FirmwareUpdateInfo
    {
        /// <summary>
        /// 硬體參數
        /// </summary>
        public HardwareID HardwareID { get; set; }

        /// <summary>
        /// 可使用的產品料號淸單
        /// </summary>
        public List<string> ProductNoList { get; set; }

        /// <summary>
        /// 可更新Firmware的舊版本清單
        /// </summary>
        public List<string> UpdatableVersions { get; set; }

        /// <summary>
        /// 還原參數表
        /// </summary>
        public List<RestoreParam> RestoreParams { get; set; }

        #region 結構相關

        /// <summary>
        /// 將檔案另存新檔
        /// </summary>
        public void Save(string FileName)
        {
            using (StreamWriter sw = new StreamWriter(FileName))
            {
                // GetType() uses the runtime type, so a subclass is written with its own members.
                XmlSerializer x = new XmlSerializer(GetType());
                x.Serialize(sw, this);
                sw.Flush();
            }
        }

        /// <summary>
        /// 從檔案載入
        /// </summary>
        public static FirmwareUpdateInfo Load(string FileName)
        {
            using (FileStream fs = File.OpenRead(FileName))
            {
                XmlSerializer x = new XmlSerializer(typeof(FirmwareUpdateInfo));
                // Malformed XML throws InvalidOperationException; as yields null if the result is
                // another type.
                return x.Deserialize(fs) as FirmwareUpdateInfo;
            }
        }

        /// <summary>
        /// Reads from the stream's current position and leaves the stream open for the caller.
        /// </summary>
        public static FirmwareUpdateInfo Load(Stream inputStream)
        {
            XmlSerializer x = new XmlSerializer(typeof(FirmwareUpdateInfo));
            return x.Deserialize(inputStream) as FirmwareUpdateInfo;
        }
        #endregion
    }
}
