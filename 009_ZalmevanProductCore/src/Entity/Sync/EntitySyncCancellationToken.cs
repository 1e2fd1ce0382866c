/*
 * Holds a cancellation flag and its reason, both fixed when the token is built, so a sync can hand
 * its task a cancellation decision through ICancellationToken.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

namespace Zalmevan.ProductCore.Entity.Sync;

public class EntitySyncCancellationToken:ICancellationToken
{
	public bool IsCancellationRequested { get; }
	public string ReasonForCancellation { get; }

	public EntitySyncCancellationToken(bool isCancellationRequested, string reasonForCancellation)
		=> (IsCancellationRequested, ReasonForCancellation) = (isCancellationRequested, reasonForCancellation);
}
