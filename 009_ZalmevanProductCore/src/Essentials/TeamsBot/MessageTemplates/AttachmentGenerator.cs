/*
 * Turns a Teams notification and its list of SharePoint files into Bot Framework attachments. The
 * result is one of three things: one file-info card per file, one Adaptive Card whose body depends
 * on the notification's message template, or a workflow approval card. The two-argument
 * constructor stores the notification and file list in fields that GetFileAttachments and the
 * template builders read, so those calls need that constructor. GetApprovalAttachement works only
 * from its arguments and still works after the parameterless constructor. Card bodies are lists of
 * dynamic elements kept in order, so the order of the Add calls is the order of the card's
 * content.
 */
using System.IO;
using System.Net.Http;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using System;
using System.Collections.Generic;
namespace Zalmevan.ProductCore.Essentials.TeamsBot.MessageTemplates
{
    public class AttachmentGenerator
    {
        /// <summary>
        /// Supplies the message template and, for the second design, the name, subject and message
        /// lines.
        /// </summary>
        private Notify.TeamsNotifyInfo teamsNotifyInfo;
        /// <summary>
        /// The files to offer in the message; each becomes one attachment or one button, in list
        /// order.
        /// </summary>
        private List<SPOFileInfo> spoFileInfoList;

        public AttachmentGenerator()
        {
        }

        /// <summary>
        /// Stores the references as given, so later changes to the caller's file list show up in
        /// attachments generated afterwards.
        /// </summary>
        public AttachmentGenerator(Notify.TeamsNotifyInfo teamsNotifyInfo, List<SPOFileInfo> spoFileInfoList)
        {
            this.teamsNotifyInfo = teamsNotifyInfo;
            this.spoFileInfoList = spoFileInfoList;
        }

        public List<Attachment> GetFileAttachments()
        {
            List<Attachment> attachments = new List<Attachment>();
            // An empty file list yields an empty attachment list; a null list is not handled here.
            foreach (var file in spoFileInfoList)
            {
                Attachment attachment = new Attachment();
                attachment.Name = file.Name;
                // Marks the attachment as a Teams file-info card; ContentUrl points at the file's
                // web location and UniqueId carries the file id.
                attachment.ContentType = "application/vnd.microsoft.teams.card.file.info";
                attachment.ContentUrl = file.WebLocation;
                // FileType is the extension without its dot, e.g. "report.pdf" gives "pdf". A name
                // with no extension gives an empty FileType.
                attachment.Content = new Content
                {
                    UniqueId = file.Id,
                    FileType = Path.GetExtension(file.Name).TrimStart('.')
                };
                // Attachments come out in the same order as the files.
                attachments.Add(attachment);
            }

            return attachments;
        }


        /// <summary>
        /// Generates Adaptive Card attachment.
        /// </summary>
        /// <returns>Attachment.</returns>
        public Attachment GetAdaptiveCardAttachment()
        {
            List<dynamic> adaptiveCardContent = new List<dynamic>();

            // Only Design1 and Design2 add elements; Design3's builder returns an empty list.
            switch (teamsNotifyInfo.MessageTemplate)
            {
                case Schema.Bot.Messenger.TeamsBotMessageTemplate.AdaptiveCardDesign1:
                    adaptiveCardContent = GenerateAdaptiveCard1();
                    break;
                case Schema.Bot.Messenger.TeamsBotMessageTemplate.AdaptiveCardDesign2:
                    adaptiveCardContent = GenerateAdaptiveCard2();
                    break;
                case Schema.Bot.Messenger.TeamsBotMessageTemplate.AdaptiveCardDesign3:
                    adaptiveCardContent = GenerateAdaptiveCard3();
                    break;
            
                // An unknown template is logged and still produces an attachment with an empty
                // body, so the caller gets a result instead of an exception.
                default:
                    Log.Error($"Dev you need to add template for {teamsNotifyInfo.MessageTemplate.ToString()}");
                    adaptiveCardContent = new List<dynamic>();
                    break;
            }

            // Only Body is set; file buttons live in ActionSet elements inside the body rather
            // than in card-level Actions.
            Attachment attachment = new Attachment()
            {
                ContentType = "application/vnd.microsoft.card.adaptive",
                Content = new Schema.AdaptiveCard.AdaptiveCard()
                {
                    Body = adaptiveCardContent
                }
            };

            return attachment;
        }


        /// <summary>
        /// Generate Adaptive Card attachments for Workflow-Approval integration.
        /// </summary>
        /// <param name="approvalRequestsInfo">Approval request info.</param>
        /// <returns>Attachement.</returns>
        public Attachment GetApprovalAttachement(ApprovalRequestsInfo approvalRequestsInfo, bool isResponseCard = false, int response = -1)
        {
            Schema.AdaptiveCard.AdaptiveCard card;

            // isResponseCard chooses between the pending card with buttons and the result card;
            // response is read only for the result card.
            card = GenerateApprovalAdaptiveCard(approvalRequestsInfo, isResponseCard, response);

            Attachment attachment = new Attachment()
            {
                ContentType = "application/vnd.microsoft.card.adaptive",
                Content = card
            };
            return attachment;
        }

        private Schema.AdaptiveCard.AdaptiveCard GenerateApprovalAdaptiveCard(ApprovalRequestsInfo approvalRequestsInfo, bool isResponse, int response)
        {
            List<dynamic> adaptiveCardContent = new List<dynamic>();
            // Header row: an auto-width column holding the logo, then a stretching column with the
            // product name centered and large.
            adaptiveCardContent.Add(new Schema.AdaptiveCard.Containers.ColumnSet
            {
                Columns = new List<AdaptiveCard.Containers.Column>
            {
                new AdaptiveCard.Containers.Column
                {
                    Width = Schema.AdaptiveCard.Width.Auto,
                    Items = new List<Schema.AdaptiveCard.CardElements.Element>
                    {
                        new AdaptiveCard.CardElements.Image
                        {
                            // The logo URL is the static assets host plus a fixed path; new Uri
                            // throws if that host setting does not form an absolute URL.
                            Url = new Uri(WebSiteLink.staticAssetsHost + "/images/logo/zalmevan-new-logo.png"),
                            Size =  Schema.AdaptiveCard.ImageSize.Small,
                            HorizontalAlignment = Schema.AdaptiveCard.HorizontalAlignment.Left,
                        }
                    }
                },
                new AdaptiveCard.Containers.Column
                {
                    Width = Schema.AdaptiveCard.Width.Stretch,
                    Items = new List<Schema.AdaptiveCard.CardElements.Element>
                    {
                        new Schema.AdaptiveCard.CardElements.TextBlock
                        {
                            Text = Zalmevan.ProductCore.AppEnvironment.ProductConfig.productName,
                            Weight = Schema.AdaptiveCard.FontWeight.Bolder,
                            HorizontalAlignment = Schema.AdaptiveCard.HorizontalAlignment.Center,
                            Size = Schema.AdaptiveCard.FontSize.Large
                        }
                    }
                },
            }
            });
            // Double asterisks are Markdown bold in Adaptive Card TextBlocks, so the title, the
            // message and the requester name render bold.
            adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
            {
                Text = "**" + approvalRequestsInfo.requestTitle + "**",
                Type = "TextBlock"
            });
            adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
            {
                Text = "Approval Request for **" + approvalRequestsInfo.notificationMessage + "**",
                Type = "TextBlock"
            });
            adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
            {
                Text = "Submitted by **" + approvalRequestsInfo.requesterName + "**",
                Type = "TextBlock"
            });

            // A pending request gets Approve and Reject buttons. After a decision, the same header
            // and text are rebuilt with a result line and no buttons.
            if (!isResponse)
            {
                List<Schema.AdaptiveCard.Actions.Action> actions = new List<Schema.AdaptiveCard.Actions.Action>();

                // Verb is the WorkflowApprovalUnit card type followed by "-approve", and Data
                // wraps the whole request info under a property named approvalRequestsInfo so it
                // travels with the action.
                Schema.AdaptiveCard.Actions.ActionExecute approveAction = new Schema.AdaptiveCard.Actions.ActionExecute
                {
                    Title = "Approve",
                    Verb = $"{Schema.AdaptiveCard.AdativeCardType.WorkflowApprovalUnit}-approve",
                    Data = new { approvalRequestsInfo },
                    Style = "Positive"
                };
                actions.Add(approveAction);

                // Carries the same Data as Approve; only the title, the "-reject" verb suffix and
                // the Destructive style differ.
                Schema.AdaptiveCard.Actions.ActionExecute rejectAction = new Schema.AdaptiveCard.Actions.ActionExecute
                {
                    Title = "Reject",
                    Verb = $"{Schema.AdaptiveCard.AdativeCardType.WorkflowApprovalUnit}-reject",
                    Data = new { approvalRequestsInfo },
                    Style = "Destructive"
                };
                actions.Add(rejectAction);

                Schema.AdaptiveCard.AdaptiveCard card = new Schema.AdaptiveCard.AdaptiveCard
                {
                    Body = adaptiveCardContent,
                    Actions = actions
                };
                return card;
            }
            else
            {
                // Only 1 counts as approval, so any other value, including the default -1, shows
                // rejection in warning color; response 0 gives "**Rejected** Successfully".
                string responseTitle = response == 1 ? "Approved" : "Rejected";
                Colors responseColor = response == 1 ? Colors.Good : Colors.WarningText;
                adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
                {
                    Text = "**" + responseTitle + "** Successfully",
                    Type = "TextBlock",
                    Color = responseColor
                });

                // The result card has no Actions, so nothing on it can be pressed again.
                Schema.AdaptiveCard.AdaptiveCard card = new Schema.AdaptiveCard.AdaptiveCard
                {
                    Body = adaptiveCardContent,
                };
                return card;

            }
        }

        private List<dynamic> GenerateAdaptiveCard1()
        {
            List<dynamic> adaptiveCardContent = new List<dynamic>();

            // The image and headings are fixed; only the file buttons depend on the file list.
            var catImage = new Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.CardElements.Image()
            {
                Url = new Uri("https://adaptivecards.io/content/cats/1.png"),
                Size = ImageSize.Medium,
                AltText = "Logo",
            };
            adaptiveCardContent.Add(catImage);

            var reportTextBlock = new TextBlock()
            {
                Text = "Users Schedule Report",
                Size = FontSize.Large,
                Weight = FontWeight.Bolder,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            adaptiveCardContent.Add(reportTextBlock);

            var findFilesTextBlock = new TextBlock()
            {
                Text = "Find your schedule reports below.",
                Weight = FontWeight.Bolder,
            };
            adaptiveCardContent.Add(findFilesTextBlock);

            // Each file gets its own ActionSet holding one OpenUrl button titled with the file
            // name.
            foreach (var file in spoFileInfoList)
            {
                ActionOpenUrl actionOpenUrl = new ActionOpenUrl
                {
                    Title = file.Name,
                    Url = new Uri(file.SharingLink ?? ""),
                    IsEnabled = true,
                };

                ActionSet fileActionSet = new ActionSet();
                fileActionSet.Actions = new List<Schema.AdaptiveCard.Actions.Action>();
                fileActionSet.Actions.Add(actionOpenUrl);

                adaptiveCardContent.Add(fileActionSet);
            }

            return adaptiveCardContent;
        }

        private List<dynamic> GenerateAdaptiveCard2()
        {
            List<dynamic> adaptiveCardContent = new List<dynamic>();

            // Uses the same product-name header as the approval card, without the logo column.
            adaptiveCardContent.Add(new Schema.AdaptiveCard.Containers.ColumnSet
            {
                Columns = new List<AdaptiveCard.Containers.Column>
                {
                    new AdaptiveCard.Containers.Column
                    {
                        Width = Schema.AdaptiveCard.Width.Stretch,
                        Items = new List<Element>
                        {
                            new Schema.AdaptiveCard.CardElements.TextBlock
                            {
                                Text = Zalmevan.ProductCore.AppEnvironment.ProductConfig.productName,
                                Weight = Schema.AdaptiveCard.FontWeight.Bolder,
                                HorizontalAlignment = Schema.AdaptiveCard.HorizontalAlignment.Center,
                                Size = Schema.AdaptiveCard.FontSize.Large
                            }
                        }
                    },
                }
            });

            // The content's name and subject become separate bold lines, and Wrap lets long text
            // run onto further lines instead of being cut.
            adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
            {
                Text = teamsNotifyInfo.Content.Name,
                Size = FontSize.Medium,
                Weight = FontWeight.Bolder,
                HorizontalAlignment = HorizontalAlignment.Left,
                Wrap = true
            });


            adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
            {
                Text = teamsNotifyInfo.Content.Subject,
                Size = FontSize.Medium,
                Weight = FontWeight.Bolder,
                HorizontalAlignment = HorizontalAlignment.Left,
                Wrap = true
            });

            // Adds one wrapped TextBlock per message line, in the content's order.
            foreach (var message in teamsNotifyInfo.Content.Messages)
            {
                adaptiveCardContent.Add(new Schema.AdaptiveCard.CardElements.TextBlock
                {
                    Text = message,
                    Size = FontSize.Medium,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Wrap = true
                });
            }

            foreach (var file in spoFileInfoList)
            {
                ActionOpenUrl actionOpenUrl = new ActionOpenUrl
                {
                    Title = file.Name,
                    Url = new Uri(file.SharingLink ?? ""),
                    IconUrl = GetFileExtentionIconUrl(Path.GetExtension(file.Name)?.TrimStart('.').ToUpperInvariant()) is string iconUrl ? new Uri(iconUrl) : null,
                    IsEnabled = true,
                };

                ActionSet fileActionSet = new ActionSet();
                fileActionSet.Actions = new List<Schema.AdaptiveCard.Actions.Action>();
                fileActionSet.Actions.Add(actionOpenUrl);

                adaptiveCardContent.Add(fileActionSet);
            }

            // Only the first file's password and hint are read, and only when the list is
            // non-empty and that password is set. The hint line is added even when the hint is
            // empty.
            if (spoFileInfoList.Count > 0 && !spoFileInfoList[0].SharingLinkPassword.IsNullOrEmpty())
            {
                adaptiveCardContent.Add(new TextBlock
                {
                    Text = "File link password: " + spoFileInfoList[0].SharingLinkPassword,
                    Size = FontSize.Medium,
                    HorizontalAlignment = HorizontalAlignment.Left,
                });

                adaptiveCardContent.Add(new TextBlock
                {
                    Text = "Password hint: " + spoFileInfoList[0].SharingLinkPasswordHint,
                    Size = FontSize.Medium,
                    HorizontalAlignment = HorizontalAlignment.Left,
                });
            }

            return adaptiveCardContent;
        }

        private List<dynamic> GenerateAdaptiveCard3()
        {
            List<dynamic> adaptiveCardContent = new List<dynamic>();
            return adaptiveCardContent;
        }

        /// <summary>
        /// An extension outside the listed ones, or null, gives null, and the file button then has
        /// no icon. Matching is case-sensitive, so callers upper-case the extension first.
        /// </summary>
        private static string GetFileExtentionIconUrl(string fileExtension)
        {
            // XLS and XLSX share one icon, as PDF and AdvancePDF do, and every URL is built on the
            // static assets host.
            string icon = fileExtension switch
            {
                "HTML" => WebSiteLink.staticAssetsHost + "/images/common-icon/html-icon.png",
                "PDF" => WebSiteLink.staticAssetsHost + "/images/common-icon/pdf-icon.png",
                "CSV" => WebSiteLink.staticAssetsHost + "/images/common-icon/csv-icon.png",
                "XLS" => WebSiteLink.staticAssetsHost + "/images/common-icon/xls-icon.png",
                "XLSX" => WebSiteLink.staticAssetsHost + "/images/common-icon/xls-icon.png",
                "RAW" => WebSiteLink.staticAssetsHost + "/images/common-icon/raw-icon.png",
                "AdvancePDF" => WebSiteLink.staticAssetsHost + "/images/common-icon/pdf-icon.png",
                "ZIP" => WebSiteLink.staticAssetsHost + "/images/common-icon/zip-icon.png",
                _ => null,
            };
            return icon;
        }
    }
}
