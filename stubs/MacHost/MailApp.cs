// Stand-in for the macOS mail app: instead of opening a new message, writes it as an .eml file (with the attachments) into {Root}/Mail.
using System.Collections.Generic;
using System.Net.Mail;

namespace MacHost
{
    public static class MailApp
    {
        /// <summary>
        /// Writes a new message; addresses are separated by ';'.
        /// </summary>
        public static void Compose(IEnumerable<(string Path, string Name)> attachments, string addresses, string subject, string html, string plainText)
        {
            using var message = new MailMessage { From = new MailAddress("mileVio@localhost"), Subject = subject ?? string.Empty };
            foreach (string address in (addresses ?? string.Empty).Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                message.To.Add(address);
            }

            message.Body = plainText ?? string.Empty;
            if (!string.IsNullOrEmpty(html))
            {
                message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, null, "text/html"));
            }

            foreach (var (path, name) in attachments)
            {
                message.Attachments.Add(new Attachment(path) { Name = name });
            }

            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = StandInFolder.Get("Mail") };
            client.Send(message);
        }
    }
}
