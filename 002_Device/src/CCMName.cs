/*
 * Maps a 16-byte ASCII field to and from the Name string through the shared string helpers. The
 * byte[] overloads wrap the array in a stream and delegate to the stream overloads.
 */
using System.IO;

namespace Device
{
    public class CCMName : CommonDataStructure
    {
        private const int UsedArraySize = 16;

        public string Name { get; set; }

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
            Name = ReadStringFromBuffer(reader, UsedArraySize);
            // The writer pads with zero bytes, not spaces, so Trim only removes whitespace that
            // was part of the stored value.
            Name = Name.Trim();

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
            // A null Name makes Encoding.GetBytes in the helper throw ArgumentNullException.
            WriteStringToBuffer(writer, Name, UsedArraySize);

            return true;
        }
    }
}
