/*
 * Maps a 20-byte log header: a 32-bit StartHeader, three 16-bit values Size, Next and NextID, and
 * 10 reserve bytes, in that order. BinaryReader and BinaryWriter use little-endian order, so the
 * order and width of these reads and writes fix the byte layout. Reading and writing both cover
 * all 20 bytes, so structures packed one after another in a stream stay aligned.
 */
using System.IO;

namespace Device
{
    public class CCMLogHeader : CommonDataStructure
    {
        /// <summary>
        /// 4 + 2 + 2 + 2 = 10 data bytes plus 10 reserve bytes.
        /// </summary>
        private const int UsedArraySize = 20;

        private const int Reserve = 10;

        public uint StartHeader { get; set; }
        public ushort Size { get; set; }
        public ushort Next { get; set; }
        public ushort NextID { get; set; }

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
        /// The 10 data bytes are read and the reserve bytes skipped, so a caller sharing the reader
        /// finds the next structure right after them.
        /// </summary>
        public override bool ConvertFromByteArray(BinaryReader reader)
        {
            StartHeader = reader.ReadUInt32();
            Size = reader.ReadUInt16();
            Next = reader.ReadUInt16();
            NextID = reader.ReadUInt16();
            reader.ReadBytes(Reserve);
            return true;
        }

        public override bool ConvertToByteArray(out byte[] data)
        {
            // The MemoryStream over this fixed array cannot grow, so the stream overload must
            // write exactly 20 bytes or fewer.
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
            writer.Write(Size);
            writer.Write(Next);
            writer.Write(NextID);

            // Reserve bytes are always written as zero, and the ones read are discarded, so their
            // contents do not survive a read-then-write round trip.
            for (int i = 0; i < Reserve; ++i)
            {
                writer.Write((byte)0);
            }

            return true;
        }
    }
}
