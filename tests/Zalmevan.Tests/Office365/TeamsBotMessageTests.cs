using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Xunit;
using Zalmevan.ProductCore.Essentials.TeamsBot.MessageTemplates;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Utils;

namespace Zalmevan.Tests.Office365
{
    public class TeamsBotMessageTests
    {
        // The default template attaches each shared file as a Teams file card; a file named without
        // an extension gets one too, with an empty file type.
        [Fact]
        public void AFileWithoutExtensionGetsItsFileAttachment()
        {
            var files = new List<SPOFileInfo>
            {
                new SPOFileInfo { Id = "1", Name = "Users.csv", WebLocation = "https://contoso.example/Users.csv" },
                new SPOFileInfo { Id = "2", Name = "README", WebLocation = "https://contoso.example/README" }
            };

            var attachments = new AttachmentGenerator(null, files).GetFileAttachments();

            Assert.Equal(new[] { "csv", "" }, attachments.ConvertAll(a => ((Content)a.Content).FileType));
        }

        // Two teams' channels share the default name "General"; a send that fails for both still
        // gives its summary of failed recipients.
        [Fact]
        public void TwoFailedChannelsOfOneNameGiveTheFailureSummary()
        {
            var failed = new BotResponse { StatusCode = HttpStatusCode.Forbidden, StatusMessage = "Error occured. StatusCode:Forbidden" };
            var response = new BotMessengerResponse();
            response.AddBotResponse(new DetailedBotResponse(1, "19:a@thread.tacv2", TeamsRecipientType.TeamsChannel, "General") { BotResponse = failed });
            response.AddBotResponse(new DetailedBotResponse(1, "19:b@thread.tacv2", TeamsRecipientType.TeamsChannel, "General") { BotResponse = failed });

            Assert.Equal(failed.StatusMessage, response.FailedRecipientsWithStatusMessage["General"]);
        }

        // An activity that carries an attachment layout keeps it when read, and is sent with it under the
        // connector's key.
        [Fact]
        public void AttachmentLayoutIsReadAndSentUnderItsKey()
        {
            var activity = JsonConvert.DeserializeObject<Activity>("{\"type\":\"message\",\"attachmentLayout\":\"carousel\"}");

            var sent = JsonConvert.SerializeObject(activity, new JsonSerializerSettings { ContractResolver = new HttpClientUtil.CustomContractResolver() });

            Assert.Contains("\"attachmentLayout\":\"carousel\"", sent);
        }
    }
}
