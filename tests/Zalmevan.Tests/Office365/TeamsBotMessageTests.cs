using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.TeamsBot.MessageTemplates;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;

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
    }
}
