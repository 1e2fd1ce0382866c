/*
 * Describes one approver of an approval request and fills in their identity from one of three
 * sources: an email alone, a cached Account looked up by user id, or a ProductUser found in the
 * database by Guid. Every constructor except the parameterless one assigns a fresh
 * approvalResponseId. Verify runs the database lookup and, on a match, overwrites the identity
 * fields with the user's stored values.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Approval.Config
{
    public class ApproverInfo
    {
        /// <summary>
        /// Regenerated on every constructor path except the parameterless one, so two ApproverInfo
        /// objects built for the same person get different ids.
        /// </summary>
        public virtual System.Guid approvalResponseId { get; set; }
        public virtual long userId { get; set; }
        public virtual System.Guid approverGuid { get; set; }
        public virtual int approverObjectType { get; set; }
        public virtual int approverDataSourceType { get; set; }
        public virtual int approverDataSourceTypeId { get; set; }
        public virtual string approverName { get; set; }
        public virtual string approverEmail { get; set; }

        /// <summary>
        /// Leaves every field at its default, including an all-default approvalResponseId.
        /// </summary>
        public ApproverInfo() { }

        public ApproverInfo(string approverEmail)
        {
            this.approverEmail = approverEmail;
            approvalResponseId = Guid.NewGuid();
        }

        public ApproverInfo(long userId)
        {
            // The cache key is the decimal string of userId, for example 42 becomes "42".
            Account account = TableCache.Get<Account>(userId.ToString());
            this.UpdateFromAccount(account);
        }

        /// <summary>
        /// Verify runs first, using only the Guid. If it finds a user, the constructor returns at
        /// once and the email, name and type arguments are ignored in favour of the stored user's
        /// values.
        /// </summary>
        public ApproverInfo(string approverEmail, string approverName = null, System.Guid approverGuid = default(System.Guid), int approverObjectType = 0, int approverDataSourceType = 0, int approverDataSourceTypeId = 0)
        {
            this.approverGuid = approverGuid;
            bool isApproverInfo = this.Verify();
            if (isApproverInfo)
            {
                return;
            }
            // This branch runs only when there is no Guid or no user matched it, so the caller's
            // values are used as given.
            this.approverObjectType = approverObjectType;
            this.approverDataSourceType = approverDataSourceType;
            this.approverDataSourceTypeId = approverDataSourceTypeId;
            this.approverName = approverName;
            this.approverEmail = approverEmail;
            this.approverGuid = approverGuid;
            approvalResponseId = Guid.NewGuid();
        }

        public virtual bool Verify()
        {
            // The database lookups run inside the DelegationContext.App scope, which is disposed
            // when the block exits on any return path.
            using (DelegationContext.App)
            {
                // A default Guid skips both queries and returns false without touching the
                // database.
                if (approverGuid != default(System.Guid))
                {
                    ProductUser user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DroidId", approverGuid), null);
                    if (user != null)
                    {
                        this.UpdateFromProductUser(user);
                        return true;
                    }

                    // This is the fallback match on ObjectId. Because UpdateFromProductUser copies
                    // DroidId into approverGuid, a match here replaces the passed Guid with the
                    // user's DroidId.
                    user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("ObjectId", approverGuid), null);
                    if (user != null)
                    {
                        this.UpdateFromProductUser(user);
                        return true;
                    }
                }

                return false;
            }
        }

        private void UpdateFromAccount(Account accountInfo)
        {
            approvalResponseId = System.Guid.NewGuid();
            userId = accountInfo.id;
            approverGuid = accountInfo.objectId;
            approverEmail = accountInfo.mail;
            approverName = accountInfo.displayName;
            approverDataSourceType = accountInfo.dataSourceType;
            approverDataSourceTypeId = accountInfo.dataSourceTypeId;
            // The object type is set to 1 for account-derived approvers. The same value is used in
            // UpdateFromProductUser.
            approverObjectType = 1;
        }

        private void UpdateFromProductUser(ProductUser userInfo)
        {
            approvalResponseId = Guid.NewGuid();
            userId = userInfo.AccountId;
            // The Guid always becomes DroidId, whichever column produced the match in Verify.
            approverGuid = userInfo.DroidId;
            approverEmail = userInfo.GetMail();
            approverName = userInfo.DisplayName;
            approverDataSourceType = userInfo.DataSourceType;
            approverDataSourceTypeId = userInfo.DataSourceTypeId;
            approverObjectType = 1;
        }
    }
}
