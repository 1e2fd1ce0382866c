/*
 * Gives one static entry point for sending mail through a single registered implementation.
 * RegisterMailHandler stores a concrete MailHandler in a shared static field, and SendMail passes
 * every call on to that instance's Send override.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.EmailHandler
{
    public abstract class MailHandler
    {
        private static MailHandler _mailHandler;

        public abstract Task<SendMessageResponse> Send(string recipientMail, string subject, string body, Dictionary<string, byte[]> attachments = null);

        public static void RegisterMailHandler(MailHandler mailHandler)
        {
            // A later registration replaces the earlier one.
            _mailHandler = mailHandler;
        }

        public static Task<SendMessageResponse> SendMail(string recipientMail, string subject, string body, Dictionary<string, byte[]> attachments = null)
        {
            // If nothing is registered, the result is null rather than a Task, so callers that
            // await it must register a handler first.
            if (_mailHandler == null)
            {
                Log.Dev("ERROR: _mailHandler is not registered. Call MailHandler.RegisterMailHandler(_handler) method.");
                return null;
            }

            return _mailHandler.Send(recipientMail, subject, body, attachments);
        }
    }
}
