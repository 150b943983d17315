namespace Quadania.Client.Data
{
    /// <summary>
    /// Addresses are kept as text in whatever format the reader supplies.
    /// </summary>
    public class IpConfiguration
    {
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string MacAddress { get; set; }
    }
}
