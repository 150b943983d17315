namespace Quadania.Client.Data
{
    /// <summary>
    /// Request to reinstall, with an address tied to it.
    /// </summary>
    public class ReinstallData
    {
        public bool Reinstall { get; set; }
        public string EmailAddress { get; set; }
    }
}
