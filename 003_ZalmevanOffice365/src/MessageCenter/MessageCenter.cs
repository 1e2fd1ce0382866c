/*
 * Models one Message Center message read from JSON and flattens it into columns and derived flags.
 * Transform must run after the JSON properties are filled. It reads the named Details entries,
 * including per-OS feature status JSON, and pulls the Platforms and Services list and the rollout
 * windows out of the body HTML. It then writes each list as a JSON string and computes counts and
 * deadline values against the current UTC clock, so those derived values describe the moment
 * Transform ran. Two instances are equal when tenant and message id match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Newtonsoft.Json;

namespace Zalmevan.Office365.MessageCenter;

public class MessageCenter:ReportsAPI
{
    /// <summary>
    /// Singleline lets "." cross newlines, so a lazy capture can span wrapped text until
    /// RolloutLineEnd stops it.
    /// </summary>
    private const RegexOptions RolloutRegexOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    // The next list item, block, or line break closes a labelled rollout line.
    private const string RolloutLineEnd = @"(?=</?(?:li|p|div|ul|ol|tr|td|h[1-6])\b|<br|$)";

    /// <summary>
    /// Up to 40 characters other than ':', '&lt;' or '.' may sit between the label and its colon,
    /// so "Targeted Release (Standard):" still matches; group 1 is the text up to the next block
    /// tag or &lt;br&gt;.
    /// </summary>
    private static readonly Regex TargetedReleaseLine = new Regex(@"Targeted\s+Release[^:<.]{0,40}:\s*(.*?)" + RolloutLineEnd, RolloutRegexOptions);
    /// <summary>
    /// Covers the inline form "General Availability (Worldwide, GCC): ...", where the parenthesis
    /// must mention Worldwide somewhere inside it.
    /// </summary>
    private static readonly Regex GeneralAvailabilityWorldwideLine = new Regex(@"General\s+Availability\s*:?\s*\([^)]*Worldwide[^)]*\)\s*:\s*(.*?)" + RolloutLineEnd, RolloutRegexOptions);
    /// <summary>
    /// Covers the nested form, where the heading closes and a &lt;ul&gt; follows whose item reads
    /// "Worldwide: ..."; the (?!&lt;/ul&gt;) guard keeps the search inside that first list.
    /// </summary>
    private static readonly Regex NestedGeneralAvailabilityWorldwideLine = new Regex(@"General\s+Availability\s*(?:</[^>]+>\s*)+<ul[^>]*>(?:(?!</ul>).)*?Worldwide\s*:\s*(.*?)" + RolloutLineEnd, RolloutRegexOptions);
    /// <summary>
    /// Group 1 is the optional qualifier, group 2 the month and group 3 the year; "mid-March 2025"
    /// gives "mid", "March", "2025".
    /// </summary>
    private static readonly Regex RolloutDate = new Regex(@"(?:(?:the\s+)?(early|mid|late|end\s+of)[\s-]+)?(January|February|March|April|May|June|July|August|September|October|November|December)\s+(\d{4})", RolloutRegexOptions);

    public virtual int   tenantId                { get; set; }
    public virtual DateTime? StartDateTime        { get; set; }
    public virtual DateTime? EndDateTime          { get; set; }
    public virtual string Title                   { get; set; }
    [JsonProperty("services")] public virtual List<String> ServiceList { get; set; }
    public virtual string Services                { get; set; }
    public virtual string Platform                { get; set; }
    [JsonProperty("lastModifiedDateTime")] public virtual DateTime LastUpdated     { get; set; }
    [JsonProperty("id")] public virtual string MessageId             { get; set; }

    [JsonProperty("actionRequiredByDateTime")]
    public virtual DateTime? ActBy               { get; set; }
    public virtual ServiceUpdateSeverity Severity  { get; set; }
    public virtual string StatusForOrg            { get; set; }
    [JsonProperty("tags")] public virtual List<string> TagList           { get; set; }
    public virtual string Tags                    { get; set; }
    public virtual string Category                { get; set; }
    public virtual int? CategoryCode               { get; set; }
    public virtual string RoadmapIds              { get; set; }
    public virtual List<Details> Details            { get; set; }
    public virtual MessageCenterBody Body               { get; set; }
    public virtual string PlatformsServices       { get; set; }
    public virtual string TargetedRelease         { get; set; }
    public virtual string TimingOfChange          { get; set; }

    // Per-OS status and last update from the FeatureStatusJson detail.
    public virtual string StatusForOrgOnAndroid   { get; set; }
    public virtual string StatusForOrgOnDesktop   { get; set; }
    public virtual string StatusForOrgOnIOS       { get; set; }
    public virtual string StatusForOrgOnLinux     { get; set; }
    public virtual string StatusForOrgOnMac       { get; set; }
    public virtual string StatusForOrgOnWeb       { get; set; }
    public virtual DateTime? LastUpdateTimeOnAndroid { get; set; }
    public virtual DateTime? LastUpdateTimeOnDesktop { get; set; }
    public virtual DateTime? LastUpdateTimeOnIOS     { get; set; }
    public virtual DateTime? LastUpdateTimeOnLinux   { get; set; }
    public virtual DateTime? LastUpdateTimeOnMac     { get; set; }
    public virtual DateTime? LastUpdateTimeOnWeb     { get; set; }
    public virtual DateTime?  LastUpdateTimeOnAll     { get; set; }
    
    public virtual string Summary                 { get; set; }

    // Derived
    public virtual int     ServiceCount          { get; set; }
    public virtual bool    AffectsMultipleServices { get; set; }
    public virtual bool    HasRoadmapLink         { get; set; }
    public virtual bool?   IsMajorChange          { get; set; }
    public virtual bool?   HasAttachments         { get; set; }
    // ViewPoint is the admin's read/archive/favorite state; IsRead/
    // IsArchived/IsFavorited below flatten it for filtering.
    public virtual MessageCenterViewPoint ViewPoint        { get; set; }
    public virtual bool?   IsRead                 { get; set; }
    public virtual bool?   IsArchived             { get; set; }
    public virtual bool?   IsFavorited            { get; set; }
    public virtual int     RoadmapCount           { get; set; }
    public virtual int     TagCount               { get; set; }
    public virtual int     DaysSinceLastUpdated   { get; set; }
    public virtual int?    DaysUntilActionRequired { get; set; }
    public virtual Urgency UrgencyLevel           { get; set; }
    public virtual bool    RequiresImmediateAttention { get; set; }
    public virtual bool    IsOverdue              { get; set; }

    /// <summary>
    /// Uses fractional days including time of day: 5.5 days ahead gives High, 13.9 gives Medium,
    /// and a past deadline is negative and so Critical.
    /// </summary>
    private static Urgency GetUrgencyLevel(DateTime? actBy)
    {
        if (!actBy.HasValue) return Urgency.None;
        var days = (actBy.Value - DateTime.UtcNow).TotalDays;
        if (days < 3)  return Urgency.Critical;
        if (days < 7)  return Urgency.High;
        if (days < 14) return Urgency.Medium;
        return Urgency.Low;
    }

    public virtual String GetTableName() => MessageCenterMap.tableName;

    /// <summary>
    /// Requires the exact runtime type, so a subclass instance never equals a MessageCenter.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || obj.GetType() != typeof (MessageCenter))
        {
            return false;
        }

        var messageCenter = (MessageCenter) obj;
        return TenantId == messageCenter.TenantId && MessageId == messageCenter.MessageId;
    }

    /// <summary>
    /// Hashes the same two values Equals compares, joined as "tenant|messageId", so equal objects
    /// hash alike; a null MessageId joins as an empty string.
    /// </summary>
    public override int GetHashCode()
    {
        var list = new List<object>{ TenantId, MessageId };
        return String.Join("|", list).GetHashCode();
    }

    /// <summary>
    /// A null list stays null rather than "[]", so the column tells an absent list from an empty
    /// one.
    /// </summary>
    private static string ToListOfString(IEnumerable<string> items)
    {
        return items == null ? null : JsonConvert.SerializeObject(items);
    }

    private static string ToPlainText(string html)
    {
        // Tags are removed with nothing between them, then entities are decoded and trailing
        // periods trimmed: "<b>Teams</b>." becomes "Teams".
        return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", string.Empty)).Trim().TrimEnd('.').Trim();
    }

    /// <summary>
    /// Returns the rollout window named on the first matching line of a HTML document.
    /// </summary>
    /// <param name="html">The HTML document to search.</param>
    /// <param name="linePatterns">The line patterns to try, in order.</param>
    /// <returns>The rollout window if a line was found, or null.</returns>
    private static string GetRolloutWindow(string html, params Regex[] linePatterns)
    {
        // Select is lazy, so patterns run in the given order and those after the first success are
        // never evaluated; no success leaves m null.
        var m = linePatterns.Select(pattern => pattern.Match(html)).FirstOrDefault(match => match.Success);

        if (m == null)
        {
            return null;
        }

        // Tags become spaces here, unlike ToPlainText, so words split by markup do not fuse before
        // whitespace is collapsed below.
        var line = WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", " "));
        // Drops "(previously ...)" notes so an older, superseded date is not taken as the first
        // date in the line.
        line = Regex.Replace(line, @"\(\s*previously[^)]*\)", " ", RegexOptions.IgnoreCase);
        line = Regex.Replace(line, @"\s+", " ").Trim().TrimEnd('.').Trim();

        if (string.IsNullOrEmpty(line))
        {
            return null;
        }

        // The first date in the line is taken as the start of the window.
        var datesThatAreWindow = RolloutDate.Match(line);

        if (!datesThatAreWindow.Success)
        {
            // A line with no month-year date is returned as cleaned text, such as a phrase without
            // a date.
            return line;
        }

        // A line whose only date follows "complete" carries no rollout window.
        var complete = Regex.Match(line, @"\bcomplete", RegexOptions.IgnoreCase);

        // "Rollout will be complete by April 2025" returns null, because its only date comes after
        // "complete".
        if (complete.Success && datesThatAreWindow.Index > complete.Index)
        {
            return null;
        }

        // The date after "complete" closes the window.
        var toEndDate = complete.Success
            ? RolloutDate.Match(line, complete.Index)
            : Match.Empty;
        // The qualifier and month are formatted on their own; the year is added separately so the
        // same-year case can print it once.
        var start = ToRolloutPeriod(datesThatAreWindow);

        var startYear = datesThatAreWindow.Groups[3].Value;

        // && binds tighter than ||, so a single date, or an end equal to the start in period and
        // year, yields one period such as "Mid March 2025".
        if (!toEndDate.Success || ToRolloutPeriod(toEndDate) == start &&  toEndDate.Groups[3].Value == startYear) 
        {
            return start + " " + startYear;
        }

        // "early March 2025 ... complete late April 2025" gives "Early March to Late April 2025";
        // "late December 2024 ... complete early January 2025" gives "Late December 2024 to Early
        // January 2025".
        return toEndDate.Groups[3].Value == startYear
            ? $"{start} to {ToRolloutPeriod(toEndDate)} {startYear}"
            : $"{start} {startYear} to {ToRolloutPeriod(toEndDate)} {toEndDate.Groups[3].Value}";
    }

    /// <summary>
    /// Without a qualifier only the month is returned; "end of" is reported as "late", so "end of
    /// June" becomes "Late June".
    /// </summary>
    private static string ToRolloutPeriod(Match date)
    {
        if (!date.Groups[1].Success)
        {
            return Sentence(date.Groups[2].Value);
        }

        // Collapses inner whitespace so "end   of" compares equal to "end of".
        var qualifier = Regex.Replace(date.Groups[1].Value, @"\s+", " ").ToLower();

        return Sentence(qualifier == "end of" ? "late" : qualifier) + " " + Sentence(date.Groups[2].Value);
    }

    /// <summary>
    /// Needs a non-empty value because value[0] is read; "MARCH" becomes "March".
    /// </summary>
    internal static string Sentence(string value)
    {
        return char.ToUpper(value[0]) + value.Substring(1).ToLower();
    }

    /// <summary>
    /// Known API statuses get display labels; any other value, including null, passes through
    /// unchanged.
    /// </summary>
    private static string MapStatus(string apiStatus) => apiStatus switch
    {
        "Launched"                       => "Launched",
        "InRollout"                      => "Rolling out",
        "Scheduled"                      => "Scheduled",
        "FeatureRolloutStatusNotSupported" => "Not tracked",
        _                                => apiStatus,
    };

    public override void Transform(object parentObject, object relatedObject)
    {
        List<int> roadmapIds = null;
        List<string> platformsServices = null;

        if (Details != null && Details.Any())
        {
            // Entries with an empty name are dropped, and for a repeated name the first value
            // wins.
            var detailsByName = Details.Where(d => !string.IsNullOrEmpty(d.Name))
                                        .GroupBy(d => d.Name)
                                        .ToDictionary(g => g.Key, g => g.First().Value);
            if (detailsByName.TryGetValue("RoadmapIds", out var roadmapIdsStr) && !string.IsNullOrWhiteSpace(roadmapIdsStr))
            {
                // "123, abc ,456" yields [123, 456]; if no part parses, the list is empty, so
                // RoadmapIds becomes "[]" and HasRoadmapLink is false.
                roadmapIds = roadmapIdsStr.Split(',')
                                          .Select(x => x.Trim())
                                          .Select(x => int.TryParse(x, out var rid) ? (int?) rid : null)
                                          .Where(x => x.HasValue)
                                          .Select(x => x.Value)
                                          .ToList();
            }
            // A missing detail leaves the current Platform or Summary value untouched.
            if (detailsByName.TryGetValue("Platforms", out var platformStr))     Platform = platformStr;
            if (detailsByName.TryGetValue("Summary",   out var summaryStr))      Summary  = summaryStr;
            if (detailsByName.TryGetValue("FeatureStatusJson", out var statusJson))
            {
                // The parse runs inside ExceptionUtil.JustTry; the properties are set one item at
                // a time, so they hold whatever was assigned before any failure.
                ExceptionUtil.JustTry(() =>
                    {
                        var statusMap = JsonConvert.DeserializeObject<Dictionary<string, List<dynamic>>>(statusJson);
                        if (statusMap is { Count: > 0 })
                        {
                            // Only the list under the first key is read; any further keys are not
                            // consulted.
                            var entry = statusMap.First().Value;
                            foreach (var item in entry)
                            {
                                string itemPlatform = item.Platform != null ? (string) item.Platform : null;
                                string itemStatus = item.Status != null ? MapStatus((string) item.Status) : null;
                                // A time is kept only when the dynamic value is a JValue holding a
                                // DateTime, as Json.NET produces for date-like strings; otherwise
                                // it is null.
                                DateTime? itemUpdated = (item.LastUpdateTime as Newtonsoft.Json.Linq.JValue)?.Value as DateTime?;
                                // Platform names match case-insensitively; an unknown name is
                                // skipped, a later entry for the same platform overwrites an
                                // earlier one, and "all" records only a time.
                                switch (itemPlatform?.ToLowerInvariant())
                                {
                                    case "android": StatusForOrgOnAndroid = itemStatus; LastUpdateTimeOnAndroid = itemUpdated; break;
                                    case "desktop": StatusForOrgOnDesktop = itemStatus; LastUpdateTimeOnDesktop = itemUpdated; break;
                                    case "ios":     StatusForOrgOnIOS     = itemStatus; LastUpdateTimeOnIOS     = itemUpdated; break;
                                    case "linux":   StatusForOrgOnLinux   = itemStatus; LastUpdateTimeOnLinux   = itemUpdated; break;
                                    case "mac":     StatusForOrgOnMac     = itemStatus; LastUpdateTimeOnMac     = itemUpdated; break;
                                    case "web":     StatusForOrgOnWeb     = itemStatus; LastUpdateTimeOnWeb     = itemUpdated; break;
                                    case "all":     LastUpdateTimeOnAll   = itemUpdated; break;
                                }
                            }
                        }
                    }
                    );
            }
        }

        // Message Center names Platforms and Services not as "Name: value" details
        // but as an HTML list in the body (item.body.content):
        //   "Platforms and Services:<br>SharePoint<ul><li>OneDrive for business</li>..</ul>"
        if (!string.IsNullOrEmpty(Body?.Content))
        {
            // The balancing group "depth" counts nested <ul> openings and closings, so the capture
            // ends at the </ul> that matches the first list, not at the first </ul> seen.
            var bulletListOnly = Regex.Match(Body.Content, @"Platforms\s*(?:/|and)\s*Services\s*:?\s*(?:</[^>]+>\s*)*<ul[^>]*>((?>(?!</?ul\b).|<ul[^>]*>(?<depth>)|</ul>(?<-depth>))*(?(depth)(?!)))</ul>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Tried only when there is no plain list: one or more "<p>Name</p><ul>...</ul>" pairs,
            // where each paragraph names a platform or service.
            var mixedBullets = bulletListOnly.Success
                ? Match.Empty
                : Regex.Match(Body.Content, @"Platforms\s*(?:/|and)\s*Services\s*:?\s*(?:</[^>]+>\s*)*((?:<p[^>]*>[^<]+</p>\s*<ul[^>]*>(?>(?!</?ul\b).|<ul[^>]*>(?<depth>)|</ul>(?<-depth>))*(?(depth)(?!))</ul>\s*)+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (bulletListOnly.Success)
            {
                // Strip nested <ul>..</ul> bodies first, or an item with a child list would read back its whole subtree.
                var topLevelContent = Regex.Replace(bulletListOnly.Groups[1].Value, @"<ul[^>]*>(?>(?!</?ul\b).|<ul[^>]*>(?<depth>)|</ul>(?<-depth>))*(?(depth)(?!))</ul>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Each top-level <li> becomes one plain-text entry; items that are empty after
                // stripping are dropped.
                platformsServices = Regex.Matches(topLevelContent, @"<li[^>]*>(.*?)</li>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                                         .Select(item => ToPlainText(item.Groups[1].Value))
                                         .Where(item => !string.IsNullOrEmpty(item))
                                         .ToList();
            }
            else if (mixedBullets.Success)
            {
                // Only the paragraph headings are kept; the bullet lists under them are not read.
                platformsServices = Regex.Matches(mixedBullets.Groups[1].Value, @"<p[^>]*>([^<]+)</p>", RegexOptions.IgnoreCase)
                                         .Select(item => ToPlainText(item.Groups[1].Value))
                                         .Where(item => !string.IsNullOrEmpty(item))
                                         .ToList();
            }
            else
            {
                // Fallback for a single value: at least one closing tag must follow the label,
                // then text up to the next tag, so "Platforms and Services:</b> Teams<br>" gives
                // "Teams".
                var leftover = Regex.Match(Body.Content, @"Platforms\s*(?:/|and)\s*Services\s*:?\s*(?:</[^>]+>)+([^<]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var single = leftover.Success ? ToPlainText(leftover.Groups[1].Value) : null;
                if (!string.IsNullOrEmpty(single)) platformsServices = new List<string> { single };
            }
        }

        CategoryCode = EnumUtil.intEnumParser(Category, ServiceUpdateCategory.UnknownFutureValue, true, false);
        // A null ViewPoint leaves all three flags null rather than false.
        IsRead       = ViewPoint?.IsRead;
        IsArchived   = ViewPoint?.IsArchived;
        IsFavorited  = ViewPoint?.IsFavorited;

        // A plain-text body breaks its lines with newlines; the rollout lines end at <br>.
        var phraseMergeLine = string.Equals(Body?.ContentType, "text", StringComparison.OrdinalIgnoreCase)
            ? Body.Content?.Replace("\n", "<br>")
            : Body?.Content;
        // Targeted release and worldwide availability are searched separately, and either comes
        // back null when no matching line or no usable date is found.
        TargetedRelease = string.IsNullOrEmpty(phraseMergeLine) ? null : GetRolloutWindow(phraseMergeLine, TargetedReleaseLine);
        // The inline General Availability form is tried before the nested list form.
        TimingOfChange  = string.IsNullOrEmpty(phraseMergeLine) ? null : GetRolloutWindow(phraseMergeLine, GeneralAvailabilityWorldwideLine, NestedGeneralAvailabilityWorldwideLine);

        // These columns are rebuilt from the lists on every call, replacing earlier values.
        this.Services = ToListOfString(ServiceList);
        Tags          = ToListOfString(TagList);
        RoadmapIds    = ToListOfString(roadmapIds?.Select(id => id.ToString()));
        PlatformsServices = ToListOfString(platformsServices);
        ServiceCount          = ServiceList?.Count ?? 0;
        AffectsMultipleServices = ServiceCount > 1;
        RoadmapCount          = roadmapIds?.Count ?? 0;
        TagCount              = TagList?.Count ?? 0;
        HasRoadmapLink        = roadmapIds != null && roadmapIds.Count > 0;
        // The cast truncates, so 2.9 days since the last update counts as 2.
        DaysSinceLastUpdated  = (int) (DateTime.UtcNow - LastUpdated).TotalDays;
        // Compares calendar dates, ignoring the time of day: a deadline at 00:30 tomorrow seen at
        // 23:50 today gives 1, and a past date gives a negative number.
        DaysUntilActionRequired = ActBy.HasValue ? (ActBy.Value.Date - DateTime.UtcNow.Date).Days : (int?) null;
        UrgencyLevel          = GetUrgencyLevel(ActBy);
        // Needs both high severity and a deadline under 7 days away, which includes one already
        // past.
        RequiresImmediateAttention = Severity == ServiceUpdateSeverity.High &&
                                    (UrgencyLevel == Urgency.Critical || UrgencyLevel == Urgency.High);
        // Compares exact instants, so a deadline earlier today is overdue while
        // DaysUntilActionRequired still reads 0.
        IsOverdue             = ActBy.HasValue && ActBy.Value < DateTime.UtcNow;
    }
}
