/*
 * Result of one send attempt: an outcome value (not sent, sent or failed), a text message and an
 * HTTP status code.
 */
using System;
using System.Net;


namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public enum SendMessageStatusEnum
    {
        NotSent,
        Sent,
        Fail
    }

    public class SendMessageResponse
    {
        public SendMessageStatusEnum Status { get; set; }
        public String StatusMessage { get; set; }
        public HttpStatusCode StatusCode {get; set;}
    }
}
