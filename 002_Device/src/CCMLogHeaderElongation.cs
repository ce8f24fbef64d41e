/*
 * Maps a 20-byte log header like CCMLogHeader, with an extra 16-bit MaxSize after NextID. The
 * reserve is 8 bytes instead of 10, so the total stays 20. Fields are read and written
 * little-endian in the order StartHeader, Size, Next, NextID, MaxSize, then reserve, so a shared
 * reader or writer always moves on by 20 bytes.
 */
using System.IO;

namespace Device
{
    public class CCMLogHeaderElongation : CommonDataStructure
    {
        /// <summary>
        /// 4 + 4 × 2 = 12 data bytes plus 8 reserve bytes.
        /// </summary>
        private const int UsedArraySize = 20;

        private const int Reserve = 8;

        public uint StartHeader { get; set; }
        public ushort Size { get; set; }
        public ushort Next { get; set; }
        public ushort NextID { get; set; }
        public ushort MaxSize { get; set; }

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
        /// The 8 reserve bytes are consumed when reading too.
        /// </summary>
        public override bool ConvertFromByteArray(BinaryReader reader)
        {
            StartHeader = reader.ReadUInt32();
            Size = reader.ReadUInt16();
            Next = reader.ReadUInt16();
            NextID = reader.ReadUInt16();
            MaxSize = reader.ReadUInt16();
            reader.ReadBytes(Reserve);

            return true;
        }

        public override bool ConvertToByteArray(out byte[] data)
        {
            // This is a fixed 20-byte array, and the stream over it cannot grow, so the writer
            // overload must stay within this size.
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
            writer.Write(MaxSize);

            // Reserve bytes are written as zero no matter what was read, because reading throws
            // them away.
            for (int i = 0; i < Reserve; ++i)
            {
                writer.Write((byte)0);
            }

            return true;
        }
    }
}
