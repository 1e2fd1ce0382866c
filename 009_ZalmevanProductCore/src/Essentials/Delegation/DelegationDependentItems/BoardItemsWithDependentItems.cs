/*
 * Keeps a table of item-to-dependent-item rows per service and partition. Each item gets a self
 * row that points to itself, and each board gets one row per item it contains.
 * AfterReportBoardInitialization rebuilds the AllBoardItems partition from BoardItem records, and
 * InsertDynamicBoardItems adds the rows for one board. DeleteByBoardId removes a board's rows,
 * plus the self rows of items that no other board still lists.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using System.Collections.Generic;
using System;
using System.Linq;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems
{
	public class BoardItemsWithDependentItems
	{
		public virtual int serviceId { get; set; }

		public virtual int partitionType { get; set; }
		public virtual int featureType { get; set; }
		public virtual int itemId { get; set; }

		public virtual int dependentItemFeatureType { get; set; }
		public virtual int dependentItemId { get; set; }

		/// <summary>
		/// Equality compares five properties and leaves out serviceId, although the mapped
		/// composite key includes serviceId.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj != null && obj is BoardItemsWithDependentItems)
			{
				BoardItemsWithDependentItems boardItemsWithDependentItem = (BoardItemsWithDependentItems)obj;
				return boardItemsWithDependentItem.partitionType == partitionType &&
					boardItemsWithDependentItem.featureType == featureType &&
					boardItemsWithDependentItem.itemId == itemId &&
					boardItemsWithDependentItem.dependentItemFeatureType == dependentItemFeatureType &&
					boardItemsWithDependentItem.dependentItemId == dependentItemId;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Hashes the same five values that Equals compares, joined as text, so equal objects
			// hash alike; for example 1,2,3,4,5 hashes the string "1|2|3|4|5".
			return string.Join("|", new int[] { partitionType, featureType, itemId, dependentItemFeatureType, dependentItemId }).GetHashCode();
		}
		
		public BoardItemsWithDependentItems()
		{
		}

		/// <summary>
		/// sourceType is stored in partitionType, and the enum arguments are kept as their int
		/// values for the mapped columns.
		/// </summary>
		public BoardItemsWithDependentItems(int serviceId, BoardItemPartitionType sourceType, FeatureType featureType, int itemId, FeatureType dependentItemFeatureType, int dependentItemId)
		{
			this.serviceId = serviceId;
			this.featureType = (int)featureType;
			this.itemId = itemId;
			this.dependentItemFeatureType = (int)dependentItemFeatureType;
			this.dependentItemId = dependentItemId;
			partitionType = (int)sourceType;
		}

		/// <summary>
		/// Deletes the AllBoardItems partition, then reads distinct (serviceId, boardId, type, id)
		/// tuples from BoardItem, ordered and 1000 per page, and bulk inserts the derived rows.
		/// Tuples with serviceId 0, or with a type outside FeatureType, are skipped. For (5, 12, 3,
		/// 40), with type 3 defined and board 12 known, it yields the self row 5/3/40→3/40 and the
		/// board row 5/REPORT_BOARD/12→3/40.
		/// </summary>
		public static void AfterReportBoardInitialization()
		{
			Log.Info("Copying BoardItems");

			var boardItemsWithDependentItems = new List<BoardItemsWithDependentItems>();

			// Tracks which self rows are already queued per service and feature type. The query
			// also groups by board, so without this an item on several boards would be queued
			// several times.
			var existingBoardItemIdsOfFeatureByServiceId = new Dictionary<int, Dictionary<int, HashSet<int>>>();
			// Tracks queued board→item rows per service, board and feature type, so each pair is
			// written only once.
			var existingBoardItemIdsOfFeatureByServiceIdAndTabId = new Dictionary<int, Dictionary<int, Dictionary<FeatureType, HashSet<int>>>>();

			// Clearing the partition first means it holds only what this run inserts.
			DBService.DeleteDatabaseItems<BoardItemsWithDependentItems>(Restrictions.Eq("partitionType", (int)BoardItemPartitionType.AllBoardItems));

			var allMicroservices = MicroserviceConfigCache.GetAllMicroservices();

			var orders = new List<Order>
			{
				Order.Asc("serviceId"),
				Order.Asc("boardId"),
				Order.Asc("type"),
				Order.Asc("id")
			};

			var databaseItems = DBService.FetchDatabaseItemsByProjection<BoardItem>(
					/*restriction*/ null,
					/*projection*/ Projections.ProjectionList()
						.Add(Projections.GroupProperty("serviceId"))
						.Add(Projections.GroupProperty("boardId"))
						.Add(Projections.GroupProperty("type"))
						.Add(Projections.GroupProperty("id")),
						orders,
						/*pageSize*/ 1000);

			foreach (object dbItem in databaseItems)
			{
				// Projection rows come back as object arrays in projection order: serviceId,
				// boardId, type, id.
				object[] itemAsRawObject = (object[])dbItem;

				int serviceId = Convert.ToInt32(itemAsRawObject[0]);

				if (serviceId == 0)
				{
					continue;
				}

				// tabId holds the boardId column.
				int tabId = Convert.ToInt32(itemAsRawObject[1]);
				int featureType = Convert.ToInt32(itemAsRawObject[2]);

				if (!Enum.IsDefined(typeof(FeatureType), featureType))
				{
					continue;
				}

				int itemId = Convert.ToInt32(itemAsRawObject[3]);

				if (!existingBoardItemIdsOfFeatureByServiceId.ContainsKey(serviceId))
				{
					existingBoardItemIdsOfFeatureByServiceId[serviceId] = new Dictionary<int, HashSet<int>> { };
				}

				if (!existingBoardItemIdsOfFeatureByServiceId[serviceId].ContainsKey(featureType))
				{
					existingBoardItemIdsOfFeatureByServiceId[serviceId][featureType] = new HashSet<int>();
				}

				if (!existingBoardItemIdsOfFeatureByServiceId[serviceId][featureType].Contains(itemId))
				{
					// Add Plain boardItems
					boardItemsWithDependentItems.Add(new BoardItemsWithDependentItems(serviceId, BoardItemPartitionType.AllBoardItems, (FeatureType)featureType, itemId, (FeatureType)featureType, itemId));

					existingBoardItemIdsOfFeatureByServiceId[serviceId][featureType].Add(itemId);
				}

				// Board rows are written only for boards found in the loaded report board map;
				// items on other boards still get their self rows above.
				if (ReportBoard.ReportBoard.reportBoard.ContainsKey(tabId))
				{
					if (!existingBoardItemIdsOfFeatureByServiceIdAndTabId.ContainsKey(serviceId))
						existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId] = new Dictionary<int, Dictionary<FeatureType, HashSet<int>>>();

					if (!existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId].ContainsKey(tabId))
						existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId][tabId] = new Dictionary<FeatureType, HashSet<int>>();

					if (!existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId][tabId].ContainsKey((FeatureType)featureType))
						existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId][tabId][(FeatureType)featureType] = new HashSet<int>();

					if (!existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId][tabId][(FeatureType)featureType].Contains(itemId))
					{
						boardItemsWithDependentItems.Add(new BoardItemsWithDependentItems(serviceId, BoardItemPartitionType.AllBoardItems, FeatureType.REPORT_BOARD, tabId, (FeatureType)featureType, itemId));

						existingBoardItemIdsOfFeatureByServiceIdAndTabId[serviceId][tabId][(FeatureType)featureType].Add(itemId);
					}
				}
			}

			DBService.BulkInsertStreamWriter(boardItemsWithDependentItems);

			Log.Info("Copying boardItems job completed");
		}

		/// <summary>
		/// Adds rows for one board under that service's context. It adds the board's self row,
		/// then, for each sub-menu item whose type is a defined FeatureType, that item's self row
		/// and a board→item row. The list is not deduplicated, so an item listed under several
		/// categories is added once per listing.
		/// </summary>
		public static void InsertDynamicBoardItems(int serviceId, Board board)
		{
			Log.Info($"Insert dynamic items. ServiceId : {serviceId}, BoardId : {board.boardId}");

			using (MicroserviceContext.ForProduct(serviceId))
			{
				var boardItemsWithDependentItems = new List<BoardItemsWithDependentItems>();

				// Add the board itself
				boardItemsWithDependentItems.Add(new BoardItemsWithDependentItems(serviceId, BoardItemPartitionType.AllBoardItems, FeatureType.REPORT_BOARD, board.boardId, FeatureType.REPORT_BOARD, board.boardId));

				foreach (var tab in board.tabs)
				{
					foreach (var category in tab.categoryList)
					{
						foreach (var item in category.subMenu)
						{
							if (Enum.IsDefined(typeof(FeatureType), item.type))
							{
								// add the plain items
								boardItemsWithDependentItems.Add(new BoardItemsWithDependentItems(serviceId, BoardItemPartitionType.AllBoardItems, (FeatureType)item.type, item.id, (FeatureType)item.type, item.id));

								// add the board to item dependency
								boardItemsWithDependentItems.Add(new BoardItemsWithDependentItems(serviceId, BoardItemPartitionType.AllBoardItems, FeatureType.REPORT_BOARD, board.boardId, (FeatureType)item.type, item.id));
							}
						}
					}
				}

				DBService.BulkSaveOrUpdate(boardItemsWithDependentItems, true);
			}
		}

		/// <summary>
		/// Collects this board's dependents, then deletes rows whose (featureType, itemId) matches
		/// one of them, except pairs that some other board row in the table still lists as a
		/// dependent. This removes the self rows of items that only this board used. The board's
		/// own self row is among its dependents, so it goes in the first delete unless another
		/// board lists this board. The second delete removes whatever rows of this board remain.
		/// </summary>
		public static void DeleteByBoardId(int serviceId, int boardId, BoardItemPartitionType type)
		{
			using (var ctx = DelegationContext.App)
			{
				var items = DBService.FetchDatabaseItems<BoardItemsWithDependentItems>(
						Restrictions.Where<BoardItemsWithDependentItems>(x => x.serviceId == serviceId && x.partitionType == (int)type && x.featureType == (int)FeatureType.REPORT_BOARD && x.itemId == boardId))
						.ToList();

				// Maps each dependent feature type to its item ids; for example, rows 12→3/40 and
				// 12→3/41 give {3: {40, 41}}.
				var dependentItemIds = new Dictionary<int, HashSet<int>>();
				foreach (var item in items)
				{
					if (!dependentItemIds.ContainsKey(item.dependentItemFeatureType))
						dependentItemIds[item.dependentItemFeatureType] = new HashSet<int>();

					dependentItemIds[item.dependentItemFeatureType].Add(item.dependentItemId);
				}

				// Each disjunct pairs one feature type with its own id set, because the same id
				// can occur under different feature types.
				var targetItemRestrictions = new Disjunction();
				var dependentItemRestrictions = new Disjunction();

				foreach (var item in dependentItemIds)
				{
					targetItemRestrictions.Add(Restrictions.And(Restrictions.Eq("featureType", item.Key),
						Restrictions.In("itemId", item.Value.ToArray())));

					dependentItemRestrictions.Add(Restrictions.And(Restrictions.Eq("dependentItemFeatureType", item.Key),
						Restrictions.In("dependentItemId", item.Value.ToArray())));
				}

				// Selects the dependents of every other board, limited to this board's dependents.
				// Pairs found here are still in use, so their rows must be kept.
				DetachedCriteria subquery = DetachedCriteria.For<BoardItemsWithDependentItems>()
							.SetProjection(Projections.ProjectionList().Add(Projections.Property("dependentItemFeatureType")).Add(Projections.Property("dependentItemId")))
							.Add(Restrictions.Eq("featureType", (int)FeatureType.REPORT_BOARD))
							.Add(Restrictions.Not(Restrictions.Eq("itemId", boardId)))
							.Add(dependentItemRestrictions);

				// Matches rows whose (featureType, itemId) pair is not among the subquery's
				// (dependentItemFeatureType, dependentItemId) pairs.
				var valuePair = new MultiPropertiesSubqueryExpression(new[] { "featureType", "itemId"}, "not in", subquery);

				// Delete dependentItem if dependentItem is in dependentItemIds and conditions met
				DBService.DeleteDatabaseItems<BoardItemsWithDependentItems>(
						new Conjunction()
							.Add(Restrictions.Eq("serviceId", serviceId))
							.Add(Restrictions.Eq("partitionType", (int)type))
							.Add(targetItemRestrictions)
							.Add(valuePair));

				// Delete all the associated boardItems
				DBService.DeleteDatabaseItems<BoardItemsWithDependentItems>(
						Restrictions.Where<BoardItemsWithDependentItems>(x => x.serviceId == serviceId && x.partitionType == (int)type && x.featureType == (int)FeatureType.REPORT_BOARD && x.itemId == boardId));
			}
		}
	}

	public class BoardItemsWithDependentItemsMap : ClassMapping<BoardItemsWithDependentItems>
	{
		public static string tableName = $"productcore_delegation_{typeof(BoardItemsWithDependentItems).Name.CamelCaseToUnderscroreCase()}";

		public BoardItemsWithDependentItemsMap()
		{
			Table(tableName);

			// The key spans all six properties, so the same item pair can be stored once per
			// service and once per partition.
			ComposedId(map =>
			{
				map.Property(x => x.serviceId);

				map.Property(x => x.partitionType);

				map.Property(x => x.featureType);
				map.Property(x => x.itemId);

				map.Property(x => x.dependentItemFeatureType);
				map.Property(x => x.dependentItemId);
			});
		}
	}
}
