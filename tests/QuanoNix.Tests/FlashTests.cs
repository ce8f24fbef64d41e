/*
 * Drives the flash-writing methods of DeviceCommunicationHandler against a FakeUnit and checks the
 * erase and write commands it records, the progress it reports and the final result.
 * Flashing.Await attaches to the progress and finish events, starts the transfer and blocks until
 * WriteToFlashFinished fires. Each expected command string starts with a sector number; write
 * commands add an offset and a length. Files are split into blocks of at most 128 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Device;
using Xunit;

/// <summary>
/// Flash transfers run on a task and reboot the unit with a 5 s wait each time, so these are few
/// and spread over classes that run side by side.
/// </summary>
public static class Flashing
{
    public class Run
    {
        public bool Result;
        public double Max;
        public readonly List<double> Progress = new List<double>();
    }

    /// <summary>
    /// The handlers are attached before start(), so no event raised early is missed. The 60 second
    /// wait fails the test instead of hanging if the finish event never comes.
    /// </summary>
    public static Run Await(DeviceCommunicationHandler handler, Action start)
    {
        var run = new Run();
        var done = new ManualResetEventSlim();
        handler.MaxTransferProgressValueChanged += (sender, value) => run.Max = value;
        handler.CurrentTransferProgressValueChanged += (sender, value) => run.Progress.Add(value);
        handler.WriteToFlashFinished += (sender, result) => { run.Result = result; done.Set(); };
        start();
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        return run;
    }

    /// <summary>
    /// The file is filled with zeros, so only its length matters to the flash code.
    /// </summary>
    public static string File(int size)
    {
        var name = Path.GetTempFileName();
        System.IO.File.WriteAllBytes(name, new byte[size]);
        return name;
    }
}

public class ApplicationFlashTests
{
    [Fact]
    public void WriteApplicationToFlash_CcmErasesItsSectorsAndWritesBlockByBlock()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();

        // 300 bytes split into blocks of 128, 128 and 44 at offsets 0, 128 and 256, all written
        // after both erases.
        var run = Flashing.Await(handler, () => handler.WriteApplicationToFlash(Flashing.File(300), HardwareID.CCM));

        Assert.True(run.Result);
        Assert.Equal(new[] { "erase 128", "erase 128", "write 128 0 128", "write 128 128 128", "write 128 256 44" }, unit.Flash);
        Assert.Equal(6, run.Max);
        Assert.Equal(6, run.Progress.Last());
    }

    [Fact]
    public void WriteApplicationToFlash_CcmsWritesIntoTheErasedSector()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();

        // 200 bytes give one erase of sector 5, then blocks of 128 and 72.
        var run = Flashing.Await(handler, () => handler.WriteApplicationToFlash(Flashing.File(200), HardwareID.CCMS));

        Assert.True(run.Result);
        Assert.Equal(new[] { "erase 5", "write 5 0 128", "write 5 128 72" }, unit.Flash);
    }

    [Fact]
    public void FlashWrites_FailOnAFileTooLargeOrMissing()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();

        // Each call is refused before it touches the unit: an oversized application, an oversized
        // parameter file, a missing file, and an update whose parameter image is too large. The
        // empty Flash list shows that no erase ran.
        Assert.False(Flashing.Await(handler, () => handler.WriteApplicationToFlash(Flashing.File(0xA0000), HardwareID.CCM)).Result);
        Assert.False(Flashing.Await(handler, () => handler.WriteParamFileToFlash(Flashing.File(0x2000), HardwareID.CCMS)).Result);
        Assert.False(Flashing.Await(handler, () => handler.WriteApplicationToFlash("missing.bin", HardwareID.CCM)).Result);
        Assert.False(Flashing.Await(handler, () => handler.WriteUpdateToFlash(new byte[0x2000], new byte[100], new List<RestoreParam>(), true, HardwareID.CCMS)).Result);
        Assert.Empty(unit.Flash);
    }
}

public class ParameterFlashTests
{
    [Fact]
    public void WriteParamFileToFlash_CcmWritesTheImageAndItsBackup()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();

        // The 100-byte image fits in one write. It goes to sector 1008 and again to sector 1016 as
        // a backup, each after its own erase.
        var run = Flashing.Await(handler, () => handler.WriteParamFileToFlash(Flashing.File(100), HardwareID.CCM));

        Assert.True(run.Result);
        Assert.Equal(new[] { "erase 1008", "erase 1008", "write 1008 0 100", "erase 1016", "write 1016 0 100" }, unit.Flash);
        Assert.Equal(4, run.Max);
    }

    [Fact]
    public void WriteParamFileToFlash_CcmsErasesBothSectorsFirst()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();

        // Both parameter sectors, 11 and 10, are erased before either copy is written. Each copy
        // then goes out as a 128-byte and a 72-byte block.
        var run = Flashing.Await(handler, () => handler.WriteParamFileToFlash(Flashing.File(200), HardwareID.CCMS));

        Assert.True(run.Result);
        Assert.Equal(new[] { "erase 11", "erase 10", "write 11 0 128", "write 11 128 72", "write 10 0 128", "write 10 128 72" }, unit.Flash);
        Assert.Equal(8, run.Max);
        Assert.Equal(8, run.Progress.Last());
    }
}

public class UpdateFlashTests
{
    private static readonly List<RestoreParam> Restore = new List<RestoreParam>()
    {
        new RestoreParam() { Id = (int)ReadParams.TargetRuntime, DataType = "UInt32" },
        new RestoreParam() { Id = (int)ReadParams.Name, DataType = "Array", Size = 16 },
    };

    [Fact]
    public void WriteUpdateToFlash_KeepsTheSettingsOverTheNewImage()
    {
        var unit = FakeUnit.Ccms(5);
        var handler = unit.Connect();
        int reboots = 0;
        // The second reboot empties the fake's parameters, as if the settings were lost with the
        // new image. The TargetRuntime and Name values asserted below can then only be present
        // because the saved values were written back.
        unit.Rebooted = () => { if (++reboots == 2) unit.Params.Clear(); };

        var run = Flashing.Await(handler, () => handler.WriteUpdateToFlash(new byte[100], new byte[300], Restore, false, HardwareID.CCMS));

        Assert.True(run.Result);
        // The parameter image goes to sector 11 and its backup to sector 10 before the 300-byte
        // application is written to sector 5.
        Assert.Equal(new[] { "erase 11", "erase 11", "write 11 0 100", "erase 10", "write 10 0 100", "erase 5", "write 5 0 128", "write 5 128 128", "write 5 256 44" }, unit.Flash);
        Assert.Equal(15000, unit.Int(ReadParams.TargetRuntime));
        Assert.Equal("Line 1", System.Text.Encoding.ASCII.GetString(unit.Params[(int)ReadParams.Name]).TrimEnd('\0'));
        Assert.Equal(10, run.Max);
        Assert.Equal(0, run.Progress.Last());
    }

    [Fact]
    public void WriteUpdateToFlash_SysadminModeNeitherSavesNorRestores()
    {
        var unit = FakeUnit.Ccm();
        var handler = unit.Connect();

        // In sysadmin mode Written stays empty, so no parameter is written back. The parameter and
        // application images still go out in the same order as the separate writes.
        var run = Flashing.Await(handler, () => handler.WriteUpdateToFlash(new byte[100], new byte[100], Restore, true, HardwareID.CCM));

        Assert.True(run.Result);
        Assert.Equal(new[] { "erase 1008", "erase 1008", "write 1008 0 100", "erase 1016", "write 1016 0 100", "erase 128", "write 128 0 100" }, unit.Flash);
        Assert.Empty(unit.Written);
    }
}

public class LateConnectionEventFlashTests
{
    [Fact]
    public void WriteUpdateToFlash_SucceedsWhenTheConnectionEventComesLater()
    {
        var unit = FakeUnit.Ccms(5);
        var handler = unit.Connect();
        // LateEvents is set only after Connect has returned. The update must still succeed and
        // write back exactly the one listed parameter.
        unit.LateEvents = true;
        var restore = new List<RestoreParam>() { new RestoreParam() { Id = (int)ReadParams.TargetRuntime, DataType = "UInt32" } };

        var run = Flashing.Await(handler, () => handler.WriteUpdateToFlash(new byte[100], new byte[300], restore, false, HardwareID.CCMS));

        Assert.True(run.Result);
        Assert.Equal(new[] { (int)ReadParams.TargetRuntime }, unit.Written);
    }
}

public class EraseFailureFlashTests
{
    [Fact]
    public void CcmsFlashWrites_StopWhenASectorEraseFails()
    {
        var unit = FakeUnit.Ccms(5);
        var handler = unit.Connect();
        // FailSector stays set across calls, so both the update and the parameter write meet
        // failing sector 10. The application write then meets sector 5.
        unit.FailSector = 10;

        Assert.False(Flashing.Await(handler, () => handler.WriteUpdateToFlash(new byte[100], new byte[300], new List<RestoreParam>(), true, HardwareID.CCMS)).Result);
        Assert.False(Flashing.Await(handler, () => handler.WriteParamFileToFlash(Flashing.File(100), HardwareID.CCMS)).Result);
        unit.FailSector = 5;
        Assert.False(Flashing.Await(handler, () => handler.WriteApplicationToFlash(Flashing.File(100), HardwareID.CCMS)).Result);
        // No write may reach a sector whose erase failed; writes to other sectors, such as 11, are
        // not checked here.
        Assert.DoesNotContain(unit.Flash, entry => entry.StartsWith("write 10") || entry.StartsWith("write 5"));
    }
}
