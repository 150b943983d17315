using System.IO;

namespace Quadania.Common
{
    public static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                table[i] = crc;
            }
            return table;
        }

        /// <summary>
        /// CRC-32 (IEEE 802.3) of the file's bytes as the decimal text of the unsigned value, the form the server
        /// holds checksums in (a long in ApplicationDataWCF.PackageChecksum).
        /// </summary>
        public static string GetFileCRC(string path)
        {
            uint crc = 0xFFFFFFFF;
            var buffer = new byte[81920];
            using (var stream = File.OpenRead(path))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                        crc = (crc >> 8) ^ Table[(crc ^ buffer[i]) & 0xFF];
                }
            }
            return (~crc).ToString();
        }
    }
}
