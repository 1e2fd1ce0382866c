/*
 * Assembles the HTML bodies of system mails from fragments that MailTemplateLoader has read,
 * leaving placeholders such as {paragraph1} or {table} for the sender to fill through
 * MailTemplateLoader.ReplaceContents. The fragment fields are static initializers that index
 * MailTemplateLoader.AllTemplates, so MailTemplateLoader.Initialize must have loaded the folder
 * before this class is first touched; a missing key then fails the type initializer. Initialize
 * concatenates fragments for each mail and wraps each body in the 'Header' template through
 * CreateTemplate, storing the result in the matching static field.
 */
using System;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.Essentials.MailTemplates
{
    public class MailTemplates
    {
        /// <summary>
        /// Finished mail bodies with open placeholders, set by Initialize;
        /// DisabledEmailExceptAdmin, TenantExpiry and NotifySchedulersOnHoldState are not assigned
        /// there and remain null.
        /// </summary>
        public static string DisabledEmailExceptAdmin = null;
        public static string TenantExpiry = null;
        public static string InvitingAdmin = null;
        public static string RequestAccess = null;
        public static string SubscribeRequest = null;

        public static string NotifySchedulersOnHoldState = null;
        public static string MailReportsForOnHoldScheduler = null;

        public static string MailInfoForDeprecatedAlertsAndScheduledReports = null;

        public static string WarningNotifyAdminsOfDiskUsageAlert = null;
        public static string StopNotifyAdminsOfDiskUsageAlert = null;

        public static string MailForHigherPSVersionRequirement = null;

        /// <summary>
        /// Static initializers run in textual order when the type is first used; greetings is a
        /// TextColumn whose {content} holds 'Hello {greetingsName},', leaving {greetingsName} open
        /// for ReplaceContents.
        /// </summary>
        public static string greetings = MailTemplateLoader.GetGreetingsTemplate();
        /// <summary>
        /// Raw fragments are read once here, so a later MailTemplateLoader.Initialize that replaces
        /// dictionary entries does not change these fields.
        /// </summary>
        public static string TextColumn = MailTemplateLoader.AllTemplates["TextColumn"];
        public static string TextColumn2 = MailTemplateLoader.AllTemplates["TextColumn2"];
        public static string Button = MailTemplateLoader.AllTemplates["Button"];
        public static string Table = MailTemplateLoader.AllTemplates["Table"];
        public static string TableRow = MailTemplateLoader.AllTemplates["TableRow"];
        public static string emptyColumnHeight30 = MailTemplateLoader.AllTemplates["EmptyColumnHeight30"];
        public static string emptyColumnHeight10 = MailTemplateLoader.AllTemplates["EmptyColumnHeight10"];
        public static string SubHeader = MailTemplateLoader.AllTemplates["SubHeader"];

        /// <summary>
        /// Names of the template files (as MailTemplateLoader keys them) that the alert mails read
        /// through MailTemplateLoader.Get.
        /// </summary>
        public static string AlertCompareTo = nameof(AlertCompareTo);
        public static string AlertCount = nameof(AlertCount);
        public static string AlertCountWithDuration = nameof(AlertCountWithDuration);
        public static string AlertNotification = nameof(AlertNotification);
        public static string AlertPercentageDecrement = nameof(AlertPercentageDecrement);
        public static string AlertPercentageIncrement = nameof(AlertPercentageIncrement);
        public static string AlertPolicyLabel = nameof(AlertPolicyLabel);
        public static string AlertPolicyLabelExternalLayer = nameof(AlertPolicyLabelExternalLayer);
        public static string AlertPolicyRow = nameof(AlertPolicyRow);
        public static string AlertPolicyRowCount = nameof(AlertPolicyRowCount);
        public static string AlertSuccessSummary = nameof(AlertSuccessSummary);
        public static string AlertSummary = nameof(AlertSummary);
        public static string AlertSummaryHeaderCount = nameof(AlertSummaryHeaderCount);
        public static string ExternalLayer = nameof(ExternalLayer);
        public static string InvestigatingAlertImage = nameof(InvestigatingAlertImage);
        public static string OpenAlertImage = nameof(OpenAlertImage);
        public static string ScheduleHeader = nameof(ScheduleHeader);
        public static string TableCellWithGrayText = nameof(TableCellWithGrayText);
        public static string TableHeaderCell = nameof(TableHeaderCell);
        public static string TableHeaderCellWithAsterisk = nameof(TableHeaderCellWithAsterisk);
        public static string TotalAlertImage = nameof(TotalAlertImage);
        public static string ZalmeVanHeader = nameof(ZalmeVanHeader);

        /// <summary>
        /// Both are computed on every read, so they use the current ProductConfig and WebSiteLink
        /// values rather than those present at type initialization.
        /// </summary>
        public static string NotesContent { get => @$"<i>Note: This email was automatically generated. <span style=""color: darkgray;"">({ProductConfig.companyName} has authorized {ProductConfig.productName} to send emails.)</span></i>"; }
        public static string FeelFreeToContactSupport { get => @$"Feel free to contact {ProductConfig.companyName} <a href=""{WebSiteLink.supportUrl}"" style=""color: #006d35""> <b>support</b></a> for any queries."; }

        

        public static void Initialize()
        {
            // TextColumn.Replace('{content}', '{paragraphN}') turns a column into a slot named
            // paragraphN; for example, ReplaceContents with the entry paragraph1 = 'Welcome' later
            // yields that column with 'Welcome' in it.
            InvitingAdmin = greetings + TextColumn.Replace("{content}", "{paragraph1}")
                + emptyColumnHeight30 + MailTemplateLoader.AllTemplates["ProductAccessNotes"]
                + emptyColumnHeight30 + TextColumn.Replace("{content}", "{paragraph2}")
                + MailTemplateLoader.AllTemplates["Regards"] + emptyColumnHeight30;
            // CreateTemplate puts the body into Header's {content}; the body's own {content} slots
            // were renamed above, so they are not filled by this step.
            InvitingAdmin = MailTemplateLoader.CreateTemplate(InvitingAdmin);

            RequestAccess = greetings + TextColumn.Replace("{content}", "{paragraph1}")
                + emptyColumnHeight10 + TextColumn2.Replace("{content}", "{paragraph2}")
                + emptyColumnHeight10 + TextColumn.Replace("{content}", "{paragraph3}") + emptyColumnHeight30;
            RequestAccess = MailTemplateLoader.CreateTemplate(RequestAccess);

            SubscribeRequest = greetings + TextColumn.Replace("{content}", "{paragraph1}")
                + emptyColumnHeight10 + TextColumn.Replace("{content}", "{paragraph2}")
                + TextColumn.Replace("{content}", "{paragraph3}")
                + TextColumn.Replace("{content}", Table.Replace("{value}", "{table}"))
                + emptyColumnHeight10 + TextColumn.Replace("{content}", "{paragraph4}")
                + Button.Replace("{link}", "{link}").Replace("{buttonName}", "{buttonName}")
                + emptyColumnHeight30;
            SubscribeRequest = MailTemplateLoader.CreateTemplate(SubscribeRequest);


            // Opens with a fixed 'Hello,' column instead of greetings, so no greetingsName entry
            // is needed for this mail.
            MailReportsForOnHoldScheduler = MailTemplateLoader.AllTemplates["TextColumn"].Replace("{content}", "Hello,") + TextColumn.Replace("{content}", "{paragraph1}")
                + TextColumn.Replace("{content}", "{paragraph2}") + TextColumn.Replace("{content}", "{paragraph3}") + emptyColumnHeight30
                + TextColumn.Replace("{content}", "{paragraph4}") + emptyColumnHeight30;
            MailReportsForOnHoldScheduler = MailTemplateLoader.CreateTemplate(MailReportsForOnHoldScheduler);

            // Same layout as the mail above, except for the fixed 'Hello Admin,' opening.
            MailInfoForDeprecatedAlertsAndScheduledReports = MailTemplateLoader.AllTemplates["TextColumn"].Replace("{content}", "Hello Admin,") + TextColumn.Replace("{content}", "{paragraph1}")
                + TextColumn.Replace("{content}", "{paragraph2}") + TextColumn.Replace("{content}", "{paragraph3}") + emptyColumnHeight30
                + TextColumn.Replace("{content}", "{paragraph4}") + emptyColumnHeight30;
            MailInfoForDeprecatedAlertsAndScheduledReports = MailTemplateLoader.CreateTemplate(MailInfoForDeprecatedAlertsAndScheduledReports);

            // The disk usage mails have no greeting; their whole text goes into paragraph1.
            WarningNotifyAdminsOfDiskUsageAlert = TextColumn.Replace("{content}", "{paragraph1}");
            WarningNotifyAdminsOfDiskUsageAlert = MailTemplateLoader.CreateTemplate(WarningNotifyAdminsOfDiskUsageAlert);

            StopNotifyAdminsOfDiskUsageAlert = TextColumn.Replace("{content}", "{paragraph1}");
            StopNotifyAdminsOfDiskUsageAlert = MailTemplateLoader.CreateTemplate(StopNotifyAdminsOfDiskUsageAlert);

            // Seven paragraph slots, with spacing before the last one; the caller must supply
            // paragraph1 to paragraph7 or the raw placeholders stay in the text.
            MailForHigherPSVersionRequirement = MailTemplateLoader.AllTemplates["TextColumn"].Replace("{content}", "Hello Admin,") + TextColumn.Replace("{content}", "{paragraph1}")
                + TextColumn.Replace("{content}", "{paragraph2}") + TextColumn.Replace("{content}", "{paragraph3}")
                + TextColumn.Replace("{content}", "{paragraph4}") + TextColumn.Replace("{content}", "{paragraph5}") 
                + TextColumn.Replace("{content}", "{paragraph6}") + emptyColumnHeight30
                + TextColumn.Replace("{content}", "{paragraph7}") + emptyColumnHeight30;
            MailForHigherPSVersionRequirement = MailTemplateLoader.CreateTemplate(MailForHigherPSVersionRequirement); 
            
        }

        /// <summary>
        /// Appends subText in gray italics after mainText, so ('Used', '80%') yields 'Used'
        /// followed by '(80%)' in gray.
        /// </summary>
        public static string FormatSubText(string mainText, string subText)
        {
            return mainText + " <i><span style=\"color: darkgray;\">(" + subText + ")</i></span>";
        }
    }
}
