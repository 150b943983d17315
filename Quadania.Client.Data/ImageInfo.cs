using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Disk image source and where it gets mounted on the client.
    /// </summary>
    public class ImageInfo
    {
        public Guid Id { get; set; }
        public string Path { get; set; }
        public string DriveLetter { get; set; }
        public string URL { get; set; }
        public bool DeleteFile { get; set; }
        public bool MountedImage { get; set; }
        public string MountPath { get; set; }
        public bool NeedsImage { get; set; }
    }
}
