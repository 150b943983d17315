namespace Quadania.Client.Data
{
    /// <summary>
    /// Sizes are in whatever unit the filler reports; free space should not exceed total.
    /// </summary>
    public class DriveInformation
    {
        public long TotalSize { get; set; }
        public long TotalFreeSpace { get; set; }
    }
}
