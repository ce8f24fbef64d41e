/*
 * Checks how DeviceData reads, derives and writes unit values through a connected
 * DeviceCommunicationHandler over FakeUnit presets. It covers hardware detection from the firmware
 * prefix, protocol-gated parameters, actual values and wear history, service actions and
 * single-link measurements. Most tests first run UpdateParamData, because the hardware and
 * protocol it reads decide which parameters later reads and writes touch. Results are checked
 * against FakeUnit's stored bytes and its log of written indexes.
 */
using System;
using System.Linq;
using Device;
using Xunit;

public class DeviceDataTests
{
    private static DeviceData ParamsRead(DeviceCommunicationHandler handler)
    {
        // Asserting success here keeps a failed parameter read from showing up later as a
        // misleading value mismatch.
        var data = new DeviceData(null);
        Assert.True(data.UpdateParamData(handler));
        return data;
    }

    [Fact]
    public void UpdateParamData_ReadsACcmsUnit()
    {
        var unit = FakeUnit.Ccms(5);
        var data = ParamsRead(unit.Connect());

        Assert.Equal(HardwareID.CCMS, data.Hardware);
        // Every expected value comes from the FakeUnit.Ccms preset, built with protocol 5 so each
        // protocol-gated value is read.
        Assert.Equal("CCM010 01.05.00", data.FirmwareVersion);
        Assert.Equal("100200300", data.TypeLabel.PN);
        Assert.Equal("0105", data.TypeLabel.VER);
        Assert.Equal("T1", data.TypeLabel.TRIC);
        Assert.Equal(2, data.LinTableIndex);
        Assert.Equal("XYZ 100", data.ChainCaption);
        Assert.Equal(15000u, data.TargetRuntime);
        Assert.Equal(50.0, data.PartitionMm);
        Assert.True(data.ParamDataAvail);
    }

    [Fact]
    public void UpdateParamData_ReadsACcmUnitWithItsOwnTypeLabelAndNoCcmsValues()
    {
        var unit = FakeUnit.Ccm();
        var data = ParamsRead(unit.Connect());

        Assert.Equal(HardwareID.CCM, data.Hardware);
        Assert.Equal("100200300", data.TypeLabel.PN);
        Assert.Equal("T1", data.TypeLabel.TRIC);
        // The CCM label has no VER field, and LinTableIndex stays 0 although the unit holds 2, so
        // that value is not read from CCM hardware.
        Assert.Equal("", data.TypeLabel.VER);
        Assert.Equal(0, data.LinTableIndex);
    }

    [Theory]
    [InlineData("CCM010 01.05.00", HardwareID.CCMS)]
    [InlineData("CCM001 01.02.00", HardwareID.CCM)]
    [InlineData("XYZ999 01.00.00", HardwareID.Undefined)]
    public void UpdateParamData_TakesTheHardwareFromTheFirmwarePrefix(string version, HardwareID hardware)
    {
        // Only the version text changes; the rest of the CCMS preset stays.
        var unit = FakeUnit.Ccms(5).Set(ReadParams.Version, new CCMFirmwareVersion() { Version = version });
        Assert.Equal(hardware, ParamsRead(unit.Connect()).Hardware);
    }

    [Theory]
    [InlineData(3, "", 0, 0)]
    [InlineData(4, "Line 1", 3, 0)]
    [InlineData(5, "Line 1", 3, 5)]
    public void UpdateParamData_ReadsNameAndHysteresisFromProtocol4AndHallValuesFrom5(byte protocol, string name, int hystereseAccel, int hallMinMaxCount)
    {
        var unit = FakeUnit.Ccms(protocol);
        var data = ParamsRead(unit.Connect());

        // Protocol 3 leaves the name unread, so null is compared as empty; 4 adds the name and
        // HystereseAccel 3; 5 adds HallMinMaxCount 5.
        Assert.Equal(name, data.CcmName ?? "");
        Assert.Equal(hystereseAccel, data.HystereseAccel);
        Assert.Equal(hallMinMaxCount, data.HallMinMaxCount);
    }

    [Fact]
    public void UpdateParamData_FailsOnAVersionTextShorterThanSixCharacters()
    {
        // "CCM01" has five characters, one fewer than the six the test name requires.
        var unit = FakeUnit.Ccms(5).Set(ReadParams.Version, new CCMFirmwareVersion() { Version = "CCM01" });
        var data = new DeviceData(null);

        Assert.False(data.UpdateParamData(unit.Connect()));
        Assert.False(data.ParamDataAvail);
    }

    [Fact]
    public void UpdateActualValuesData_Step0ReadsTheValuesAndChainLengths()
    {
        var unit = FakeUnit.Ccms(5)
            .Set(ReadParams.OperatingHours, 123456u)
            .Set(ReadParams.NumberOfChainLinks, (short)100)
            .Set(ReadParams.SingleLinkPos, (ushort)40)
            .Set(ReadParams.LengthAlternationRate, 1.2f)
            .Set(ReadParams.HallMaxVoltage, (short)1720)
            .Set(ReadParams.ScaleLimit, 3f);
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        Assert.True(data.UpdateActualValuesData(handler));

        Assert.Equal(123456u, data.OperatingHours);
        // 1.2f widened to double is not exactly 1.2, hence the five-digit precision.
        Assert.Equal(1.2, data.CurrentWear, 5);
        // The lengths agree with 100 links × 50 mm PartitionMm = 5.0 m, stretched by 1.2 % to 5.0
        // × 1.012 = 5.06 m, and a position of 40 × 0.05 m × 1.012 = 2.024 m.
        Assert.Equal(5.0, data.NominalLengthChain, 5);
        Assert.Equal(5.06, data.ActualLengthChain, 5);
        Assert.Equal(2.024, data.SingleLinkPos_m, 5);
        Assert.Equal(1720, data.HallMaxVoltage);
        Assert.Equal(3.0, data.ScaleLimit);
        Assert.True(data.DataAvail);
    }

    [Theory]
    [InlineData(9, 10, 10, 10)]
    [InlineData(10, 9, 10, 20)]
    [InlineData(10, 10, 3, 24)]
    public void UpdateActualValuesData_ReadsAWearPartOnlyWhileThePreviousOneIsFull(int part0, int part1, int part2, int points)
    {
        // Builds ten uint entries whose first count are (hours + i × 100) × 10 and the rest 0;
        // with count 9 and hours 100: 1000, 2000 … 9000, 0.
        Func<int, double, byte[]> part = (count, hours) =>
            Enumerable.Range(0, 10).SelectMany(i => BitConverter.GetBytes(i < count ? (uint)(hours + i * 100) * 10 : 0u)).ToArray();
        var unit = FakeUnit.Ccms(5)
            .Set(ReadParams.WearData, part(part0, 100))
            .Set(ReadParams.WearData1, part(part1, 2000))
            .Set(ReadParams.WearData2, part(part2, 4000));
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        data.UpdateActualValuesData(handler);

        // A leading (0, 0.0) point plus the non-zero entries read: 1 + 9 = 10 stops after part 0,
        // 1 + 10 + 9 = 20 stops after part 1, 1 + 10 + 10 + 3 = 24 reads all three.
        Assert.Equal(points, data.WearData.Count);
        Assert.Equal(Tuple.Create(0u, 0.0), data.WearData[0]);
        Assert.Equal(100u, data.WearData[1].Item1);
        Assert.Equal(0.1, data.WearData[1].Item2, 5);
        if (points > 10)
        {
            // Index 11 is the first entry of part 1, after the leading point and the ten entries
            // of part 0.
            Assert.Equal(2000u, data.WearData[11].Item1);
            Assert.Equal(1.1, data.WearData[11].Item2, 5);
        }
    }

    [Fact]
    public void UpdateActualValuesData_Step3ReadsTheModuleStatesAndFlagsOnlyAChange()
    {
        var states = new uint[14];
        // Fourteen little-endian uints; only module 3 is non-zero.
        states[3] = 4;
        var unit = FakeUnit.Ccms(5).Set(ReadParams.Modules, states.SelectMany(BitConverter.GetBytes).ToArray());
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        // Four calls so the sequence reaches step 3, which reads the module states; each step must
        // succeed.
        for (int step = 0; step < 4; step++)
            Assert.True(data.UpdateActualValuesData(handler));

        Assert.Equal(4u, data.ModuleStates[3]);
        Assert.True(data.ModuleStatesChanged);

        data.ModuleStatesChanged = false;
        // Further calls see the same states, so the flag, cleared by hand, must stay false.
        for (int step = 0; step < 5; step++)
            data.UpdateActualValuesData(handler);
        Assert.False(data.ModuleStatesChanged);
    }

    [Fact]
    public void UpdateActualValuesData_FailsWhenAReadFails()
    {
        var unit = FakeUnit.Ccms(5);
        var handler = unit.Connect();
        var data = ParamsRead(handler);
        // Set beforehand so the assert below shows that the failed update clears it.
        data.DataAvail = true;

        unit.Fail = true;

        Assert.False(data.UpdateActualValuesData(handler));
        Assert.False(data.DataAvail);
    }

    [Fact]
    public void WriteParamData_WritesTheCcmsValuesOnlyToACcmsUnitUnderTheProtocolGates()
    {
        var ccms = FakeUnit.Ccms(4);
        var ccmsHandler = ccms.Connect();
        var ccmsData = ParamsRead(ccmsHandler);
        ccmsData.NumberOfChainElements = 77;
        Assert.True(ccmsData.WriteParamData(ccmsHandler));

        // With protocol 4, the element count goes out as written, the chain type is padded with
        // spaces to ten characters, and HystereseHAL is written while HallHysterese is not.
        Assert.Equal(77, ccms.Int(WriteParams.NumberOfChainElements));
        Assert.Equal("XYZ 100   ", System.Text.Encoding.ASCII.GetString(ccms.Params[(int)WriteParams.ChainType]));
        Assert.Contains((int)WriteParams.LinTableIndex, ccms.Written);
        Assert.Contains((int)WriteParams.HystereseHAL, ccms.Written);
        Assert.DoesNotContain((int)WriteParams.HallHysterese, ccms.Written);

        var ccm = FakeUnit.Ccm();
        var ccmHandler = ccm.Connect();
        Assert.True(ParamsRead(ccmHandler).WriteParamData(ccmHandler));
        // A CCM unit still gets PartitionMm but not the LinTableIndex.
        Assert.Contains((int)WriteParams.PartitionMm, ccm.Written);
        Assert.DoesNotContain((int)WriteParams.LinTableIndex, ccm.Written);
    }

    [Theory]
    [InlineData(true, 72)]
    [InlineData(false, 65)]
    public void WriteTypeLabelData_WritesTheLabelOfTheHardwareReadsItBackAndClearsTheInputs(bool ccms, int size)
    {
        var unit = ccms ? FakeUnit.Ccms(5) : FakeUnit.Ccm();
        var handler = unit.Connect();
        var data = ParamsRead(handler);
        data.TypeLabelInput.SN = "SN-NEW";
        data.TypeLabelInput.PN = "555";

        Assert.True(data.WriteTypeLabelData(handler));

        // Byte size of the hardware's label: 72 for CCMS, 65 for the shorter CCM label.
        Assert.Equal(size, unit.Params[(int)WriteParams.TypeLabel].Length);
        Assert.Equal("SN-NEW", data.TypeLabel.SN);
        Assert.Equal("555", data.TypeLabel.PN);
        // After the write the label is read back from the unit and the input fields are emptied.
        Assert.Equal("", data.TypeLabelInput.SN);
    }

    [Fact]
    public void ServiceCommands_SendTheirActionCodes()
    {
        var unit = FakeUnit.Ccms(5);
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        Assert.True(data.Calibrate(handler));
        // Action codes written to SetAction: Calibrate 3, CreateLinearTable 10, ProgramLinearTable
        // 11, UsbCommand the given 7, ResetError 4; each call overwrites the previous code.
        Assert.Equal(3, unit.Int(WriteParams.SetAction));
        Assert.True(data.CreateLinearTable(handler));
        Assert.Equal(10, unit.Int(WriteParams.SetAction));
        // On CCMS, CreateLinearTable also writes table index 3, although the preset held 2.
        Assert.Equal(3, unit.Int(WriteParams.LinTableIndex));
        Assert.True(data.ProgramLinearTable(handler));
        Assert.Equal(11, unit.Int(WriteParams.SetAction));
        Assert.True(data.UsbCommand(handler, 7, "Line 1"));
        Assert.Equal(7, unit.Int(WriteParams.SetAction));
        Assert.True(data.ResetError(handler));
        Assert.Equal(4, unit.Int(WriteParams.SetAction));

        var ccm = FakeUnit.Ccm();
        var ccmHandler = ccm.Connect();
        Assert.True(ParamsRead(ccmHandler).CreateLinearTable(ccmHandler));
        Assert.DoesNotContain((int)WriteParams.LinTableIndex, ccm.Written);
    }

    [Theory]
    [InlineData(2, false, false, false)]
    [InlineData(3, false, false, true)]
    [InlineData(4, true, false, true)]
    [InlineData(5, true, true, true)]
    public void StartNewChain_WritesTheSettingsOfTheProtocolThenTheAction(byte protocol, bool name, bool hallCount, bool logTime)
    {
        var unit = FakeUnit.Ccms(protocol);
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        Assert.True(data.StartNewChain(handler, 20000, 2.5, 3.5, 12, "Line 2", 60, 6));

        // Protocol gates: log time from 3, name and HystereseHAL from 4, HallMinMaxCount from 5;
        // SetAction 2 is written last, after the settings.
        Assert.Equal(name, unit.Written.Contains((int)WriteParams.Name));
        Assert.Equal(name, unit.Written.Contains((int)WriteParams.HystereseHAL));
        Assert.Equal(hallCount, unit.Written.Contains((int)WriteParams.HallMinMaxCount));
        Assert.Equal(logTime, unit.Written.Contains((int)WriteParams.LogTimeElongation));
        Assert.Equal(3.5f, BitConverter.ToSingle(unit.Params[(int)WriteParams.ScaleLimit], 0));
        Assert.Equal((int)WriteParams.SetAction, unit.Written.Last());
        Assert.Equal(2, unit.Int(WriteParams.SetAction));
        // CcmName changes only when the name was written, at protocol 4 or above.
        Assert.Equal(name ? "Line 2" : null, data.CcmName);
        Assert.Equal(20000u, data.TargetRuntime);
    }

    [Fact]
    public void Writes_ReturnFalseWhenNotConnected()
    {
        var unit = FakeUnit.Ccms(5);
        // The handler is never opened, so each call must refuse before writing anything.
        var handler = new DeviceCommunicationHandler(new ConfigurationDataStore(), unit);
        var data = new DeviceData(null) { Hardware = HardwareID.CCMS, ChainCaption = "A" };

        Assert.False(data.WriteParamData(handler));
        Assert.False(data.WriteTypeLabelData(handler));
        Assert.False(data.Calibrate(handler));
        Assert.False(data.CreateLinearTable(handler));
        Assert.False(data.ProgramLinearTable(handler));
        Assert.False(data.UsbCommand(handler, 2, ""));
        Assert.False(data.ResetError(handler));
        Assert.False(data.StartNewChain(handler, 1, 1, 1, 1, "", 1, 1));
        Assert.False(data.ReadSingleLinkData(handler));
        Assert.Empty(unit.Written);
    }

    [Fact]
    public void ReadSingleLinkData_ReadsEveryBlockInThousandthsWithMinimumAndMaximum()
    {
        // i × 7 mod 500 − 250 stays between −250 and 249, so 420 at index 250 becomes the maximum;
        // index 0 gives −250, the minimum.
        var values = Enumerable.Range(0, 300).Select(i => (short)(i * 7 % 500 - 250)).ToArray();
        values[250] = 420;
        // The 256-byte block size matches 128 two-byte values per block, so 300 values fill
        // parameters 2001 to 2003 with 128, 128 and 44 values.
        var unit = FakeUnit.Ccms(5).Set(2000, new CCMSingleLinkHeader() { SizeChains = 1, SizeBytes = 300, BlockSize = 256 });
        for (int block = 0; block < 3; block++)
            unit.Set(2001 + block, values.Skip(block * 128).Take(128).SelectMany(BitConverter.GetBytes).ToArray());
        var handler = unit.Connect();
        var data = ParamsRead(handler);

        Assert.True(data.ReadSingleLinkData(handler));

        Assert.Equal(300, data.SingleLinkData.Count);
        // Raw values are thousandths: −250 becomes −0.25 and 420 becomes 0.42.
        Assert.Equal(-0.25, data.SingleLinkData[0], 5);
        Assert.Equal(0.42, data.SingleLinkData[250], 5);
        Assert.Equal(0.42, data.SingleLinkMaxValue, 5);
        Assert.Equal(values.Min() / 1000.0, data.SingleLinkMinValue, 5);
    }
}
