/*
 * Defines the contract for structures with a byte layout: ArraySize gives the byte length, and
 * each direction has a byte[] overload and a stream overload. It also provides the helpers that
 * map strings to fixed-width ASCII fields.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Device
{
    public abstract class CommonDataStructure
    {
        public abstract int ArraySize();

        public abstract bool ConvertFromByteArray(byte[] data);

        public abstract bool ConvertFromByteArray(BinaryReader reader);

        public abstract bool ConvertToByteArray(out byte[] data);

        public abstract bool ConvertToByteArray(BinaryWriter writer);

        protected string ReadStringFromBuffer(BinaryReader reader, int size)
        {
            var strArray = reader.ReadBytes(size);
            // Stops at the first zero byte, not only at trailing ones. For example, bytes 'A', 0,
            // 'B' give "A", and an all-zero field gives an empty string.
            byte[] arrayWithoutTrailingZeros = strArray.TakeWhile(dataItem => dataItem != 0).ToArray();

            string valueStr = string.Empty;
            if (arrayWithoutTrailingZeros.Length > 0)
            {
                // Bytes above 127 are not valid ASCII and decode as '?'.
                valueStr = Encoding.Unicode.GetString(Encoding.Convert(Encoding.ASCII, Encoding.Unicode, arrayWithoutTrailingZeros));
            }

            return valueStr;
        }

        protected void WriteStringToBuffer(BinaryWriter writer, string value, int maxSize)
        {
            // Characters outside ASCII become '?'. The result is then copied into exactly maxSize
            // bytes, cut if longer and zero-filled if shorter.
            byte[] helperSize = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes(value));
            var data = new byte[maxSize];
            for (int i = 0; i < maxSize; i++)
            {
                data[i] = (helperSize.Length > i) ? helperSize[i] : (byte)0;
            }

            writer.Write(data);
        }
    }
}
