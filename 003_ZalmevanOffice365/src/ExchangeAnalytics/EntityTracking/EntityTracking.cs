using System ;
using System.Collections.Generic ;
using System.Threading.Tasks ;
using Zalmevan.ProductCore.Essentials.Delegation ;
using Zalmevan.ProductCore.Authentication ;

namespace Zalmevan.Office365.ExchangeAnalytics.EntityTracking
{
    /// <summary>
    ///     Tracks Entity and does associated tasks
    /// </summary>
    public abstract class EntityTracking
    {
        /// <summary>
        /// Base for tracked entities; status holds an EntityStatus value stored as an int.
        /// </summary>
        public virtual string id { get ; set ; }
        public virtual int name { get ; set ; }
        public virtual int status { get ; set ; }
        public virtual int onHoldReason { get ; set ; }
        public virtual long addedBy { get ; set ; }
        public virtual DateTime createdDate { get ; set ; }
        public virtual DateTime modifiedDate { get ; set ; }
        public virtual DateTime lastScanTime { get ; set ; }

        public abstract List<object> AddValueToObject ( List<object> list );

        /// <summary>
        /// Checks whether the current user is a super admin or the one who added the entity.
        /// </summary>
        /// <returns></returns>
        public virtual bool VerifyWriteAccess() {
            // Write access is allowed only for a super admin or the account whose id matches
            // addedBy.
            Account user = DelegationContext.GetCurrentContext().user;
            return user.isSuperAdmin || addedBy == user.id;
        }

        /// <summary>
        /// To Set the state to onHold
        /// </summary>
        public virtual void SetOnHoldStatus () {
            // Only ACTIVE and INACTIVE move to their hold states; states that are already on hold,
            // or any other state, stay unchanged, so calling this twice does nothing more.
            if ( status == (int) EntityStatus.ACTIVE ) {
                status = (int) EntityStatus.HOLD_ACTIVE;
            }

            if ( status == (int) EntityStatus.INACTIVE ) {
                status = (int) EntityStatus.HOLD_INACTIVE;
            }
        }

        /// <summary>
        /// To Set the state based on the Task On hold or not.
        /// </summary>
        public virtual void SetStatusBasedOnHoldStatus () {
            // The reverse of SetOnHoldStatus: a hold state goes back to its matching plain state,
            // and other states stay as they are.
            if ( status == (int) EntityStatus.HOLD_ACTIVE ) {
                status = (int) EntityStatus.ACTIVE;
            }

            if ( status == (int) EntityStatus.HOLD_INACTIVE ) {
                status = (int) EntityStatus.INACTIVE;
            }
        }

        /// <summary>
        /// Checks whether the database row state is onHold(Either Hold_Active or Hold_Inactive) or not.
        /// So, while task services of the entity run, this check would be useful.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsInOnHoldStatus() {
            // Reads the status as set in memory, which may differ from the database until it is
            // saved.
            if ( status == (int) EntityStatus.HOLD_ACTIVE ||
                status == (int) EntityStatus.HOLD_INACTIVE)
                return true;
            else return false;
        }
    }
}
