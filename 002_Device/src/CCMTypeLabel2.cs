/*
 * Maps a 72-byte label similar to CCMTypeLabel, with PN widened to 12 bytes and a 4-byte VER field
 * inserted between PD and TRIC. The fields are contiguous fixed-width ASCII: Model at offsets
 * 0–15, CPN 16–23, PN 24–35, SN 36–54, PD 55–59, VER 60–63 and TRIC 64–71.
 */
using System.IO;

namespace Device
{
    public class CCMTypeLabel2 : CommonDataStructure
    {
        /// <summary>
        /// 16 + 8 + 12 + 19 + 5 + 4 + 8 = 72.
        /// </summary>
        private const int UsedArraySize = 72;

        public string Model { get; set; }
        public string CPN { get; set; }
        public string PN { get; set; }
        public string SN { get; set; }
        public string PD { get; set; }
        public string VER { get; set; }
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
            // Each read consumes its full width even when the text ends early at a zero byte,
            // which keeps the later offsets fixed.
            Model = ReadStringFromBuffer(reader, 16);
            CPN = ReadStringFromBuffer(reader, 8);
            PN = ReadStringFromBuffer(reader, 12);
            SN = ReadStringFromBuffer(reader, 19);
            PD = ReadStringFromBuffer(reader, 5);
            VER = ReadStringFromBuffer(reader, 4);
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
            // The widths here must match the read sequence exactly. A null value throws in the
            // helper's GetBytes call before anything is written for that field.
            WriteStringToBuffer(writer, Model, 16);
            WriteStringToBuffer(writer, CPN, 8);
            WriteStringToBuffer(writer, PN, 12);
            WriteStringToBuffer(writer, SN, 19);
            WriteStringToBuffer(writer, PD, 5);
            WriteStringToBuffer(writer, VER, 4);
            WriteStringToBuffer(writer, TRIC, 8);

            return true;
        }
    }
}
