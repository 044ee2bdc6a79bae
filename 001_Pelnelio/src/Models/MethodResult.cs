using System;

namespace Pelnelio.Models
{
    /// <summary>
    /// The answer of a service call: Result on success, Exception when it failed.
    /// </summary>
    public class MethodResult<T>
    {
        public MethodResult()
        {
        }

        public MethodResult(T result)
        {
            Result = result;
        }

        public T Result { get; set; }

        public MethodResultException Exception { get; set; }
    }

    /// <summary>
    /// A failed call: the HTTP status and the text to show, exactly as given.
    /// </summary>
    public class MethodResultException : Exception
    {
        private readonly string _message;

        public MethodResultException(int statusCode, string message)
        {
            StatusCode = statusCode;
            _message = message;
        }

        public int StatusCode { get; }

        public override string Message => _message;

        public static implicit operator MethodResultException(string message) => new MethodResultException(0, message);
    }
}
