/*
 * Maps a 20-byte log entry made of five 32-bit unsigned values, read and written little-endian in
 * declaration order. The five fields fill the 20 bytes exactly, with no reserve or padding, so
 * after each call a reader shared across consecutive entries is positioned at the start of the
 * next one.
 */
using System.IO;

namespace Device
{
    public class CCMLogItem : CommonDataStructure
    {
        /// <summary>
        /// 5 fields × 4 bytes each.
        /// </summary>
        private const int UsedArraySize = 20;

        public uint ID { get; set; }
        public uint OperatingHours { get; set; }
        public uint OperatingHoursChain { get; set; }
        public uint ModulID { get; set; }
        public uint ModulError { get; set; }

        public override int ArraySize()
        {
            return UsedArraySize;
        }

        public override bool ConvertFromByteArray(byte[] data)
        {
            var ms = new MemoryStream(data);
            var reader = new BinaryReader(ms);

            var retVal = ConvertFromByteArray(reader);
            reader.Dispose();
            ms.Dispose();

            return retVal;
        }

        public override bool ConvertFromByteArray(BinaryReader reader)
        {
            // Nothing is validated. If fewer than 20 bytes remain, BinaryReader throws
            // EndOfStreamException, and the fields read before that point keep their new values.
            ID = reader.ReadUInt32();
            OperatingHours = reader.ReadUInt32();
            OperatingHoursChain = reader.ReadUInt32();
            ModulID = reader.ReadUInt32();
            ModulError = reader.ReadUInt32();
    
            return true;
        }

        public override bool ConvertToByteArray(out byte[] data)
        {
            data = new byte[UsedArraySize];

            var ms = new MemoryStream(data);
            var writer = new BinaryWriter(ms);

            var retVal = ConvertToByteArray(writer);
            writer.Dispose();
            ms.Dispose();

            return retVal;
        }

        public override bool ConvertToByteArray(BinaryWriter writer)
        {
            // The write order must stay identical to the read order above, or a round trip swaps
            // fields.
            writer.Write(ID);
            writer.Write(OperatingHours);
            writer.Write(OperatingHoursChain);
            writer.Write(ModulID);
            writer.Write(ModulError);
           

            return true;
        }
    }
}
