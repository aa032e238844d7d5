using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;

namespace GridTycoonLegacy.Core {
    public sealed class LoginConflictException : Exception {
        public LoginConflictException(string message) : base(message) { }
    }

    public sealed class ApiException : Exception {
        public int StatusCode { get; private set; }
        public string ApiCode { get; private set; }
        public ApiException(string message, int statusCode, string apiCode) : base(message) { StatusCode = statusCode; ApiCode = apiCode; }
    }

    public sealed class ApiTimeoutException : TimeoutException {
        public TimeSpan RequestTimeout { get; private set; }
        public ApiTimeoutException(string message, TimeSpan requestTimeout, Exception innerException) : base(message, innerException) { RequestTimeout = requestTimeout; }
    }

    public sealed class ApiConnectionException : Exception {
        public ApiConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }

    public sealed class GameLaunchAuthorizationException : Exception {
        public int StatusCode { get; private set; }
        public string PurchaseUrl { get; private set; }
        public string ReasonCode { get; private set; }
        public GameLaunchAuthorizationException(string message, int statusCode, string purchaseUrl, string reasonCode, Exception innerException = null) : base(message, innerException) {
            StatusCode = statusCode; PurchaseUrl = purchaseUrl ?? string.Empty; ReasonCode = reasonCode ?? string.Empty;
        }
    }
}
