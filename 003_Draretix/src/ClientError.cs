namespace Draretix
{
    /// <summary>
    /// An error met while processing an exchange (connection refused, TLS failure, ...).
    /// </summary>
    public class ClientError
    {
        public ClientError()
        {
            Message = string.Empty;
        }

        public ClientError(int errorCode, string message, int? networkErrorCode = null)
        {
            ErrorCode = errorCode;
            Message = message;
            NetworkErrorCode = networkErrorCode;
        }

        public int ErrorCode { get; set; }

        public string Message { get; set; }

        public int? NetworkErrorCode { get; set; }
    }
}
