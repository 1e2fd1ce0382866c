/*
 * Tracks the progress of a command by counting its output lines against expected per-stage totals.
 * InitProgressTracker must run first: it asks the subclass for stage totals, zeroes the completed
 * counts and loads the line patterns. HandleLogLine then logs every line and bumps the stage of
 * the first matching pattern, and the getters report the current stage, a floored percentage and
 * copies of both counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup;

public abstract class PgsqlProgressTracker
{
    protected Dictionary<string, int> TotalStages = new();
    protected Dictionary<string, int> CompletedStages = new();
    protected Dictionary<string, string> LogPatternMap = new();

    private string _currentStage = "Initializing";
    protected abstract Dictionary<string, int> CalculateTotalStages();
    protected abstract void InitializeLogPatterns();
    public void InitProgressTracker()
    {
        TotalStages = CalculateTotalStages();
        foreach (var key in TotalStages.Keys)
        {
            CompletedStages[key] = 0;
        }

        // Starts at the first stage, or at 'Initializing' when there are no stages.
        _currentStage = TotalStages.Keys.FirstOrDefault() ?? "Initializing";
        InitializeLogPatterns();
    }
    public string GetCurrentStage() => _currentStage;
    public void HandleLogLine(string logLine)
    {
        PgsqlLogger.DbOperation.Info(logLine);
        foreach (var log in LogPatternMap)
        {
            // Only the first pattern found in the line counts; a pattern whose stage has no total
            // is matched but ignored.
            if (logLine.Contains(log.Key))
            {
                var stepName = log.Value;
                if (CompletedStages.ContainsKey(stepName))
                {
                    CompletedStages[stepName]++;
                    _currentStage = stepName;
                }

                break;
            }
        }
    }
    public int GetProgressPercentage()
    {
        var totalCompleted = CompletedStages.Sum(x => x.Value);
        var total = TotalStages.Sum(x => x.Value);
        // Floors the ratio, so 7 of 9 tables gives 77.7 and then 77; no stages gives 0.
        return total == 0 ? 0 : (int)Math.Floor((double)totalCompleted / total * 100);
    }
    
    /// <summary>
    /// True only at exactly 100 percent.
    /// </summary>
    public bool IsCompleted => GetProgressPercentage() == 100;
    /// <summary>
    /// Returns copies, so callers cannot change the tracker's counts.
    /// </summary>
    public Dictionary<string, int> GetCompletedStagesSnapshot() => new(CompletedStages);
    public Dictionary<string, int> GetTotalStagesSnapshot() => new(TotalStages);
}
