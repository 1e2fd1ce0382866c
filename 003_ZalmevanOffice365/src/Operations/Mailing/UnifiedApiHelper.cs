/*
 * Sends mail through an HTTP POST of JSON to the configured Graph send-mail endpoint, authorized
 * by a bearer token. SendMessageAsync turns the HTTP result into a SendMessageResponse and returns
 * null when an exception is thrown. The classes below form the message shape that Newtonsoft
 * serializes, using the property names exactly as written.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Resources;
using System.Text;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Mailing
{
    public class UnifiedApiHelper
    {
        private static MediaTypeWithQualityHeaderValue Json = new MediaTypeWithQualityHeaderValue("application/json");

        /// <summary>
        /// Returns Sent for any 2xx status, or Fail with the HTTP reason phrase otherwise.
        /// Exceptions, such as network errors or a bad endpoint, are logged and give null rather
        /// than a response, so callers must check for null.
        /// </summary>
        public static async Task<SendMessageResponse> SendMessageAsync(string accessToken, SendMessageRequest sendMessageRequest)
        {

            try
            {
                // NotSent is only the starting value: every path that reaches the return sets
                // either Sent or Fail.
                SendMessageResponse sendMessageResponse = new SendMessageResponse() { Status = SendMessageStatusEnum.NotSent };

                using (var client = new HttpClient())
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, AzureAppSettings.sendMailByGraphEndpoint))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        // The whole request object becomes the body. Null properties are
                        // serialized too, because no serializer settings are passed.
                        request.Content = new StringContent(JsonConvert.SerializeObject(sendMessageRequest), Encoding.UTF8, "application/json");       
                        using (HttpResponseMessage mailResponse = await client.SendAsync(request))
                        {
                            if (mailResponse.IsSuccessStatusCode)
                            {
                                sendMessageResponse.Status = SendMessageStatusEnum.Sent;
                                sendMessageResponse.StatusMessage = null;
                            }
                            else
                            {
                                sendMessageResponse.Status = SendMessageStatusEnum.Fail;
                                sendMessageResponse.StatusMessage = mailResponse.ReasonPhrase;
                                LogUtil.DebugWriter(Logger.Util, string.Format("mailResponse:{0}", sendMessageResponse.ToJsonString()));
                            }
                        }
                    }
                }
                return sendMessageResponse;
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, " ", true);
            }
            return null;
        }
    }


    public class SendMessageResponse
    {
        public SendMessageStatusEnum Status { get; set; }

        public string StatusMessage { get; set; }
    }

    public class Message
    {
        public string Subject { get; set; }

        public MessageBody Body { get; set; }

        public List<Recipient> ToRecipients { get; set; }

        public Recipient Sender { get; set; }

        public List<Dictionary<string, object>> attachments { get; set; }

        public Message()
        {
            attachments = new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// The content bytes are Base64-encoded into "contentBytes". For example, the bytes {1,2,3}
        /// become "AQID". Each call appends one more attachment.
        /// </summary>
        public void AddAttachment(string name, byte[] content)
        {
            Dictionary<string, object> attachment = new Dictionary<string, object>();
            attachment["@odata.type"] = "#microsoft.graph.fileAttachment";
            attachment["name"] = name;
            attachment["contentBytes"] = Convert.ToBase64String(content);
            attachments.Add(attachment);
        }
    }
    public class Recipient
    {
        public UserInfo EmailAddress { get; set; }
    }
    public class MessageBody
    {
        public string ContentType { get; set; }

        public string Content { get; set; }
    }
    public class UserInfo
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }
}
