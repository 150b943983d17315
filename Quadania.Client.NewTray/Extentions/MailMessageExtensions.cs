using System;
using System.IO;
using System.Net.Mail;

namespace Quadania.Client.NewTray.Extentions
{
    public static class MailMessageExtensions
    {
        /// <summary>
        /// Writes the message with its attachments to fileName as an .eml file. With addUnsentHeader
        /// the file is marked as an unsent draft (X-Unsent: 1), so a mail client opens it for editing.
        /// An existing file is only replaced when overwrite is true.
        /// </summary>
        public static void Save(this MailMessage message, string fileName, bool addUnsentHeader, bool overwrite)
        {
            if (File.Exists(fileName) && !overwrite)
                throw new IOException($"File {fileName} already exists");

            // The SMTP client writes the whole MIME message into a pickup folder instead of sending it.
            var pickupDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(pickupDirectory);
            try
            {
                using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickupDirectory })
                {
                    client.Send(message);
                }

                var written = Directory.GetFiles(pickupDirectory)[0];
                var content = File.ReadAllText(written);
                File.WriteAllText(fileName, addUnsentHeader ? "X-Unsent: 1\r\n" + content : content);
            }
            finally
            {
                Directory.Delete(pickupDirectory, true);
            }
        }
    }
}
