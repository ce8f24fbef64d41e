using System;
using System.Collections.Generic;
using System.IO;

namespace Device
{
    /// <summary>
    /// Ten 32-bit wear values. Only non-zero entries become (value / 10, position) pairs.
    /// </summary>
    public class CCMWearDataPart : CommonDataStructure
    {
        private const int UsedArraySize = 40;

        public List<Tuple<uint, double>> WearData = new List<Tuple<uint, double>>();

        private readonly double _wearOffset;

        public CCMWearDataPart(double offset)
        {
            _wearOffset = offset;
        }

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
            // Zero entries are skipped, so the list index no longer matches the slot once any
            // value is zero; the position tells the slot.
            WearData.Clear();
            for (int i = 0; i < 10; i++)
            {
                var value = reader.ReadUInt32();
                if (value > 0)
                {
                    // Integer division drops the tenths. The position is (i + 1) / 10 plus the
                    // offset; for example, i = 4 with offset 1.0 gives 1.5.
                    WearData.Add(new Tuple<uint, double>(value / 10, (i / 10.0) + 0.1 + _wearOffset));
                }
            }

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

        /// <summary>
        /// Each slot takes the entry at its own position, its value times 10 as it was read (the
        /// tenths dropped on reading stay lost); a slot without one is written as 0.
        /// </summary>
        public override bool ConvertToByteArray(BinaryWriter writer)
        {
            for (int i = 0; i < 10; i++)
            {
                var entry = WearData.Find(item => Math.Abs(item.Item2 - ((i / 10.0) + 0.1 + _wearOffset)) < 0.001);
                if (entry != null && entry.Item1 > 0)
                {
                    writer.Write(entry.Item1 * 10);
                }
                else
                {
                    writer.Write(0u);
                }
            }

            return true;
        }
    }
}
