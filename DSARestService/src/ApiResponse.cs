namespace DSARestService
{
    /// <summary>
    /// This class is used to structure the response object to our client to simplify error
    /// handling. The caller should definitely take into account whether the Response is null
    /// or has the StatusCode value to determine whether or not there is an error.
    /// </summary>
    public class ApiResponse
    {
        public int    StatusCode { get; set; }
        public string Message    { get; set; }
        public object Response   { get; set; }

        public ApiResponse() { }
        /// <summary>
        /// Leaves Response null, for replies that carry only a status and a message.
        /// </summary>
        public ApiResponse(int statusCode, string message) : this(statusCode, message, null) {}
        public ApiResponse(int statusCode, string message, object body)
        {
            Populate(statusCode, message, body);
        }

        public ApiResponse Populate(int statusCode, string message)
        {
            return Populate(statusCode, message, null);
        }

        /// <summary>
        /// Returns the same instance so a call can be chained or returned directly; all three
        /// fields are overwritten, so a body from an earlier call is cleared to null.
        /// </summary>
        public ApiResponse Populate(int statusCode, string message, object body)
        {
            StatusCode = statusCode;
            Message    = message;
            Response   = body;
            return this;
        }
    }
}
