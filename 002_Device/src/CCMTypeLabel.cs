/*
 * Maps a 65-byte label made of six fixed-width ASCII fields placed back to back with no
 * separators: 16, 8, 9, 19, 5 and 8 bytes. Each field is read up to its first zero byte and
 * written zero-padded or cut to its width. The widths, not the string lengths, therefore fix every
 * field's offset, and the read and write sequences must use the same widths in the same order.
 */
using System.IO;

namespace Device
{
    public class CCMTypeLabel : CommonDataStructure
    {
        /// <summary>
        /// 16 + 8 + 9 + 19 + 5 + 8 = 65. This must change whenever any field width changes.
        /// </summary>
        private const int UsedArraySize = 65;

        public string Model { get; set; }
        public string CPN { get; set; }
        public string PN { get; set; }
        public string SN { get; set; }
        public string PD { get; set; }
        public string TRIC { get; set; }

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
            // Fields are not trimmed. A field that fills its full width has no zero byte, and all
            // of its bytes are used.
            Model = ReadStringFromBuffer(reader, 16);
            CPN = ReadStringFromBuffer(reader, 8);
            PN = ReadStringFromBuffer(reader, 9);
            SN = ReadStringFromBuffer(reader, 19);
            PD = ReadStringFromBuffer(reader, 5);
            TRIC = ReadStringFromBuffer(reader, 8);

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
            // A longer value is cut to its width. For example, a 20-character SN is stored as its
            // first 19 characters, and the next field still starts at its fixed offset.
            WriteStringToBuffer(writer, Model, 16);
            WriteStringToBuffer(writer, CPN, 8);
            WriteStringToBuffer(writer, PN, 9);
            WriteStringToBuffer(writer, SN, 19);
            WriteStringToBuffer(writer, PD, 5);
            WriteStringToBuffer(writer, TRIC, 8);

            return true;
        }
    }
}
