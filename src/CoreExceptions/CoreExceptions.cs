namespace Encore.CoreExceptions
{
    /// <summary>
    /// Thrown when the library is called in a way it does not accept.
    /// </summary>
    public class EncoreSystemException : System.Exception
    {
        /// <summary>Creates the exception with its message.</summary>
        public EncoreSystemException(string message) : base(message)
        {
        }
    }
}
