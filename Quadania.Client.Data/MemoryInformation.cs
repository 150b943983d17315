namespace Quadania.Client.Data
{
    /// <summary>
    /// Unsigned values, so neither can be negative.
    /// </summary>
    public class MemoryInformation
    {
        public ulong AvailablePhysical { get; set; }
        public ulong TotalPhysical { get; set; }
    }
}
