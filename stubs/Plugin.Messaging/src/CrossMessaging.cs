// Stands in for Xam.Plugins.Messaging (Plugin.Messaging), the phone's e-mail and SMS apps. On this
// machine a message is written as a text file to the outbox folder (CrossMessaging.OutboxFolder,
// set by the head to a folder under the app folder) instead of being handed to a mail or SMS app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Plugin.Messaging
{
    public interface IMessaging
    {
        IEmailTask EmailMessenger { get; }
        ISmsTask SmsMessenger { get; }
    }

    public interface IEmailTask
    {
        bool CanSendEmail { get; }
        void SendEmail(IEmailMessage email);
    }

    public interface ISmsTask
    {
        bool CanSendSms { get; }
        void SendSms(string recipient, string message);
    }

    public interface IEmailMessage
    {
        List<string> Recipients { get; }
        string Subject { get; }
        string Message { get; }
    }

    public class EmailMessage : IEmailMessage
    {
        public List<string> Recipients { get; } = new List<string>();
        public string Subject { get; set; }
        public string Message { get; set; }
    }

    public class EmailMessageBuilder
    {
        private readonly EmailMessage _email = new EmailMessage();

        public EmailMessageBuilder To(string to)
        {
            _email.Recipients.Add(to);
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            _email.Subject = subject;
            return this;
        }

        public EmailMessageBuilder Body(string body)
        {
            _email.Message = body;
            return this;
        }

        public IEmailMessage Build()
        {
            return _email;
        }
    }

    public static class CrossMessaging
    {
        /// <summary>The folder the messages are written to; null means this device sends none.</summary>
        public static string OutboxFolder { get; set; }

        public static IMessaging Current { get; } = new MessagingImplementation();

        internal static string Write(string kind, string text)
        {
            Directory.CreateDirectory(OutboxFolder);
            string path = Path.Combine(OutboxFolder, kind + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }
    }

    public class MessagingImplementation : IMessaging, IEmailTask, ISmsTask
    {
        public IEmailTask EmailMessenger => this;
        public ISmsTask SmsMessenger => this;

        public bool CanSendEmail => CrossMessaging.OutboxFolder != null;
        public bool CanSendSms => CrossMessaging.OutboxFolder != null;

        public void SendEmail(IEmailMessage email)
        {
            CrossMessaging.Write("email", "To: " + string.Join(", ", email.Recipients) + "\r\nSubject: " + email.Subject + "\r\n\r\n" + email.Message);
        }

        public void SendSms(string recipient, string message)
        {
            CrossMessaging.Write("sms", "To: " + recipient + "\r\n\r\n" + message);
        }
    }
}
