/*
 * Checks the byte layouts of the device data structures. Each structure must read back the bytes
 * it writes, and headers must take exactly their own bytes from a shared reader. A few structures
 * also pad, cut, scale or check their fields. Structures feeds one instance of each type, with its
 * fields set, to the round-trip theory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Device;
using Xunit;

public class LayoutTests
{
    public static IEnumerable<object[]> Structures()
    {
        var sample = new CCMReadSampleDataRequest();
        sample.SampleData.Add(new CCMSampleDataItem() { Count = 1, ValueTp = 2, ValueTb = 3, ValueTc = 4 });
        yield return new object[] { new CCMFirmwareVersion() { Version = "CCM010 01.05.00" } };
        yield return new object[] { new CCMName() { Name = "Line 1" } };
        yield return new object[] { new CCMChainType() { ChainType = "XYZ 100" } };
        yield return new object[] { new CCMTypeLabel() { Model = "M", CPN = "C", PN = "P", SN = "S", PD = "D", TRIC = "T" } };
        yield return new object[] { new CCMTypeLabel2() { Model = "M", CPN = "C", PN = "P", SN = "S", PD = "D", VER = "V", TRIC = "T" } };
        yield return new object[] { new CCMLogHeader() { StartHeader = 0xA5A5A5A5, Size = 2, Next = 3, NextID = 4 } };
        yield return new object[] { new CCMLogHeaderElongation() { StartHeader = 1, Size = 2, Next = 3, NextID = 4, MaxSize = 100 } };
        yield return new object[] { new CCMLogItem() { ID = 1, OperatingHours = 2, OperatingHoursChain = 3, ModulID = 4, ModulError = 5 } };
        yield return new object[] { new CCMSingleLinkHeader() { StartHeader = 1, SizeChains = 2, SizeBytes = 3, BlockSize = 256 } };
        yield return new object[] { new CCMSampleDataItem() { Count = 1, ValueTp = 2, ValueTb = 3, ValueTc = 4 } };
        // sample holds one item and full holds sixteen, so the round trip is checked for both a
        // short and a full sample list.
        yield return new object[] { sample };
        var full = new CCMReadSampleDataRequest();
        for (int i = 0; i < 16; i++) full.SampleData.Add(new CCMSampleDataItem() { Count = (uint)i });
        yield return new object[] { full };
    }

    [Theory]
    [MemberData(nameof(Structures))]
    public void Structures_ReadBackWhatTheyWrite(CommonDataStructure written)
    {
        byte[] bytes, again;
        written.ConvertToByteArray(out bytes);
        // A fresh instance of the same runtime type is filled from the bytes. Any field that
        // either conversion leaves out then shows up as a difference on the second write.
        var read = (CommonDataStructure)Activator.CreateInstance(written.GetType());
        read.ConvertFromByteArray(bytes);
        read.ConvertToByteArray(out again);

        Assert.Equal(bytes, again);
        // Bytes past ArraySize() must be zero: the written array may be longer than the data, but
        // any padding must be blank.
        Assert.True(bytes.Skip(written.ArraySize()).All(b => b == 0));
    }

    [Fact]
    public void Headers_LeaveASharedReaderAtTheStructureAfterThem()
    {
        foreach (var header in new CommonDataStructure[] { new CCMSingleLinkHeader(), new CCMLogHeader(), new CCMLogHeaderElongation() })
        {
            byte[] bytes;
            header.ConvertToByteArray(out bytes);
            var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes.Concat(BitConverter.GetBytes(7u)).ToArray()));
            header.ConvertFromByteArray(reader);
            // The 7 appended after the header must be the next value read. This proves the header
            // read took exactly as many bytes as it wrote.
            Assert.Equal(7u, reader.ReadUInt32());
        }
    }

    [Fact]
    public void CCMChainType_PadsWithSpacesAndCutsAtTenCharacters()
    {
        byte[] bytes;
        new CCMChainType() { ChainType = "AB" }.ConvertToByteArray(out bytes);
        // Short names are padded with spaces to ten bytes, and longer ones are cut to ten, as the
        // read-back below shows.
        Assert.Equal("AB        ", Encoding.ASCII.GetString(bytes));

        new CCMChainType() { ChainType = "ABCDEFGHIJKL" }.ConvertToByteArray(out bytes);
        var read = new CCMChainType();
        read.ConvertFromByteArray(bytes);
        Assert.Equal("ABCDEFGHIJ", read.ChainType);
    }

    [Fact]
    public void CCMWearDataPart_SkipsZerosAndKeepsEachValuesPosition()
    {
        var values = new uint[10];
        values[1] = 25;
        values[3] = 409;
        var part = new CCMWearDataPart(1);

        part.ConvertFromByteArray(values.SelectMany(BitConverter.GetBytes).ToArray());

        // The values 25 and 409 in slots 1 and 3 become two points, and the zero slots give none.
        // Writing back yields 20 and 400 in the same slots, so only what the points hold survives
        // the round trip.
        Assert.Equal(new uint[] { 2, 40 }, part.WearData.Select(point => point.Item1));
        Assert.Equal(1.2, part.WearData[0].Item2, 5);
        Assert.Equal(1.4, part.WearData[1].Item2, 5);

        byte[] bytes;
        part.ConvertToByteArray(out bytes);
        values[1] = 20;
        values[3] = 400;
        Assert.Equal(values.SelectMany(BitConverter.GetBytes), bytes);
    }

    [Fact]
    public void CCMReadSampleDataRequest_RefusesAnotherCommandByte()
    {
        // Assert.Throws requires exactly Exception, not a subclass. The first byte, 2, is one the
        // request does not accept.
        Assert.Throws<Exception>(() => new CCMReadSampleDataRequest().ConvertFromByteArray(new byte[] { 2, 0 }));
    }
}
