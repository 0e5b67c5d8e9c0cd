/*
 * Outcome holder that the client methods hand back through an out parameter: a fresh instance has
 * error 0 and empty texts, so it reports success until a set overload records a failure.
 */
using System;

namespace EsodHttpClient
{
    public class EsodResult
    {
        public int error;

        public void set(int _error, String _message)
        {
            error = _error;
            message = _message;
        }

        public void set(int _error, String _message, String _messageEx)
        {
            set(_error, _message);
            messageEx = _messageEx;
        }

        public void set(EsodException ex)
        {
            set(ex.error, ex.message, ex.messageEx);
        }

        public bool isOk()
        {
            return error == 0;
        }

        public String message = "";

        public String messageEx = "";
    }
}
