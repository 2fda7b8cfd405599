namespace DorveFen.Models
{
    /// <summary>
    /// Every answer of the API comes in this envelope. Code is the service's own status (403 once
    /// the account has expired), apart from the HTTP status, which ApiClient has already checked.
    /// </summary>
    public class ApiResponse<T>
    {
        public int Code { get; set; }
        public string Msg { get; set; } = "";
        /// <summary>
        /// Null when the service refuses, so callers check Code and Data together.
        /// </summary>
        public T? Data { get; set; }
    }
}
