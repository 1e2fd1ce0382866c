namespace Zalmevan.ProductCore.DataBase.Retention;
using System;
using System.Collections.Generic;

/// <summary>
/// Record of one retention run against a configuration.
/// </summary>
public class RetentionOperationHistory
{

    public virtual int Id { get; set; } // Primary key

    public virtual int ConfigId { get; set; } // Reference to retention configuration
    /// <summary>
    /// Configuration as it stood when the run was made.
    /// </summary>
    public virtual string ConfigJson { get; set; }
    public virtual DateTime StartedTime { get; set; } // Started datetime of retention
    public virtual DateTime FinishedTime { get; set; } // End datetime of retention
    public virtual long RecordsDeleted { get; set; } // Total records deleted
    /// <summary>
    /// Keyed by table name; the values should add up to RecordsDeleted.
    /// </summary>
    public virtual Dictionary<string, long> TableWiseRecordsDeleted { get; set; } // Records deleted per table

    public virtual long OverallTiming { get; set; }
    public virtual long PerformedBy { get; set; } 


    // Constructor
    public RetentionOperationHistory()
    {
     
    }
}
