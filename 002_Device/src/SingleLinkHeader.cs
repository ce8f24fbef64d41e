namespace Device
{
    /// <summary>Class for single link file header</summary>
    public class SingleLinkHeader
    {
        /// <summary>Start marker of the header</summary>
        private uint StartHeader { get; set; }

        /// <summary>Size of the whole data package in 256 byte blocks</summary>
        private ushort SizeChains { get; set; }

        /// <summary>Size of the whole data package in bytes</summary>
        private ushort SizeBytes { get; set; }

        /// <summary>Block size of the data package</summary>
        private ushort BlockSize { get; set; }
    }
}
