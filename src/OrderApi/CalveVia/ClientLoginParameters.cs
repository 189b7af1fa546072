namespace CalveVia.Client.OrderApi.CalveVia
{
    /// <summary>
    /// Adds a client id and a password switch to the shared login parameters.
    /// </summary>
    public class ClientLoginParameters :OrderApi.ClientLoginParameters
    {
        public int ClientId { get; set; }

        /// <summary>
        /// do use password for request
        /// </summary>
        public bool DoUsePassword { get; set; } = true;
    }
}
