/*
 * An exception that carries a level, a numeric response code, an error code, a unified error code
 * and a localized message beside its message, all set by one constructor and writable afterwards;
 * the static strings are ready values for level and error code, though nothing checks their use.
 */
using System;

namespace Jaldedor
{
    class AppException: Exception
    {
        public static readonly String LevelError = "ERROR";
        public static readonly String LevelWarn = "WARN";

        public static readonly String ErrorCodeInternalError = "INTERNAL_ERROR";
        public static readonly String ErrorCodeBadRequest = "BAD_REQUEST";

        public string level { get; set; }   // ERROR | WARN
        public int responseCode { get; set; }

        public string errorCode { get; set; }

        public string unifyErrorCode { get; set; }

        public string localizedMessage { get; set; }

        /// <summary>
        /// The message goes to the base Exception.Message, while localizedMessage is kept apart, so
        /// the two may differ.
        /// </summary>
        public AppException(string level, int responseCode, string errorCode, string unifyErrorCode, string localizedMessage, string message) : base(message)
        {
            this.level = level;
            this.responseCode = responseCode;
            this.errorCode = errorCode;
            this.unifyErrorCode = unifyErrorCode;
            this.localizedMessage = localizedMessage;
        }
    }
}
