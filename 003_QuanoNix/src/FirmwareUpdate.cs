/*
 * Reads a firmware package made of an outer zip that holds a checksum file and an inner zip; the
 * inner zip's entries supply the parameter image, the firmware image and the update description.
 * LoadFirmwareUpdate resets the stored results and fills them while walking both archives. It
 * marks the package valid only when the MD5 of the inner zip's bytes matches the checksum file and
 * all three parts were found. The UpdateAllowed methods then check a device's product number and
 * firmware version against the loaded description, so they need a prior successful load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using Device;

namespace QuanoNix
{
    public class FirmwareUpdate
    {
        private bool _firmwareValid;
        public FirmwareUpdateInfo _updateInfo;
        public byte[] _firmwareBin, _parameterBin;
        #region Properties

        public bool FirmwareValid => _firmwareValid;

        public FirmwareUpdateInfo UpdateInfo => _updateInfo;

        public byte[] FirmwareBin => _firmwareBin;

        public byte[] ParameterBin => _parameterBin;

        #endregion Properties

        public void Test()
        {
            SaveTest();
            LoadTest();
        }

        private void SaveTest()
        {
            FirmwareUpdateInfo updateInfo = new FirmwareUpdateInfo();
            updateInfo.ProductNoList = new List<string>();
            updateInfo.ProductNoList.Add("12345657");
            updateInfo.ProductNoList.Add("2222222");
            updateInfo.RestoreParams = new List<RestoreParam>();
            updateInfo.RestoreParams.Add(new RestoreParam() {Id = 1, DataType = "Int32"});
            updateInfo.RestoreParams.Add(new RestoreParam() {Id = 5, DataType = "String"});
            updateInfo.RestoreParams.Add(new RestoreParam() { Id = 6, DataType = "Array", Size = 32 });
            updateInfo.RestoreParams.Add(new RestoreParam() { Id = 7, DataType = "Uint16" });
            updateInfo.UpdatableVersions = new List<string>();
            updateInfo.UpdatableVersions.Add("V00000100");
            updateInfo.UpdatableVersions.Add("V00000101");
            updateInfo.UpdatableVersions.Add("V000002xx");

            // Writes to a fixed path, then keeps the sample as the current update description.
            updateInfo.Save("d:\\Data\\SelratroFirmwareUpdateInfo.xml");
            _updateInfo = updateInfo;
        }

        private void LoadTest()
        {
            // The loaded result is discarded, so this only shows whether loading throws.
            FirmwareUpdateInfo.Load("d:\\Data\\SelratroFirmwareUpdateInfo.xml");
        }


        public bool LoadFirmwareUpdate(string firmwareZipFile)
        {
            string password = null;
            byte[] md5Bytes = null;
            byte[] data = null;
            ZipFile zipFile = null;
            // Clears results from an earlier call, so data from a previous package can't be
            // reported as part of this one.
            InitProperties();

            try
            {
                FileStream fs = File.OpenRead(firmwareZipFile);
                zipFile = new ZipFile(fs);

                if (!String.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }

                foreach (ZipEntry entry in zipFile)
                {
                    if (entry.IsFile)
                    {
                        // Entry names are matched exactly and case-sensitively, and any other
                        // entry is ignored.
                        switch (entry.Name)
                        {
                            case "UpdateFiles.md5":
                                using (Stream strm = zipFile.GetInputStream(entry))
                                using (StreamReader reader = new StreamReader(strm))
                                {
                                    // The checksum text is taken up to the first space and parsed
                                    // as hex, e.g. "0aff UpdateFiles.zip" gives the bytes 0x0A,
                                    // 0xFF. With no space, IndexOf returns -1, Substring throws,
                                    // and the catch marks the package invalid.
                                    string md5 = reader.ReadToEnd();
                                    int pos = md5.IndexOf(' ');
                                    md5 = md5.Substring(0, pos);
                                    md5Bytes = HexStringToByteArray(md5);
                                }
                                break;
                            case "UpdateFiles.zip":
                                byte[] buffer = new byte[4096];
                                using (Stream strm = zipFile.GetInputStream(entry))
                                using (MemoryStream ms2 = new MemoryStream())
                                {
                                    StreamUtils.Copy(strm, ms2, buffer);
                                    // The raw inner-zip bytes are kept for the MD5 check. The same
                                    // stream is rewound so that UnzipInnerZip reads it from the
                                    // start rather than from the end where the copy left it.
                                    data = ms2.ToArray();
                                    ms2.Position = 0;
                                    UnzipInnerZip(ms2);
                                }
                                break;
                        }
                    }
                }

                // A missing checksum entry or a missing inner zip makes CheckMd5 return false.
                _firmwareValid = CheckMd5(md5Bytes, data) &&
                                  _parameterBin != null && _firmwareBin != null && _updateInfo != null;
            }
            catch (Exception)
            {
                // Any failure, such as a bad archive or malformed checksum text, yields false
                // instead of an exception.
                _firmwareValid = false;
            }
            finally
            {
                // The archive owns the file stream, so closing it releases the file too.
                if (zipFile != null)
                    zipFile.Close();
            }
            return _firmwareValid;
        }

        /// <summary>
        /// Walks the inner zip in order and picks entries by case-insensitive name prefix. If
        /// several entries match the same prefix, the last one read wins.
        /// </summary>
        private void UnzipInnerZip(MemoryStream ms)
        {
            byte[] buffer;
            ZipInputStream zipIn = new ZipInputStream(ms);
            ZipEntry entry = zipIn.GetNextEntry();
            while (entry != null)
            {
                if (entry.IsFile)
                {
                    // Ccmpf.bin
                    if (entry.Name.ToLower().StartsWith("updatefiles/ccmpf"))
                    {
                        buffer = new byte[4096];
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            StreamUtils.Copy(zipIn, ms2, buffer);
                            _parameterBin = ms2.ToArray();
                        }
                    }
                    // Ccm.bin
                    else if (entry.Name.ToLower().StartsWith("updatefiles/ccm"))
                    {
                        buffer = new byte[4096];
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            StreamUtils.Copy(zipIn, ms2, buffer);
                            _firmwareBin = ms2.ToArray();
                        }
                    }
                    // SelratroFirmwareUpdateInfo.xml
                    else if (entry.Name.ToLower().StartsWith("updatefiles/iwisfirmwareupdateinfo"))
                    {
                        buffer = new byte[4096];
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            StreamUtils.Copy(zipIn, ms2, buffer);
                            // Rewinds after copying so that Load reads the description from its
                            // first byte.
                            ms2.Position = 0;
                            _updateInfo = FirmwareUpdateInfo.Load(ms2);
                        }
                    }
                }
                entry = zipIn.GetNextEntry();
            }
        }

        private bool CheckMd5(byte[] md5Bytes, byte[] data)
        {
            // If either part is missing, the check counts as a mismatch.
            if (md5Bytes == null || data == null)
                return false;

            MD5 crypt = MD5.Create();
            byte[] hash = crypt.ComputeHash(data);

            return ByteArrayCompare(md5Bytes, hash);
        }

        /// <summary>
        /// Converts each pair of hex digits into one byte, e.g. "1f3a" becomes 0x1F, 0x3A. An odd
        /// length makes the final Substring throw, and a non-hex digit makes Convert.ToByte throw.
        /// </summary>
        private byte[] HexStringToByteArray(string hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Compares byte by byte; arrays of different lengths never match.
        /// </summary>
        private bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

        private void InitProperties()
        {
            _firmwareValid = false;
            _parameterBin = null;
            _firmwareBin = null;
            _updateInfo = null;
        }

        public bool UpdateAllowedForFirmwareVersion(string firmwareVersion)
        {
            bool bUpdateAllowed = false;
            // Strips any prefix in front of the dotted version. With a space, it keeps the text
            // after the first space; with no space, it drops the first seven characters. For
            // example, "XX 01.02.03" and "ABCDEFG01.02.03" both become "01.02.03".
            firmwareVersion = firmwareVersion.Trim();

            int nPos = firmwareVersion.IndexOf(' ');
            if (nPos > 0)
            {
                firmwareVersion = firmwareVersion.Substring(nPos + 1);
            }
            else if (firmwareVersion.Length > 7)
            {
                firmwareVersion = firmwareVersion.Substring(7);
            }

            // Fields are compared as strings, so the device version needs two-digit fields such as
            // "01" rather than "1".
            string[] fwVers = firmwareVersion.Split('.');

            // The result is reset for each allowed entry, and the loop breaks on the first match.
            // The method therefore returns true if any entry matches, and false when the list is
            // empty.
            foreach (var updatableVersion in UpdateInfo.UpdatableVersions)
            {
                string strVer = updatableVersion;
                bUpdateAllowed = false;

                // strip the 'V' out of the string
                if (strVer.StartsWith("V"))
                {
                    strVer = strVer.Remove(0, 1);
                }

                // exampe: "V000002xx"
                try
                {
                    // The first six characters after the optional V form three two-character
                    // fields. Each field must equal the version field at the same position, or it
                    // accepts any value when it is "xx"; e.g. "V00000100" accepts "00.00.01".
                    // Trimming the zeros and padding back to two characters leaves each field
                    // unchanged, and characters after the sixth are not read.
                    String v1 = strVer.Substring(0, 2);
                    v1 = v1.TrimStart('0');
                    while (v1.Length < 2)
                        v1 = "0" + v1;

                    if (v1.Equals("xx") || v1.Equals(fwVers[0]))
                    {
                        String v2 = strVer.Substring(2, 2);
                        v2 = v2.TrimStart('0');
                        while (v2.Length < 2)
                            v2 = "0" + v2;
                        if (v2.Equals("xx") || v2.Equals(fwVers[1]))
                        {
                            String v3 = strVer.Substring(4, 2);
                            v3 = v3.TrimStart('0');
                            while (v3.Length < 2)
                                v3 = "0" + v3;
                            if (v3.Equals("xx") || v3.Equals(fwVers[2]))
                            {
                                bUpdateAllowed = true;
                                // Update is ok
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // An allowed entry shorter than six characters, or a device version with too
                    // few dot fields, throws here and counts as no match.
                    continue;
                }
            }
            return bUpdateAllowed;
        }

        public bool UpdateAllowedForProductNo(string productNo)
        {
            // Only the argument is trimmed. A list entry must equal it exactly, including case.
            string productNumber = productNo.Trim();
            foreach (var pNo in UpdateInfo.ProductNoList)
            {
                if (productNumber.Equals(pNo))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
