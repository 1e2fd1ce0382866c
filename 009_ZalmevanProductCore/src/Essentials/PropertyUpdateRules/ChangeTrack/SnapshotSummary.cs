/*
 * Builds a new snapshot summary row from an in-memory snapshot row, copying values between the two
 * types through cached property descriptors. The destination is created through its parameterless
 * constructor. Primary key columns named by SnapshotConfig for the source type are copied first,
 * then a fixed set of snapshot columns. The value and time columns are seeded so the row starts as
 * its own first version.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class SnapshotSummary
    {
        /// <summary>
        /// Property lookups ignore case. A column missing from either type makes Find return null
        /// and the next call throw, as does a value that does not fit its target property. The
        /// exception is logged and null is returned, so callers must handle a null row.
        /// </summary>
        public static object PrepareSummaryRow(object memorySnapShotTypeRow,
                                                 Type puTableType, Type snapshotSummaryType)
        {
            try
            {
                var destinationRow = Activator.CreateInstance(snapshotSummaryType);
                var destPropDesc = PropertyDescriptorCollectionCache.Get(snapshotSummaryType);
                var srcPropDesc = PropertyDescriptorCollectionCache.Get(puTableType);

                //Get all primary keys 
                var primaryKeys = SnapshotConfig.GetPrimaryAttributes(puTableType.FullName);
                foreach (var key in primaryKeys)
                {
                    // Key values are copied by attribute name, with the key list taken from the
                    // source type's full name. The summary type must therefore have properties
                    // with the same names.
                    object value = srcPropDesc.Find(key.attributeName, true).GetValue(memorySnapShotTypeRow);
                    destPropDesc.Find(key.attributeName, true).SetValue(destinationRow, value);
                }

                //snapshot time
                var snapshotTime = srcPropDesc.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, true).GetValue(memorySnapShotTypeRow);
                destPropDesc.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, true).SetValue(destinationRow, snapshotTime);
                // Insert time is the current UTC time when the row is prepared, not a value from
                // the source row.
                destPropDesc.Find(SnapshotConfig.INSERT_TIME, true).SetValue(destinationRow, DateTime.UtcNow);

                //attribute name
                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_NAME, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_NAME, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.IS_ACCURATE_TIME, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.IS_ACCURATE_TIME, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.AUTHOR, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.AUTHOR, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.OPERATION, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.OPERATION, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.ADDED_OBJECT, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ADDED_OBJECT, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.REMOVED_OBJECT, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.REMOVED_OBJECT, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.PERSISTENT, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.PERSISTENT, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.SOURCE_LINK, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.SOURCE_LINK, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.SOURCE, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.SOURCE, true).GetValue(memorySnapShotTypeRow));

                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_BOOLEAN, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_BOOLEAN, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_DATETIME, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_DATETIME, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT32, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT32, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT64, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT64, true).GetValue(memorySnapShotTypeRow));
                destPropDesc.Find(SnapshotConfig.GLOBAL_IDENTIFIER, true).SetValue(destinationRow, srcPropDesc.Find(SnapshotConfig.GLOBAL_IDENTIFIER, true).GetValue(memorySnapShotTypeRow));
                // Version is set to 1 for every row this method returns.
                destPropDesc.Find(SnapshotConfig.VERSION_ID, true).SetValue(destinationRow, 1);
                
                object value_ = srcPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE, true).GetValue(memorySnapShotTypeRow);
                
                // The one source value seeds the current, previous and first values, and the
                // previous snapshot time equals the snapshot time. For example, a source row with
                // value 5 at time T yields value 5, previous 5, first 5, snapshot time T and
                // previous snapshot time T.
                destPropDesc.Find(SnapshotConfig.ATTRIBUTE_VALUE, true).SetValue(destinationRow, value_);
                destPropDesc.Find(SnapshotConfig.PREVIOUS_VALUE, true).SetValue(destinationRow, value_);
                destPropDesc.Find(SnapshotConfig.FIRST_VALUE, true).SetValue(destinationRow, value_);
                destPropDesc.Find(SnapshotConfig.PREV_SNAPSHOT_TIME_COLUMN_NAME, true).SetValue(destinationRow, snapshotTime);
                return destinationRow;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
    }
}
