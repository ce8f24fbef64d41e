/*
 * Maps a 10-byte text field to and from the ChainType string through the ASCII helpers in
 * CommonDataStructure. The byte[] overloads wrap the array in a MemoryStream and hand it to the
 * BinaryReader/BinaryWriter overloads, which callers can also use directly to read or write
 * several structures one after another on one stream.
 */
using System.IO;

namespace Device
{
    public class CCMChainType : CommonDataStructure
    {
        private const int UsedArraySize = 10;

        public string ChainType { get; set; }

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
            // Bytes from the first zero byte on are dropped, and Trim then strips the space
            // padding that the writer adds.
            ChainType = ReadStringFromBuffer(reader, UsedArraySize);
            ChainType = ChainType.Trim();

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
            string str = ChainType;

            // Pads with spaces to 10 characters, so "AB" gets 8 spaces. A null ChainType throws
            // here on Length. A value longer than 10 gives a negative count, so no padding is
            // added and the helper cuts it to 10 bytes.
            int remainderSize = UsedArraySize - ChainType.Length;
            for (int i = 0; i < remainderSize; ++i)
            {
                str += " ";
            }

            WriteStringToBuffer(writer, str, UsedArraySize);
            return true;
        }
    }
}
