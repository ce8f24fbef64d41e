/*
 * Builds firmware packages in memory and checks that FirmwareUpdate loads them and decides which
 * units they apply to. Package writes an info file and zips it with two binaries into
 * UpdateFiles.zip. It then wraps that archive, together with an MD5 line, in an outer zip. The
 * load tests either read the binaries and info back or expect the package to be refused. The
 * version and product tests set _updateInfo directly, so they run without any package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Device;
using ICSharpCode.SharpZipLib.Zip;
using QuanoNix;
using Xunit;

public class FirmwareUpdateTests
{
    /// <summary>
    /// Each (name, bytes) pair becomes one entry. The stream is read only after the using block has
    /// disposed the ZipOutputStream, which writes the archive's closing records. ToArray still
    /// works on a closed MemoryStream.
    /// </summary>
    private static byte[] Zip(params Tuple<string, byte[]>[] entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipOutputStream(stream))
        {
            foreach (var entry in entries)
            {
                zip.PutNextEntry(new ZipEntry(entry.Item1));
                zip.Write(entry.Item2, 0, entry.Item2.Length);
            }
        }
        return stream.ToArray();
    }

    /// <summary>A package as the program reads it: UpdateFiles.zip and its MD5 in an outer zip.</summary>
    private static string Package(bool md5Matches)
    {
        var info = new FirmwareUpdateInfo()
        {
            HardwareID = HardwareID.CCMS,
            ProductNoList = new List<string>() { "100200300" },
            UpdatableVersions = new List<string>() { "V0105xx" },
            RestoreParams = new List<RestoreParam>() { new RestoreParam() { Id = 26, DataType = "UInt32" } },
        };
        var infoFile = Path.GetTempFileName();
        info.Save(infoFile);
        var inner = Zip(Tuple.Create("UpdateFiles/ccmpf.bin", new byte[] { 1, 2 }),
                        Tuple.Create("UpdateFiles/ccm.bin", new byte[] { 3, 4, 5 }),
                        Tuple.Create("UpdateFiles/iwisfirmwareupdateinfo.xml", File.ReadAllBytes(infoFile)));
        // With md5Matches false, the hash is taken over a single zero byte instead of the inner
        // zip, so the recorded checksum cannot match the archive.
        var md5 = MD5.Create().ComputeHash(md5Matches ? inner : new byte[1]);
        // The MD5 entry holds the lowercase hex digest, a space, and the name of the file it
        // covers.
        var md5Text = string.Concat(md5.Select(b => b.ToString("x2"))) + " UpdateFiles.zip";
        var package = Path.GetTempFileName();
        File.WriteAllBytes(package, Zip(Tuple.Create("UpdateFiles.md5", System.Text.Encoding.ASCII.GetBytes(md5Text)),
                                        Tuple.Create("UpdateFiles.zip", inner)));
        return package;
    }

    [Fact]
    public void LoadFirmwareUpdate_ReadsAValidPackage()
    {
        var update = new FirmwareUpdate();

        Assert.True(update.LoadFirmwareUpdate(Package(true)));

        Assert.Equal(new byte[] { 1, 2 }, update.ParameterBin);
        Assert.Equal(new byte[] { 3, 4, 5 }, update.FirmwareBin);
        Assert.Equal(HardwareID.CCMS, update.UpdateInfo.HardwareID);
        Assert.Equal("UInt32", update.UpdateInfo.RestoreParams[0].DataType);
    }

    [Fact]
    public void LoadFirmwareUpdate_RefusesAPackageWhoseMd5DoesNotMatchOrThatIsMissing()
    {
        var update = new FirmwareUpdate();

        Assert.False(update.LoadFirmwareUpdate(Package(false)));
        Assert.False(update.LoadFirmwareUpdate("missing.zip"));
        Assert.False(update.FirmwareValid);
    }

    [Theory]
    [InlineData("CCM010 01.05.00", "V010500", true)]
    [InlineData("CCM010 01.05.03", "V0105xx", true)]
    [InlineData("CCM010 01.07.00", "V01xxxx", true)]
    [InlineData("CCM010 01.06.00", "V0105xx", false)]
    [InlineData("CCM010 02.05.00", "V01xxxx", false)]
    [InlineData("CCM010 01.05.00", "V1", false)]
    public void UpdateAllowedForFirmwareVersion_ComparesEachPartOrItsWildcard(string firmware, string updatable, bool allowed)
    {
        // "V990000" comes first and matches none of the firmware strings, so each case is decided
        // by the second entry. Two-digit parts must match or be "xx": 01.05.03 passes V0105xx,
        // 01.06.00 fails it, and the short "V1" allows nothing.
        var update = new FirmwareUpdate() { _updateInfo = new FirmwareUpdateInfo() { UpdatableVersions = new List<string>() { "V990000", updatable } } };

        Assert.Equal(allowed, update.UpdateAllowedForFirmwareVersion(firmware));
    }

    [Fact]
    public void UpdateAllowedForProductNo_TakesOnlyListedNumbers()
    {
        var update = new FirmwareUpdate() { _updateInfo = new FirmwareUpdateInfo() { ProductNoList = new List<string>() { "100200300" } } };

        // The padded number still passes, so surrounding spaces are ignored before the comparison.
        Assert.True(update.UpdateAllowedForProductNo(" 100200300 "));
        Assert.False(update.UpdateAllowedForProductNo("100200301"));
    }
}
