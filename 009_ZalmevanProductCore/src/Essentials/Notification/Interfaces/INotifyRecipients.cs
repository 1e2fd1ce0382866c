/*
 * Lets a notification describe its recipients as display names, raw strings and identities, and
 * builds a small HTML tooltip block.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Notification.Schema;

namespace Zalmevan.ProductCore.Essentials.Notification.Interfaces;

public interface INotifyRecipients
{
    string GetRecipientsString();

    /// <summary>
    /// Skips identities whose DroidId is Guid.Empty; a null RecipientsWithIdentity yields a new
    /// empty list on each read.
    /// </summary>
    public List<Guid> RecipientsDroidIds =>
        RecipientsWithIdentity?
            .Where(recipient => recipient.DroidId != Guid.Empty)
            .Select(recipient => recipient.DroidId)
            .ToList() ?? new List<Guid>();
    List<string> RecipientsDisplayNames { get; }
    List<string>? RecipientsList { get; }
    List<RecipientIdentity>? RecipientsWithIdentity { get; }
    int TotalRecipients { get; }

    /// <summary>
    /// With recipientsCount "3", the count is wrapped in a span and placed before firstLine. A null
    /// or empty count is left out, and both lines are inserted unchanged.
    /// </summary>
    public static string GetSimpleRecipientsStringAsHtml(string firstLine, string secondLine, string? recipientsCount = null)
    {
        if (!recipientsCount.IsNullOrEmpty())
            recipientsCount = $"<span class=\"notification-recipients-count\">{recipientsCount}</span>";

        var toolTip =
            $"<div>\r\n{recipientsCount}{firstLine}\r\n<div>{secondLine}</div>\r\n</div>";

        return toolTip;
    }
}
