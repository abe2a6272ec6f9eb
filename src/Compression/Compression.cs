using System;
using System.IO;
using System.IO.Compression;

namespace Compression
{
    /// <summary>
    /// The encodings a stored blob can be in; the values are stored as CompressionTypeID.
    /// </summary>
    public enum CompressionTypes
    {
        /// <summary>Raw deflate data.</summary>
        Deflate = 1,
        /// <summary>Gzip data.</summary>
        Gzip = 2
    }

    /// <summary>
    /// Compresses and decompresses blobs in the given CompressionTypes.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Compresses data into the given type. A type not listed throws an ArgumentException.
        /// </summary>
        public static byte[] Compress(byte[] data, CompressionTypes type)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (Stream stream = Open(output, type, CompressionMode.Compress))
                {
                    stream.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decompresses data that is in the given type. Data in another encoding fails with the
        /// stream's own exception, and a type not listed throws an ArgumentException.
        /// </summary>
        public static byte[] Decompress(byte[] data, CompressionTypes type)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (Stream stream = Open(new MemoryStream(data), type, CompressionMode.Decompress))
                {
                    stream.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        private static Stream Open(Stream stream, CompressionTypes type, CompressionMode mode)
        {
            switch (type)
            {
                case CompressionTypes.Deflate:
                    return new DeflateStream(stream, mode);
                case CompressionTypes.Gzip:
                    return new GZipStream(stream, mode);
                default:
                    throw new ArgumentException("Unknown compression type " + (int)type, "type");
            }
        }
    }
}
