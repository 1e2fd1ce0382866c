/*
 * Holds one page of query results and the paging figures for it. Constructors fill one of two
 * shapes. The flat shape is Items, with RawItems keeping untransformed values by item position.
 * The row shape is CompactItems, one dictionary per row keyed by attribute id, with
 * RawCompactItems keeping raw values only where they differ from the shown ones. Shown values come
 * from ValueTransformer, column metadata from AttributesCache and grouping rules from
 * ReportConfigCache. TotalPages is TotalCount divided by PageSize, rounded up, and the navigation
 * properties derive from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using System.Text.Json.Serialization;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.NewDbperformace;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public class PagedList<T> : IPagedList
    {
        public List<dynamic> Items { get; set; }
        /// <summary>
        /// Maps an index in Items to the raw value at that position; the report constructor adds an
        /// entry only when transformation changed the value.
        /// </summary>
        public Dictionary<int, dynamic> RawItems { get; set; }
        public List<Dictionary<int, dynamic>> CompactItems { get; set; }
        /// <summary>
        /// One dictionary per row, parallel to CompactItems, holding raw values only for attributes
        /// whose shown value differs from the raw one.
        /// </summary>
        public List<Dictionary<int, dynamic>> RawCompactItems { get; set; }
        public int CurrentItemsSize { get; set; }
        public int TotalPages { get; set; }
        public long TotalCount { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public Dictionary<string, dynamic> QueryPlanItems { get; set; }
        public long? timeTakenInMs { get; set; }

        public DbPerformance.PerformanceStats performanceStats { get; set; }
        /// <summary>
        /// These methods follow the ShouldSerialize naming pattern that Json.NET and XmlSerializer
        /// check, so under those serializers the timing figures are written only in dev mode.
        /// System.Text.Json does not check such methods.
        /// </summary>
        public bool ShouldSerializeperformanceStats()
        {
            return AppConfig.IsDevMode;
        }

        public bool ShouldSerializetimeTakenInMs()
        {
            return AppConfig.IsDevMode;
        }
        /// <summary>
        /// RawItems is left null here.
        /// </summary>
        public PagedList()
        {
            this.Items = new List<dynamic>();
            this.CompactItems = new List<Dictionary<int, object>>();
            this.RawCompactItems = new List<Dictionary<int, object>>();
        }

        public PagedList(List<dynamic> items, Dictionary<int, dynamic> rawItems, int pageIndex, int pageSize)
        {
            PageSize = pageSize;
            PageIndex = pageIndex;
            // A total of -1 marks an unknown count. With pageSize 10, -1 / 10 is 0 and -1 % 10 is
            // -1, so TotalPages stays 0.
            TotalCount = -1;

            if (pageSize != 0)
            {
                TotalPages = (int)(TotalCount / pageSize);
                if (TotalCount % pageSize > 0)
                    TotalPages++;
            }

            this.CurrentItemsSize = items.Count;
            this.Items = items;
            this.RawItems = rawItems;
        }

        public PagedList(IEnumerable<dynamic> source, int reportId, long totalCount, int pageIndex, int pageSize, int uniqueResultForAttributeId = 0, string uniqueResultForAttributeName = null, ReportDetails reportDetails = null, bool skipTransformer = false)
        {
            PageSize = pageSize;
            PageIndex = pageIndex;
            TotalCount = totalCount;

            if (pageSize != 0)
            {
                // The division rounds up: TotalCount 25 with pageSize 10 gives 2, and the
                // remainder 5 raises it to 3. A pageSize of 0 leaves TotalPages at 0.
                TotalPages = (int)(TotalCount / pageSize);
                if (TotalCount % pageSize > 0)
                    TotalPages++;
            }

            // The source is enumerated once here, so CurrentItemsSize counts every item supplied.
            var items = new List<dynamic>(source);
            CurrentItemsSize = items.Count;

            this.Items = new List<dynamic>();
            this.RawItems = new Dictionary<int, object>();

            foreach (var value in items)
            {
                // Transformation runs only for a nonzero reportId when not skipped, and uses
                // uniqueResultForAttributeId as the attribute id.
                if (reportId != 0 && !skipTransformer)
                {
                    var transformedValue = ValueTransformer.Transform(reportId, uniqueResultForAttributeId, value, null, 0, null, reportDetails);
                    // The raw value is kept unless the result has the same type and is Equal. A
                    // value 5 turned into the string 5 differs in type, so it is kept, and a null
                    // result always keeps the raw value.
                    if (!(transformedValue?.GetType() == value?.GetType() && transformedValue != null && transformedValue.Equals(value)))
                    {
                        // Items.Count before the Add is the index the transformed value is about
                        // to take.
                        RawItems[Items.Count] = value;
                    }
                    Items.Add(transformedValue);
                }
                else
                {
                    RawItems[Items.Count] = value;
                    Items.Add(value);
                }
            }
        }

        public PagedList(IEnumerable<dynamic> source, int pageIndex, int pageSize, Attributes keyAttributeInfo, Attributes valueAttributeInfo)
        {
            PageSize = pageSize;
            PageIndex = pageIndex;
            TotalCount = -1;

            if (pageSize != 0)
            {
                TotalPages = (int)(TotalCount / pageSize);
                if (TotalCount % pageSize > 0)
                    TotalPages++;
            }

            var items = new List<dynamic>(source);
            CurrentItemsSize = items.Count;

            this.Items = new List<dynamic>();
            this.RawItems = new Dictionary<int, object>();

            // An instance of T is created only to read its property descriptors, so T needs a
            // parameterless constructor.
            var dynamic = Activator.CreateInstance(typeof(T));
            var props = TypeDescriptor.GetProperties(dynamic);
            foreach (var value in items)
            {
                // Both attribute names must be properties of T; otherwise the descriptor lookup
                // yields null and the call throws. Each key lands in RawItems at the same index as
                // its value in Items.
                var key = props[keyAttributeInfo.attributeName].GetValue(value);
                var val = props[valueAttributeInfo.attributeName].GetValue(value);
                RawItems.Add(RawItems.Count, key);
                Items.Add(val);
            }
        }

        public PagedList(IEnumerable source, int reportId, long totalCount, int pageIndex, int pageSize, bool transform = true, Type customType = null, int filterId = 0, ReportDetails reportDetails = null)
        {
            PageSize = pageSize;
            PageIndex = pageIndex;
            TotalCount = totalCount;

            // Here an unknown or zero total, or a zero pageSize, sets TotalPages to -1.
            if (pageSize != 0 && TotalCount > 0)
            {
                TotalPages = (int)(TotalCount / pageSize);
                if (TotalCount % pageSize > 0)
                    TotalPages++;
            }
            else
            {
                TotalPages = -1;
            }
            CurrentItemsSize = 0;
            var compactItems = new List<Dictionary<int, object>>();
            var rawCompactItems = new List<Dictionary<int, object>>();

            // customType replaces T both for property lookup and as the class name whose
            // attributes are read.
            Type typeToUse = customType ?? typeof(T);

            var objInstance = Activator.CreateInstance(typeToUse);
            var props = TypeDescriptor.GetProperties(objInstance);
            var className = typeToUse.FullName;
            var attributes = AttributesCache.GetAttributesesByNameMap(className);

            // Raw transformations use Report unless a filterId is given, in which case they use
            // View.
            ProfiledAttributesConfigTypes type = ProfiledAttributesConfigTypes.Report;

            var reportConfig = ReportConfigCache.Get(reportId);
            // Names of aggregated properties. An entry whose value holds a comma contributes its
            // trimmed second part, and any other entry contributes its key. So total mapped to
            // sum, amountPaid yields amountPaid, and total mapped to sum yields total.
            List<string> aggregatedProps = (reportConfig != null && reportConfig.aggreagateColumns != null) ? reportConfig.aggreagateColumns.Select(prop => prop.Value.Contains(',') ? prop.Value.Split(',')[1].Trim() : prop.Key).ToList() : new List<string>();
            foreach (var value in source)
            {
                var compactItem = new Dictionary<int, dynamic>();
                var rawCompactItem = new Dictionary<int, dynamic>();
                this.CurrentItemsSize++;

                // A failure anywhere in a row is logged by the catch below. The row is still added
                // with whatever columns were filled before the failure.
                try
                {
                    bool skipGroupCheck = IntermediateViewTrackerCache.IsAggregatePersistentModel(className);

                    foreach (var attribute in attributes)
                    {
                        // When columns were selected, attributes outside that selection are
                        // skipped.
                        if (reportDetails != null && reportDetails.hasSelectedColumns() && !reportDetails.selectedColumns.Contains(attribute.Value.attributeId))
                        {
                            continue;
                        }

                        // Attributes with showOrder 0 never appear in the output.
                        if (attribute.Value.showOrder != 0)
                        {
                            // For grouped reports, only grouped or aggregated attributes are
                            // output, unless the class is an aggregate persistent model.
                            if (!skipGroupCheck && reportConfig != null && reportConfig.groupBy != null && !reportConfig.groupBy.Contains(attribute.Value.attributeName) && !aggregatedProps.Contains(attribute.Value.attributeName))
                            {
                                continue;
                            }


                            // The descriptor lookup is null when the class has no property with
                            // the attribute's key, and the else branch logs that case.
                            if (props[attribute.Key] != null)
                            {
                                var propRawValue = props[attribute.Key].GetValue(value);

                                if (filterId != 0)
                                {
                                    type = ProfiledAttributesConfigTypes.View;
                                }


                                Attributes attrObj = AttributesCache.GetAttributeObj(attribute.Value.attributeId);

                                dynamic propValue = null;
                                // DynamicColumn attributes keep a null shown value. Other
                                // attributes go through Transform, or through RawTransform with
                                // the report or view type when transform is false.
                                if (DataTransformationType.Parse(attrObj.dataTransformationTypeString) != DataTransformationType.DynamicColumn)
                                    propValue = transform ? ValueTransformer.Transform(reportId, attribute.Value.attributeId, propRawValue, value, filterId, attrObj, reportDetails) : ValueTransformer.RawTransform(reportId, attribute.Value.attributeId, propRawValue, value, type, filterId);

                                // Premium attributes of any column type other than Attribute are
                                // masked in both shown and raw form. The two masks are equal, so
                                // the check below stores no raw entry for them.
                                if (Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.IsPremiumAttribute(attribute.Value, reportId) && attribute.Value.columnType != Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributeType.Attribute)
                                {
                                    propValue = "******";
                                    propRawValue = "******";
                                }

                                compactItem.Add(attribute.Value.attributeId, propValue);


                                // Identical shown and raw values are not repeated in
                                // rawCompactItem.
                                if (propValue?.GetType() == propRawValue?.GetType() && propValue != null && propValue.Equals(propRawValue))
                                {
                                    continue;
                                }

								if (!attribute.Value.inputType.IsNullOrEmpty() && attribute.Value.inputType.Equals("bit-mask-long", StringComparison.OrdinalIgnoreCase))
								{
                                    rawCompactItem.Add(attribute.Value.attributeId, propRawValue?.ToString());
								}
                                else if (!attribute.Value.inputType.IsNullOrEmpty() && attribute.Value.inputType.Equals("bit-mask-bitarray", StringComparison.OrdinalIgnoreCase))
                                {
	                                // Bit-mask values are turned into a bit string and then into
	                                // the string BitStringToInt64String gives; a null value
	                                // becomes "0".
	                                if (propRawValue == null)
	                                {
		                                rawCompactItem.Add(attribute.Value.attributeId, "0");
	                                }
	                                else if (propRawValue.GetType() == typeof(BitArray128))
                                    {
                                        rawCompactItem.Add(attribute.Value.attributeId, (propRawValue as BitArray128)?.bitArray.ToBitString().BitStringToInt64String());
                                    }
                                    else if (propRawValue.GetType() == typeof(BitArray256))
                                    {
                                        rawCompactItem.Add(attribute.Value.attributeId, (propRawValue as BitArray256)?.bitArray.ToBitString().BitStringToInt64String());
                                    }
                                    else if (propRawValue.GetType() == typeof(BitArray512))
                                    {
                                        rawCompactItem.Add(attribute.Value.attributeId, (propRawValue as BitArray512)?.bitArray.ToBitString().BitStringToInt64String());
                                    }
                                    else if (propRawValue.GetType().IsGenericType && (propRawValue.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || propRawValue.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
                                    {
                                        // The generic wrappers expose their bits through a
                                        // bitArray property, which is read by reflection because
                                        // the type argument is not known here.
                                        BitArray bitArray = (BitArray)propRawValue.GetType().GetProperty("bitArray").GetValue(propRawValue);
                                        if (bitArray == null)
                                        {
                                            rawCompactItem.Add(attribute.Value.attributeId, null);
                                        }
                                        else
                                        {
                                            rawCompactItem.Add(attribute.Value.attributeId, bitArray.ToBitString().BitStringToInt64String());
                                        }
                                    }
                                    else
                                    {
                                        // Any other type must be a BitArray; otherwise the cast
                                        // throws and the row's catch ends the row.
                                        rawCompactItem.Add(attribute.Value.attributeId, ((BitArray)propRawValue)?.ToBitString().BitStringToInt64String());
                                    }
                                }
                                else
                                {
                                    rawCompactItem.Add(attribute.Value.attributeId, propRawValue);
                                }
                            }
                            else
                            {
                                // For grouped or aggregated reports, a missing property is logged
                                // only if it is grouped or aggregated; for other reports every
                                // missing property is logged.
                                if (reportConfig != null && ((reportConfig.groupBy != null && reportConfig.groupBy.Any()) || (reportConfig.aggreagateColumns != null && reportConfig.aggreagateColumns.Any())))
                                {
                                    if (reportConfig.groupBy != null && reportConfig.groupBy.Contains(attribute.Key))
                                    {
                                        Log.Error("attribute {0} not found in type {1}".FormatWith(attribute.Key, className));
                                    }
                                    else if (reportConfig.aggreagateColumns != null && aggregatedProps.Contains(attribute.Key))
                                    {
                                        Log.Error("attribute {0} not found in type {1}".FormatWith(attribute.Key, className));
                                    }
                                }
                                else
                                {
                                    Log.Error("attribute {0} not found in type {1}".FormatWith(attribute.Key, className));
                                }

                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                compactItems.Add(compactItem);
                rawCompactItems.Add(rawCompactItem);
            }

            this.CompactItems = compactItems;
            this.RawCompactItems = rawCompactItems;
        }

        public bool HasPreviousPage
        {
            get
            {
                // PageIndex is zero-based, so only the first page has no previous page.
                return (PageIndex > 0);
            }
        }

        public bool HasNextPage
        {
            get
            {
                // With TotalPages 3, page 1 has a next page and page 2 does not. A TotalPages of
                // -1 or 0 gives false for any page at zero or above.
                return (PageIndex < (TotalPages - 1));
            }
        }

        /// <summary>
        /// The item range is one-based and comes from PageSize, not from the rows held. PageIndex 2
        /// with PageSize 10 gives 21 to 30 even if fewer rows came back.
        /// </summary>
        public int FirstItem => PageIndex * PageSize + 1;

        public int LastItem => FirstItem + PageSize - 1;
    }
}
