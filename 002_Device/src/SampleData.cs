/*
 * Defines a 16-byte sample item of four 32-bit values, and a request message that carries a list
 * of those items. The message layout is a 1-byte command id, a 1-byte item count, and then the
 * items back to back. Reading checks the command id first and then parses that many items from the
 * same reader, each consuming 16 bytes. Writing emits the same layout into a buffer of at least
 * 256 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Device
{
    public class CCMSampleDataItem : CommonDataStructure
    {
        /// <summary>
        /// 4 fields × 4 bytes.
        /// </summary>
        private const int UsedArraySize = 16;

        public uint Count { get; set; }
        public uint ValueTp { get; set; }
        public uint ValueTb { get; set; }
        public uint ValueTc { get; set; }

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
            Count = reader.ReadUInt32();
            ValueTp = reader.ReadUInt32();
            ValueTb = reader.ReadUInt32();
            ValueTc = reader.ReadUInt32();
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
            writer.Write(Count);
            writer.Write(ValueTp);
            writer.Write(ValueTb);
            writer.Write(ValueTc);
            return true;
        }
    }

    public class CCMReadSampleDataRequest : CommonDataStructure
    {
        public const uint ProtocolId = 0x3120004;    // 51511300(10)

        private const byte CommandId = 1;

        /// <summary>
        /// One byte for the command id plus one byte for the item count.
        /// </summary>
        private const int HeaderSize = 2;
        /// <summary>
        /// Must equal the size of CCMSampleDataItem, or ArraySize misstates the message length.
        /// </summary>
        private const int DataItemSize = 16;

        private const int BufferSize = 256;


        private readonly List<CCMSampleDataItem> _sampleData = new List<CCMSampleDataItem>();

        public IList<CCMSampleDataItem> SampleData { get { return _sampleData; } }

        public override int ArraySize()
        {
            // For example, 3 items give 2 + 3 × 16 = 50 bytes.
            return HeaderSize + SampleData.Count * DataItemSize;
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
            // The list is cleared first, so a repeat parse replaces the items instead of appending
            // to them. If the command check then throws, the list is left empty.
            _sampleData.Clear();
            var command = reader.ReadByte();
            if (command != CommandId)
            {
                throw new Exception(String.Format("Auslesen der Daten nicht möglich: Falsches Kommando -> {0}", command));
            }

            // The count is one byte, so at most 255 items are read. A stream shorter than the
            // count implies makes the item read throw EndOfStreamException.
            var numberDataItems = reader.ReadByte();

            for (int i = 0; i < numberDataItems; i++)
            {
                var item = new CCMSampleDataItem();
                // Each item advances the shared reader by 16 bytes, so the next item starts right
                // after it.
                item.ConvertFromByteArray(reader);

                _sampleData.Add(item);
            }

            return true;
        }

        public override bool ConvertToByteArray(out byte[] data)
        {
            // At least 256 bytes, because the same buffer receives the unit's reply; the header
            // plus 15 items (2 + 15 × 16 = 242) fit in it, more items make it as large as they
            // need. The bytes after the last item stay zero.
            data = new byte[Math.Max(BufferSize, ArraySize())];

            var ms = new MemoryStream(data);
            var writer = new BinaryWriter(ms);

            var retVal = ConvertToByteArray(writer);
            writer.Dispose();
            ms.Dispose();

            return retVal;
        }

        public override bool ConvertToByteArray(BinaryWriter writer)
        {
            writer.Write(CommandId);
            // Only the low 8 bits of the count are written. For example, 256 items give a count
            // byte of 0, while all 256 items are still written after it.
            writer.Write((byte)_sampleData.Count);
            foreach (var dataItem in _sampleData)
            {
                // Items are written in list order, 16 bytes each, straight after the 2-byte
                // header.
                dataItem.ConvertToByteArray(writer);
            }

            return true;
        }
    }
}
