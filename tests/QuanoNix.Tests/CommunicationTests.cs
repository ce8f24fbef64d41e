/*
 * Exercises DeviceCommunicationHandler against the in-memory FakeUnit: opening and closing with
 * the forwarded connection event, typed parameter writes and reads by ID with their refusals, and
 * the raw sample-data exchange. The last test calls DRALEVOComExtenderWrapper directly instead,
 * pointing it at a unit file through an environment variable and reading typed values back.
 */
using System;
using System.IO;
using System.Linq;
using Device;
using Xunit;

public class CommunicationTests
{
    [Fact]
    public void Connection_OpensAndClosesAndForwardsTheState()
    {
        var unit = new FakeUnit();
        var handler = new DeviceCommunicationHandler(new ConfigurationDataStore(), unit);
        bool? state = null;
        // Holds the last state the event delivered; starting at null lets the asserts show that
        // each call raised it.
        handler.ConnectionStateChanged += (sender, newState) => state = newState;

        handler.OpenConnection();
        Assert.True(handler.IsConnected);
        Assert.Equal(true, state);

        handler.CloseConnection();
        Assert.False(handler.IsConnected);
        Assert.Equal(false, state);
    }

    [Fact]
    public void Connection_ThrowsWhenTheDriverCannotOpen()
    {
        var unit = new FakeUnit();
        // Opening the unit first makes the handler's own OpenDevice return a nonzero code;
        // Assert.Throws demands exactly System.Exception, not a subclass.
        unit.OpenDevice();
        var handler = new DeviceCommunicationHandler(new ConfigurationDataStore(), unit);

        Assert.Throws<Exception>(() => handler.OpenConnection());
    }

    [Theory]
    [InlineData("Int8", "-5")]
    [InlineData("UInt8", "200")]
    [InlineData("Int16", "-300")]
    [InlineData("UInt16", "60000")]
    [InlineData("Int32", "-70000")]
    [InlineData("UInt32", "4000000000")]
    [InlineData("Float", "1.5")]
    [InlineData("Double", "2.25")]
    [InlineData("String", "abc")]
    [InlineData("Array", "AQID")]
    public void ParameterByID_WritesAndReadsEachType(string type, string value)
    {
        var handler = new FakeUnit().Connect();
        string read;

        // Index 300 is unset in a fresh unit, so the read can only return what the write just
        // stored, formatted back to the same text.
        Assert.True(handler.WriteParameterByID(300, type, value));
        Assert.True(handler.ReadParameterByID(300, type, 3, out read));
        Assert.Equal(value, read);
    }

    [Fact]
    public void ParameterByID_RefusesBadValuesTypesAndFailedReads()
    {
        var unit = new FakeUnit();
        var handler = unit.Connect();
        string read;

        // 300 exceeds the UInt8 range of 0 to 255, "abc" does not parse as Int16, and Bool is a
        // type the handler refuses.
        Assert.False(handler.WriteParameterByID(300, "UInt8", "300"));
        Assert.False(handler.WriteParameterByID(300, "Int16", "abc"));
        Assert.False(handler.WriteParameterByID(300, "Bool", "1"));
        Assert.False(handler.ReadParameterByID(300, "Bool", 0, out read));
        Assert.False(handler.ReadParameterByID(300, null, 0, out read));
        unit.Fail = true;
        Assert.False(handler.ReadParameterByID(300, "UInt32", 0, out read));
        // Fail was set only after the writes, so an empty log shows the refused writes never
        // reached the unit.
        Assert.Empty(unit.Written);
    }

    [Fact]
    public void ReadSampleData_ReturnsTheItemsTheUnitAnswers()
    {
        var answer = new CCMReadSampleDataRequest();
        answer.SampleData.Add(new CCMSampleDataItem() { Count = 1, ValueTp = 10, ValueTb = 20, ValueTc = 30 });
        answer.SampleData.Add(new CCMSampleDataItem() { Count = 2, ValueTp = 11, ValueTb = 21, ValueTc = 31 });
        byte[] bytes;
        // The answer is serialized from the same structure the handler parses, and FakeUnit copies
        // these bytes into its raw buffer.
        answer.ConvertToByteArray(out bytes);
        var unit = new FakeUnit() { RawAnswer = bytes };

        // A handler whose connection was never opened returns null.
        Assert.Null(new DeviceCommunicationHandler(new ConfigurationDataStore(), unit).ReadSampleData());

        var items = unit.Connect().ReadSampleData();
        Assert.Equal(new uint[] { 1, 2 }, items.Select(item => item.Count));
        Assert.Equal(31u, items[1].ValueTc);
    }

    /// <summary>
    /// The wrapper's declarations against the unit's library (its stand-in here), seeded from a
    /// unit file written as the README says.
    /// </summary>
    [Fact]
    public void Wrapper_ReadsTheUnitFileAndWhatIsWritten()
    {
        var file = Path.GetTempFileName();
        // One parameter per line as index, type and value, with # starting a comment; 0x10000 is
        // hexadecimal and reads back as 65536.
        File.WriteAllText(file, "# unit\n1 array 43434d303130203031   # version\n41 uint8 5\n63 int16 -12\n38 float 3.5\n9 uint32 0x10000\n7 string Line 1\n");
        Environment.SetEnvironmentVariable("DRALEVO_UNIT_FILE", file);
        var handle = DRALEVOComExtenderWrapper.CCM_OpenDevice(1);
        byte protocol;
        short offset;
        float scale;
        uint counter;
        var version = new byte[16];
        var text = new byte[256];

        Assert.Equal(0u, DRALEVOComExtenderWrapper.CCM_ReadParameterArray(handle, 1, version, 16));
        Assert.Equal("CCM010 01", System.Text.Encoding.ASCII.GetString(version).TrimEnd('\0'));
        DRALEVOComExtenderWrapper.CCM_ReadParameterUInt8(handle, 41, out protocol);
        DRALEVOComExtenderWrapper.CCM_ReadParameterInt16(handle, 63, out offset);
        DRALEVOComExtenderWrapper.CCM_ReadParameterFloat(handle, 38, out scale);
        DRALEVOComExtenderWrapper.CCM_ReadParameterUInt32(handle, 9, out counter);
        DRALEVOComExtenderWrapper.CCM_ReadParameterString(handle, 7, text);
        Assert.Equal(new object[] { (byte)5, (short)-12, 3.5f, 65536u, "Line 1" },
                     new object[] { protocol, offset, scale, counter, System.Text.Encoding.ASCII.GetString(text).TrimEnd('\0') });

        // Index 500 is not in the file, so reading -1.25 back shows the opened unit keeps what is
        // written.
        Assert.Equal(0u, DRALEVOComExtenderWrapper.CCM_WriteParameterDouble(handle, 500, -1.25));
        double back;
        DRALEVOComExtenderWrapper.CCM_ReadParameterDouble(handle, 500, out back);
        Assert.Equal(-1.25, back);
        DRALEVOComExtenderWrapper.CCM_CloseDevice(handle);
        File.Delete(file);
    }
}
