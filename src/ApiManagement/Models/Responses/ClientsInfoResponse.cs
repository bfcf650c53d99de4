namespace DalvaTor.ApiManagement.Models.Responses
{
    /// <summary>
    /// The user's account as the API reports it. UserSettingsModel keeps it in the registry as JSON.
    /// </summary>
    public class ClientsInfoResponse
    {
        public string Email { get; set; }

        /// <summary>
        /// Greater than zero when the account is linked.
        /// </summary>
        public int Linked { get; set; }

        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long ExpirationTime { get; set; }

        /// <summary>
        /// The server's time of the request, in Unix seconds.
        /// </summary>
        public long RequestTime { get; set; }
    }
}
