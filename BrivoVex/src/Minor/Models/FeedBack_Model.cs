using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BrivoVex.Minor.Models
{
    /// <summary>
    /// Feedback: the letter's text, opened filled in in the user's mail program or webmail, and
    /// the support chat.
    /// </summary>
    public class FeedBack_Model
    {
        /// <summary>
        /// Support chat address.
        /// </summary>
        private const string TelegramSupportUrl = "https://telegram.cabletrays-support.example/";

        public FeedBack_Model(Document document, UIDocument uidocument, UIApplication uiapplication)
        {
        }

        /// <summary>
        /// A message of only blanks counts as empty.
        /// </summary>
        public bool ValidateFeedback(string message)
        {
            return !string.IsNullOrWhiteSpace(message);
        }

        /// <summary>
        /// The message, then the reply address ("не указан" when blank).
        /// </summary>
        public string ComposeEmailBody(string userEmail, string message)
        {
            string replyTo = string.IsNullOrWhiteSpace(userEmail) ? "не указан" : userEmail.Trim();
            StringBuilder body = new StringBuilder();
            body.AppendLine(message.Trim());
            body.AppendLine();
            body.AppendLine("---");
            body.AppendLine("Адрес для ответа: " + replyTo);
            return body.ToString();
        }

        /// <summary>
        /// Opens the user's mail program with a new letter (mailto:) to every address of toList
        /// (';'-separated), the subject and the body.
        /// </summary>
        public void SendFeedbackEmail(string toList, string subject, string body)
        {
            string recipients = string.Join(",", SplitRecipients(toList));
            string uri = $"mailto:{recipients}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(ToCrLf(body))}";
            OpenAddress(uri, "Не удалось открыть почтовую программу. Отправьте сообщение вручную на адрес: " + string.Join(", ", SplitRecipients(toList)));
        }

        public void OpenGmail(string to, string subject, string body)
        {
            OpenWebmail($"https://mail.google.com/mail/?view=cm&fs=1&to={EscapeRecipients(to)}&su={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}", to);
        }

        public void OpenMailru(string to, string subject, string body)
        {
            OpenWebmail($"https://e.mail.ru/compose/?to={EscapeRecipients(to)}&subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}", to);
        }

        public void OpenYandex(string to, string subject, string body)
        {
            OpenWebmail($"https://mail.yandex.ru/compose?to={EscapeRecipients(to)}&subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}", to);
        }

        public void OpenTelegram()
        {
            OpenAddress(TelegramSupportUrl, "Не удалось открыть ссылку: " + TelegramSupportUrl);
        }

        private static void OpenWebmail(string url, string to)
        {
            OpenAddress(url, "Не удалось открыть браузер. Отправьте сообщение вручную на адрес: " + string.Join(", ", SplitRecipients(to)));
        }

        /// <summary>
        /// Opened as the guide page is: by the system's handler for the address.
        /// </summary>
        private static void OpenAddress(string address, string failureText)
        {
            try
            {
                // UseShellExecute must be true on .NET 8 to hand an address to its handler.
                Process.Start(new ProcessStartInfo { FileName = address, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(failureText, ex);
            }
        }

        private static string[] SplitRecipients(string toList)
        {
            return (toList ?? string.Empty)
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(address => address.Trim())
                .Where(address => address.Length > 0)
                .ToArray();
        }

        private static string EscapeRecipients(string toList)
        {
            return string.Join(",", SplitRecipients(toList).Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// A mailto body takes line breaks as CR LF.
        /// </summary>
        private static string ToCrLf(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}
