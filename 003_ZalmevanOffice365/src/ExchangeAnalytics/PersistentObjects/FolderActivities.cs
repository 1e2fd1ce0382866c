/*
 * Records one observed change on a mailbox folder, with fields for the old and new parent folder
 * and for generic previous and current values.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
	public class FolderActivities
	{
		public virtual DateTime updatedTime { get; set; }
		public virtual int tenantId { get; set; }
		public virtual Guid mailboxId { get; set; }
		public virtual Guid Guid { get; set; }
		public virtual string folderId { get; set; }
		public virtual string folderName { get; set; }
		public virtual int activityType { get; set; }
		public virtual string comments { get; set; }
		public virtual string ParentFolderId_oldValue { get; set; }
		public virtual string ParentFolderId_changedValue { get; set; }
		public virtual string previousValue { get; set; }
		public virtual string currentValue { get; set; }

		/// <summary>
		/// Two records are equal only when tenant, mailbox, folder, comments and updatedTime all
		/// match. Activities on the same folder at other times or with other comments stay
		/// distinct.
		/// </summary>
		public override bool Equals(object obj)
		{
			var folderActivities = (FolderActivities)obj;
			if (folderActivities?.tenantId == tenantId && folderActivities.mailboxId == mailboxId && folderActivities?.folderId == folderId && folderActivities?.comments == comments && folderActivities?.updatedTime == updatedTime)
				return true;
			return false;
		}
		public override int GetHashCode()
		{
			// Uses the same five fields, with updatedTime in its string form. Equal records hash
			// alike, and times that differ only below that string's precision share a hash yet
			// remain unequal.
			return (tenantId + "|" + mailboxId + "|" + folderId + "|" + comments + "|" + updatedTime).GetHashCode();
		}
	}
}
