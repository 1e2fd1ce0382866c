/*
 * Adds a fixed set of report, chart, alert, notification, follow-up, mail template and data sync
 * types to IgnoreNullAndMissingResolver's list of types that have null-ignoring attributes. The
 * JSON handling of these payloads depends on that shared list, so Register has to run before any
 * serialization that involves them. Registration works per exact Type.
 */
using Zalmevan.Configurations.Serializers;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.DataSync;

namespace Zalmevan.WebPortal.Operations
{
  public class NullableTypes
  {
    public static void Register()
    {
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (ChartRequestParams));
      // List<ReportRule> and ReportRule are distinct Type values, so each is registered on its
      // own.
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (List<ReportRule>));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (CustomChartRule));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (ReportRule));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (ReportDetails));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (UserActivityFilter));
      // DateTime is a value type, yet it is added here like the other classes.
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (DateTime));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (AlertPolicy));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (AlertSettings));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (EmailTemplateInfo));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (QueryRule));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (NotifierTemplate));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (NotificationRule));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (NotificationEvent));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (NotificationTrigger));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (FollowupRule));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (FollowupInfo));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (MailTemplateSettings));
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (DataSyncObject));
      // Only this exact nested dictionary type is covered. A dictionary with any other key or
      // value types is a different Type and would need its own call.
      IgnoreNullAndMissingResolver.AddIgnoreNullAttributesType(typeof (Dictionary<long, Dictionary<string, SyncObject>>));
    }
  }
}
