namespace Encore.Exception
{
    /// <summary>
    /// Thrown when a blob could not be compressed or decompressed.
    /// </summary>
    public class CompressionException : System.Exception
    {
        /// <summary>Creates the exception with its message and the exception that caused it.</summary>
        public CompressionException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
