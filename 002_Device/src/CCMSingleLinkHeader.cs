/*
 * Maps a 16-byte header: a 32-bit StartHeader, three 16-bit values SizeChains, SizeBytes and
 * BlockSize, and 6 reserve bytes, in that order and little-endian. Reading and writing both cover
 * all 16 bytes, so a reader or writer shared with other structures stays aligned on the next one.
 */
using System.IO;

namespace Device
{
    public class CCMSingleLinkHeader : CommonDataStructure
    {
        /// <summary>
        /// 4 + 3 × 2 = 10 data bytes plus 6 reserve bytes makes 16.
        /// </summary>
        private const int UsedArraySize = 16;
        private const int Reserve = 6;

        public uint StartHeader { get; set; }
        public ushort SizeChains { get; set; }
        public ushort SizeBytes { get; set; }
        public ushort BlockSize { get; set; }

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

        /// <summary>
        /// The 6 reserve bytes are read past as well, so a shared reader moves on by the full 16.
        /// </summary>
        public override bool ConvertFromByteArray(BinaryReader reader)
        {
            StartHeader = reader.ReadUInt32();
            SizeChains = reader.ReadUInt16();
            SizeBytes = reader.ReadUInt16();
            BlockSize = reader.ReadUInt16();
            reader.ReadBytes(Reserve);

            return true;
        }

        public override bool ConvertToByteArray(out byte[] data)
        {
            // A fixed 16-byte array; the stream over it cannot grow, so writing more than 16 bytes
            // would throw.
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
            writer.Write(StartHeader);
            writer.Write(SizeChains);
            writer.Write(SizeBytes);
            writer.Write(BlockSize);

            // Reserve bytes are always written as zero, because the values read from them are not
            // kept.
            for (int i = 0; i < Reserve; ++i)
            {
                writer.Write((byte)0);
            }

            return true;
        }
    }
}
