using System;

namespace DorveFen.Services
{
    /// <summary>
    /// Thrown for an HTTP status outside 2xx, whose body is often an HTML error page rather than the
    /// JSON envelope. The raw body is kept so that MainWindow can show what the server sent.
    /// </summary>
    public class ApiHttpException : Exception
    {
        public int HttpCode { get; }
        public string RawBody { get; }

        public ApiHttpException(int httpCode, string rawBody)
            : base($"HTTP {httpCode}")
        {
            HttpCode = httpCode;
            RawBody = rawBody;
        }
    }
}
