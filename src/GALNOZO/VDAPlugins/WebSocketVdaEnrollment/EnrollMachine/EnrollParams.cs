namespace Obrotro.WebSocketVdaEnrollment
{
    /// <summary>
    /// Filled once by ParseArgs; the token is sent as the Authorization header value.
    /// </summary>
    class EnrollParams
    {
        /// <summary>
        /// The token that enrolls a machine to a catalog.
        /// </summary>
        public string EnrollmentToken { get; set; }
    }
}
