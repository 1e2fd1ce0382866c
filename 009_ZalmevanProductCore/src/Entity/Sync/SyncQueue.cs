/*
 * Drives one sync pass over persisted entities of type M. Read yields entities one at a time:
 * first any that were enqueued by hand, otherwise the database row with the lowest SyncPriority
 * whose SyncId differs from this queue's SyncId. Each yielded entity is stamped with the SyncId
 * and marked in progress. It is audited and marked finished only when the caller asks for the next
 * item, so the enumeration must be driven to its end for statuses to settle. Enqueue,
 * UpdateProgress and the cancellation helpers share _current, the queue counters and the TaskInfo
 * captured at construction.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Entity.Sync;

public class SyncQueue<M>
	where M : class, ISyncQueueEntity
{
	/// <summary>
	/// The key is the entity's Ids string, so TryAdd keeps the first entity when a second one has
	/// the same Ids.
	/// </summary>
	readonly ConcurrentDictionary<String, M> _customQueue = new();
	public Guid SyncId { get; set; } = Guid.NewGuid();
	public M LastSynced => _last;
	public M CurrentlySyncing => _current;
	public M Upcoming => _customQueue.Count > 0 ? _customQueue.First().Value : _upcoming;
	private int _syncingMEntityCount = 0;
	public int Count => _customQueue.Count;
	public int TotalEnqueuedEntitiesCount => _totalEnqueuedEntitiesCount;
	private static readonly Order _orderByPriority = Order.Asc("SyncPriority");
	private M _last;
	private M _current;
	private M _upcoming;
	private int _totalEnqueuedEntitiesCount = 0;
	private ICriterion _criterion = null;
	private PersistentModelInfo _persistentModelInfo;
	private bool _isInitialSync = false;
	private TaskInfo _taskInfo;

	public void InitialSync() => _isInitialSync = true;

	public SyncQueue(ICriterion criterion)
	{
		_criterion = criterion;
		_persistentModelInfo = PersistentModelInfo.Get(typeof(M).FullName);
		// UpdateProgress and RequestCancellation report through this captured TaskInfo and do not
		// look it up again.
		_taskInfo = TaskContext.GetCurrent();
	}

	internal IEnumerable<M> Read()
	{
		Type type = typeof(M);
		// Each pass queries again for the next entity not yet stamped with this SyncId; the loop
		// ends once that query finds nothing.
		while (true)
		{
			using (ISession session = DBService.GetSession())
			{
				var queryOnMEntity = session.CreateCriteria<M>().Add(Restrictions.Where<M>(e => e.SyncId != this.SyncId)).AddOrder(_orderByPriority);
				if (_criterion != null)
					queryOnMEntity.Add(_criterion);
				// Only one row is fetched: the next candidate by ascending SyncPriority, narrowed
				// by the constructor's criterion when one was given.
				IList<M> incompleteEntities = queryOnMEntity.SetMaxResults(1).List<M>();
				this._upcoming = incompleteEntities != null && incompleteEntities.Count == 1 ? incompleteEntities[0] : null;
				if (_upcoming != null)
					DynamicUpdateExtension.Load(ref _upcoming);
			}

			// If the query returns the entity that was just synced, its stamp did not hold, so it
			// is stamped again; the next query then skips it and the inner loop does not yield it
			// twice.
			if (this._current != null && this._upcoming != null && this._current.Equals(this._upcoming))
			{
				Log.Error($"Got synced entity with old sync id => {this._upcoming.Name} ({type.Name})");
				_upcoming.SyncId = SyncId;
				_upcoming.DynamicUpdate();
			}
			else if (this._upcoming != null)
			{
				_upcoming.SyncStatus = (int)SyncStatus.InQueue;
				_upcoming.DynamicUpdate();
			}

			// After one database entity is processed, _current equals _upcoming, so this loop
			// exits and the outer loop runs a fresh query, unless entries enqueued by hand remain.
			while (_customQueue.Count > 0 || (this._upcoming != null && (_current == null || !this._current.Equals(this._upcoming))))
			{
				this._last = this._current;
				// Entries enqueued by hand come first; the database candidate stays in _upcoming
				// for a later iteration.
				this._current = _customQueue.Count > 0 ? Dequeue() : this._upcoming;
				DynamicUpdateExtension.Load(ref _current);
				Log.Info($"Syncing {this._current.Name} ({type.Name})");
				this._current.SyncId = this.SyncId;
				this._current.SyncStatus = (int)SyncStatus.OnProgress;
				this._current.DynamicUpdate();
				DateTime started = DateTime.UtcNow;
				_syncingMEntityCount++;
				UpdateProgress();

				// The code after this yield runs only when the caller requests the next item, so
				// an abandoned enumeration leaves this entity at OnProgress.
				yield return _current;

				// Ready to move to the next...
				SyncQueueEntityAudit.Add(this._current, SyncId, started);
				_current.SyncStatus = (int)SyncStatus.Finished;
				_current.LastSyncTime = DateTime.UtcNow;
				_current.DynamicUpdate();
				_current.UnLoad(true);
			}

			if (this._upcoming == null)
				break;
		}
	}

	internal void Enqueue(M mEntity)
	{
		_customQueue.TryAdd(mEntity.Ids, mEntity);
		_totalEnqueuedEntitiesCount++;
		UpdateProgress();
	}

	internal M Dequeue()
	{
		// Read and RecreateQueue check Count before calling, because First throws on an empty
		// dictionary.
		KeyValuePair<String, M> e = _customQueue.First();
		_customQueue.TryRemove(e.Key, out var _);
		return e.Value;
	}

	/// <summary>
	/// True if the entity is waiting in the hand-fed queue or if a database row with its Ids
	/// matches the queue's criterion.
	/// </summary>
	internal bool Contains(M entity)
		=> this._customQueue.ContainsKey(entity.Ids) || EntityHelper.IsExistUnderCriteria(entity.GetType(), entity.Ids, this._criterion);

	internal IEnumerable<M> GetObjectsFromQueue() => _customQueue.Values;

	internal List<List<object>> GetObjectsIdFromQueue()
	{
		List<List<object>> batch = new();
		foreach (var entity in this._customQueue)
			batch.Add(entity.Value.GetIdValues());
		return batch;
	}

	/// <summary>
	/// Empties the hand-fed queue, then re-adds each item cast to M; every re-add raises the
	/// running total again.
	/// </summary>
	internal void RecreateQueue(List<object> mEntities)
	{
		while (_customQueue.Count > 0)
			Dequeue();
		foreach (object entity in mEntities)
			Enqueue((M)entity);
	}

	internal object GetQueueObjectsAsCompactItems()
	{
		int mainReportColumnCount = PersistentModelInfo.Items[typeof(M).FullName].mainReport;
		return new PagedList<M>(_customQueue, mainReportColumnCount, _customQueue.Count, 1, _customQueue.Count).CompactItems;
	}

	internal void UpdateProgress()
	{
		if (_current == null)
			return;
		// Example: 10 matching rows, 2 enqueued by hand, 3 already started gives 10+2-3=9
		// remaining; during an initial sync the add and the subtract cancel out, which gives 12.
		int remainingMEntityCount = EntityHelper.GetCount<M>(_criterion) + TotalEnqueuedEntitiesCount;
		if (_isInitialSync)
			remainingMEntityCount += _syncingMEntityCount;
		remainingMEntityCount -= _syncingMEntityCount;
		// Sends nothing until _current is set; the remaining-count suffix appears only when the count is
		// positive.
		string message = $"{_current.GetEntitySyncingMessageFormat(_persistentModelInfo.itemNameSingular)}{(remainingMEntityCount > 0 ? $", {remainingMEntityCount} more remaining" : "")}";
		_taskInfo.UpdateClients(message);
	}

	/// <summary>
	/// Publishes the SyncId and compact report rows for the last, current and upcoming entities
	/// under EntityTrackingSyncData, then pushes the task info; any exception is logged and not
	/// rethrown.
	/// </summary>
	internal void UpdateTaskInfo()
	{
		try
		{
			TaskInfo? taskInfo = TaskContext.GetCurrent();
			if (taskInfo != null)
			{
				int mainReportColumnCount = PersistentModelInfo.Items[typeof(M).FullName].mainReport;
				Dictionary<string, object?> taskData = new()
				{
					{"syncId", SyncId.ToString()},
					{"lastSynced", LastSynced==null? null: new PagedList<M>(new List<M>() {LastSynced }, mainReportColumnCount, 1, 1, 1, true).CompactItems[0]},
					{"currentlySyncing", CurrentlySyncing==null? null: new PagedList<M>(new List<M>() {CurrentlySyncing}, mainReportColumnCount, 1, 1, 1, true).CompactItems[0]},
					{"upcoming", Upcoming==null? null: new PagedList<M>(new List<M>() {Upcoming}, mainReportColumnCount, 1, 1, 1, true).CompactItems[0]}
				};
				taskInfo.SetTaskData("EntityTrackingSyncData", taskData);
				TaskInfo.TaskStore.Push(taskInfo, false);
			}
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
	}

	/// <summary>
	/// Replaces the task's token with one that is already cancelled and carries the reason; if
	/// _current is null, the log line throws after the token is set, and that exception is only
	/// logged.
	/// </summary>
	private void RequestCancellation(string? cancellationReason)
	{
		try
		{
			_taskInfo.SetCancellationToken(new EntitySyncCancellationToken(true, cancellationReason));
			Log.Info($"{_taskInfo.taskName}: Requested cancellation due to '{cancellationReason}'; current => {_current.Name}");
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
	}

	/// <summary>
	/// Cancels only when the given entity equals the one being synced; if nothing is syncing, the
	/// comparison throws, the exception is logged and no cancellation is requested.
	/// </summary>
	internal void RequestCancellationIfIsCurrentlySyncing(M entity , string cancellationReason)
	{
		try
		{
			if (CurrentlySyncing.Equals(entity))
				RequestCancellation(cancellationReason);
		}
		catch (Exception ex)
		{
			Log.Exception(ex);
		}
	}
}
