using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// Exception class for specific PELTAVEL exceptions
    /// </summary>
    public class PeltavelException : Exception
    {
        /// <summary>
        /// General construtor, calls base class.
        /// </summary>
        public PeltavelException() { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        public PeltavelException(string message) : base(message) { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and inner exception call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        /// <param name="innerException">Inner exception.</param>
        public PeltavelException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception class for specific PELTAVEL Format exceptions
    /// </summary>
    public class PeltavelFormatException : PeltavelException
    {
        /// <summary>
        /// General construtor, calls base class.
        /// </summary>
        public PeltavelFormatException() { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        public PeltavelFormatException(string message) : base(message) { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and inner exception call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        /// <param name="innerException">Inner exception.</param>
        public PeltavelFormatException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Exception class for specific PELTAVEL Structure exceptions
    /// </summary>
    public class PeltavelStructureException : PeltavelException
    {
        /// <summary>
        /// General construtor, calls base class.
        /// </summary>
        public PeltavelStructureException() { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        public PeltavelStructureException(string message) : base(message) { }

        /// <summary>
        /// Construct PELTAVEL exception with a message and inner exception call base class.
        /// </summary>
        /// <param name="message">The exception message to show.</param>
        /// <param name="innerException">Inner exception.</param>
        public PeltavelStructureException(string message, Exception innerException) : base(message, innerException) { }
    }
}
