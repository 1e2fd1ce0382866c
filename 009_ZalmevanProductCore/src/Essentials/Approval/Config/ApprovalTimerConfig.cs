using System;
using Zalmevan.ProductCore.Essentials.Approval.Const;

namespace Zalmevan.ProductCore.Essentials.Approval.Config;

/// <summary>
/// Defines the timer for the stage of approval process.
/// </summary>
public class ApprovalTimerConfig
{
  /// <summary>
  /// Gets or sets the id for the approval request.
  /// </summary>
  public Guid approvalReqId;

  /// <summary>
  /// Gets or sets the id for the stage of approval process.
  /// </summary>
  public Guid approvalStageId;

  /// <summary>
  /// Gets or sets the deadline for the stage.
  /// </summary>
  public DateTime dueTime;

  /// <summary>
  /// Gets or sets the value that indicates the timeout action status. <br/>
  ///     0 - no action <br/>
  ///     1 - approved at re-trigger <br/>
  ///     2 - rejected at re-trigger
  /// </summary>
  public int response;

  /// <summary>
  /// Defines the timer for the stage of approval process.
  /// </summary>
  public ApprovalTimerConfig() { }

  /// <summary>
  /// Defines the timer for the stage of approval process.
  /// </summary>
  /// <param name="approvalReqId">The id of the approval request.</param>
  /// <param name="approvalStageConfig">The stage configuration.</param>
  public ApprovalTimerConfig(Guid approvalReqId, ApprovalStageConfig approvalStageConfig)
  {
    this.approvalReqId = approvalReqId;
    approvalStageId = approvalStageConfig.approvalStageId;
    Initialize(approvalStageConfig);
  }

  /// <summary>
  /// Initializes the properties of the class.
  /// </summary>
  /// <param name="approvalStageConfig">The approval stage configuration.</param>
  private void Initialize(ApprovalStageConfig approvalStageConfig)
  {
    // Any deadlineUnit other than 0, 1 or 2 leaves dueTime at the current UTC time, so the stage
    // is due at once. Unit 2 adds days, 1 hours and 0 minutes. For example, deadline 3 with unit 1
    // gives now plus three hours.
    dueTime = DateTime.UtcNow;
    if (approvalStageConfig.deadlineUnit == (int)ApprovalDurationUnit.Day)
      dueTime = DateTime.UtcNow.AddDays(approvalStageConfig.deadline);
    else if (approvalStageConfig.deadlineUnit == (int)ApprovalDurationUnit.Hours)
      dueTime = DateTime.UtcNow.AddHours(approvalStageConfig.deadline);
    else if (approvalStageConfig.deadlineUnit == (int)ApprovalDurationUnit.Minutes)
      dueTime = DateTime.UtcNow.AddMinutes(approvalStageConfig.deadline);

    // Only a responseAfterDeadline of 1 is copied. Every other value leaves response at its
    // default 0, which means no action at timeout.
    if (approvalStageConfig.responseAfterDeadline == 1)
      response = approvalStageConfig.responseAfterDeadline;
  }
}
