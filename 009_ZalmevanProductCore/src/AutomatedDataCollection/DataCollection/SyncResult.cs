using System.Collections.Generic;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// The errors of one collected row, by property name, as the row stores them in
    /// errorInfoOfCurrentRecord.
    /// </summary>
    public class SyncResult
    {
        public Dictionary<string, SyncErrorDetail> errors { get; }

        public SyncResult() : this(null)
        {
        }

        /// <summary>
        /// Wraps the row's own map, so updates land in it; a null map starts empty.
        /// </summary>
        public SyncResult(Dictionary<string, SyncErrorDetail> errors)
        {
            this.errors = errors ?? new Dictionary<string, SyncErrorDetail>();
        }

        /// <summary>
        /// Records the error of a property; an empty detail clears the error the property had.
        /// </summary>
        public void UpdateError(SyncErrorDetail errorDetail, string persistentModel, string propertyName)
        {
            if (errorDetail?.statusCode == null)
                errors.Remove(propertyName);
            else
                errors[propertyName] = errorDetail;
        }
    }
}
