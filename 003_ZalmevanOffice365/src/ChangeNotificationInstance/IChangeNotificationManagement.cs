/*
 * Contract for the lifecycle of a change-notification Subscription: create, optionally forced;
 * update the current one or a given one; create when updating fails; delete; and persist.
 */
using Zalmevan.Office365.ChangeNotificationInstance.Data;
using Microsoft.VisualBasic;

namespace Zalmevan.Office365.ChangeNotificationInstance
{
    public interface IChangeNotificationManagement
    {
        Subscription CreateSubscription();
        Subscription CreateSubscription(bool forceCreateSubscription);

        Subscription UpdateSubscription();

        Subscription CreateIfUpdateFails();

        Subscription UpdateSubscription(Subscription oldSubscription);

        void DeleteSubscription();

        void Persist(Subscription subscription);
    }

}
