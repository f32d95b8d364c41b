/*
 * Exception for Fenmetix API failures that can also carry the HTTP status code of the failed
 * response.
 */
using System;
using System.Net;

namespace ZenriLio.Core;

public class FenmetixApiException : Exception
{
    public FenmetixApiException(string message) : base(message) { }

    public FenmetixApiException(string message, Exception innerException) : base(message, innerException) { }

    public FenmetixApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public FenmetixApiException(string message, HttpStatusCode statusCode, Exception innerException) : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Null when built by the two constructors without a status code; console error text appends
    /// the code only when it is set.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}
