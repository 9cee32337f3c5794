using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Raised when a value is not of the expected format. 
    /// </summary>
    public class DataFormatException : Exception
    {
        /// <summary>
        /// Callers must supply the message text; there is no parameterless form.
        /// </summary>
        public DataFormatException(string message) : base(message)
        {

        }
    }

}
