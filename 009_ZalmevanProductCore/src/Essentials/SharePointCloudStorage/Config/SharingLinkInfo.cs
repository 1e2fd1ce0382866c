/*
 * Describes the scope, permission, password, expiry and recipients of a SharePoint sharing link.
 * Default builds a view-only link for specific users.
 */
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Notification.Schema;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

public class SharingLinkInfo
{
    public SharingLinkScope Scope { get; set; }
    public SharingLinkPermissionType Type { get; set; }
    public string Password { get; set; } = string.Empty;
    public string PasswordHint { get; set; } = string.Empty;
    public int ExpireDays { get; set; }
    public List<RecipientIdentity> RecipientsInfo { get; set; } = new List<RecipientIdentity>();
    /// <summary>
    /// Rebuilt on each read. Emails are compared ordinally, so two recipients with the same address
    /// count once, but case variants count separately. RecipientsInfo must not be null.
    /// </summary>
    public List<string> RecipientsList => RecipientsInfo.Select(r => r.Email).Distinct().ToList();

    /// <summary>
    /// Assigns the given list itself rather than a copy. ExpireDays stays 0 and the password fields
    /// stay empty.
    /// </summary>
    public static SharingLinkInfo Default(List<RecipientIdentity> recipients)
    {
        return new SharingLinkInfo
        {
            Scope = SharingLinkScope.users,
            Type = SharingLinkPermissionType.view,
            RecipientsInfo = recipients
        };
    }
}
