/*
 * Carries the outcome of a report export: the exported files, a status message that starts as
 * "Success", and the email and Teams responses, with email starting as NotSent.
 */
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

public class ExportResponse
{
  public List<ScheduledReportFileInfo>? exportedFiles;
    public string statusMessage= "Success";
  public EmailMessageResponse emailResponse = new()
  {
    Status = SendMessageStatusEnum.NotSent
  };
  public BotMessengerResponse teamsResponse = new();
}
