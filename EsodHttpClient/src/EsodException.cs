/*
 * Exception carrying a numeric error code plus a short and an extended text in public fields,
 * which EsodResult.set copies.
 */
using System;

namespace EsodHttpClient
{
    public class EsodException : Exception 
    {
        public int error;
        public string message;
        public string messageEx;

        public EsodException(int _error, String _message, String _messageEx)
        {
            this.error = _error;
            this.message = _message;
            this.messageEx = _messageEx;
        }
    }
}
