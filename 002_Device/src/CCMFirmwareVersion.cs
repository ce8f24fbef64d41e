/*
 * Maps a 16-byte ASCII field to and from the Version string. It uses the same stream-wrapping
 * overloads and shared string helpers as the other fixed-size structures.
 */
using System.IO;

namespace Device
{
    public class CCMFirmwareVersion : CommonDataStructure
    {
        private const int UsedArraySize = 16;

        public string Version { get; set; }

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
            // The value is not trimmed, so any spaces stay in it. Only the bytes from the first
            // zero byte onward are cut off.
            Version = ReadStringFromBuffer(reader, UsedArraySize);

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
            // A shorter value is filled with zero bytes and a longer one is cut to 16, so the
            // writer always advances by exactly 16 bytes.
            WriteStringToBuffer(writer, Version, UsedArraySize);

            return true;
        }


    }
}
