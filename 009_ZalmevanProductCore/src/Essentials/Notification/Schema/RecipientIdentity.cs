/*
 * Holds one notification recipient and decides identity by its kind. A user who is custom or has
 * no DroidId is matched by email, ignoring case. Any other user is matched by DroidId, and a
 * non-user by TenantId plus ObjectId. GetHashCode follows the same three branches, so equal
 * recipients hash alike when both sides fall in the same branch.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Notification.Schema
{
    public class RecipientIdentity
    {
        public Guid DroidId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string ObjectId { get; set; } = string.Empty;

        public int TenantId { get; set; }
        public bool CustomRecipientWithTenant { get; set; }
        public bool IsRecipientFound { get; set; } = true;
        public string MessageId { get; set; } = string.Empty;
        public bool IsCustom { get; set; }
        public bool IsUser { get; set; }


        public RecipientIdentity() { }

        /// <summary>
        /// When displayName is null or empty, the name is derived from the email by
        /// ParseUtil.GetUserNameFromEmail.
        /// </summary>
        public RecipientIdentity(string email, bool isUser = true, string? objectId = null, bool isCustom = true, string? displayName = null)
        {
            Email = email;
            IsUser = isUser;
            ObjectId = objectId;
            IsCustom = isCustom;
            DisplayName = displayName.IsNullOrEmpty() ? ParseUtil.GetUserNameFromEmail(email) : displayName;
        }

        public override bool Equals(object? obj)
        {
            var other = obj as RecipientIdentity;

            if (other == null)
            {
                return false;
            }

            if (IsUser && (IsCustom || DroidId == Guid.Empty))
            {
                return string.Equals(Email, other.Email, StringComparison.OrdinalIgnoreCase);
            }

            if (IsUser)
            {
                return DroidId == other.DroidId;
            }

            // ObjectId is compared with ordinal, case-sensitive string equality.
            return TenantId == other.TenantId && ObjectId == other.ObjectId;
        }

        public override int GetHashCode()
        {
            if (IsUser && (IsCustom || DroidId == Guid.Empty))
            {
                // A null Email hashes as an empty string, so it does not throw.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Email ?? string.Empty);
            }

            if (IsUser)
            {
                return DroidId.GetHashCode();
            }

            return HashCode.Combine(TenantId, ObjectId);
        }
    }
}
