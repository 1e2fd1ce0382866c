/*
 * Tracks progress through a setup process whose stages are the values of the enum T. The
 * percentage and completion flag are recomputed from CompletedStages on every read. SetError
 * stores failure details in the shared SetupError.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.SetupTools;

public class ProgressInfo<T> where T:new()
{
    public List<T> CompletedStages { get; set; }
    public int TotalStages { get; }
    public string ProgressStatus { get; set; }
    public bool IsCompleted => ProgressPercentage == 100;
    /// <summary>
    /// Counts duplicates in CompletedStages; with TotalStages 4 and 3 stages done, this gives 75.
    /// </summary>
    public int ProgressPercentage => (int)Math.Round((double)CompletedStages.Count / TotalStages * 100);
    public SetupError Error { get; set; }

    public ProgressInfo()
    {
        CompletedStages = new List<T>();
        // T must be an enum, or Enum.GetValues throws. One enum value is not counted as a stage,
        // so an enum with 5 values gives 4 stages.
        TotalStages = Enum.GetValues(typeof(T)).Length - 1;
        Error = new SetupError(false);
    }
    
    public void SetError(string step, string errorMessage)
    {
        Error.IsErrorOccured = true;
        Error.ErrorMessage = errorMessage;
        Error.ErrorOccurredStep = step;
    }
}
