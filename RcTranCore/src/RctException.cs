/*
 * Exception that carries an ErrorCode and an extra description alongside the message text.
 * RctResult.Set(RctException) copies all three values into a result.
 */
using System;

namespace RcTranCore
{
    /// <summary>
    /// Исключение с кодом ошибки и дополнительным описанием
    /// </summary>
    public class RctException : Exception
    {
        public readonly ErrorCode Code;
        public readonly string MessageEx;

        public RctException(ErrorCode code, string message) : this(code, message, "")
        {
        }

        public RctException(ErrorCode code, string message, string messageEx) : base(message)
        {
            Code = code;
            // A null extra description is stored as an empty string, so readers can append it
            // without a null check.
            MessageEx = messageEx ?? "";
        }
    }
}
