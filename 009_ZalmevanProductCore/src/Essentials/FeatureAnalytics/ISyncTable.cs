using System;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics
{
    /// <summary>
    /// Row of feature usage keyed by product, feature and date.
    /// </summary>
    public interface ISyncTable
    {
        string productName { get; set; }

        string featureName { get; set; }

        DateTime date { get; set; }

        /// <summary>
        /// Returns the matching existing row from the table results, if there is one.
        /// </summary>
        ISyncTable IsExistsInTable<T>(ISyncTable incomingRow, dynamic tableResults);

        /// <summary>
        /// Folds the source row's values into this row.
        /// </summary>
        void Merge(ISyncTable source);
    }
}
