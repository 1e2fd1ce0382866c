using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;

namespace Zalmevan.ProductCore.Essentials.Approval.Config;

/// <summary>
/// Provides the definition for the stage of the request to undergo the approval process.
/// </summary>
public class ApprovalStageConfig
{
  /// <summary>
  /// Gets or sets the id for the stage.
  /// </summary>
  public Guid approvalStageId;

  /// <summary>
  /// Gets or sets the list of the approvers to be approved the request.
  /// </summary>
  public List<RunTimeUserInfo> runtimeApproverList;

  /// <summary>
  /// Gets or sets the approver entities consisting the information of the approvers.
  /// </summary>
  public List<ApproverInfo> approvers;

  /// <summary>
  /// Gets or sets the priority of the approval request for the current stage.
  /// </summary>
  public int priority;

  /// <summary>
  /// Gets or sets the dealdine for the approval request.
  /// </summary>
  public int deadline;

  /// <summary>
  /// Gets or sets the unit of the deadline.  
  /// </summary>
  public int deadlineUnit;

  /// <summary>
  /// Gets or sets the value that indicates whether the request to be approved by everyone or not.
  /// </summary>
  public bool everyoneToRespond;

  /// <summary>
  /// Gets or sets the value that indicates the minimum number of the approvers needed to approve the request.
  /// </summary>
  public int atleast;

  /// <summary>
  /// Gets or sets the notification message to send to the approvers.
  /// </summary>
  public string notificationMessage;

  /// <summary>
  /// Gets or sets the name of the approval stage.
  /// </summary>
  public string stageName;

  /// <summary>
  /// Gets or sets the value that indicates the action to be taken after deadline is reached.
  /// </summary>
  public int responseAfterDeadline;

  /// <summary>
  /// Provides the definition for the stage of the request to undergo the approval process.
  /// </summary>
  public ApprovalStageConfig()
  {
    // Every stage gets a fresh id and an empty approver list here, so AddApprover can be called
    // right after construction without a null check.
    Initialize();
  }

  /// <summary>
  /// Provides the definition for the stage of the request to undergo the approval process.
  /// </summary>
  public ApprovalStageConfig(bool everyoneToRespond, int atleast = 0, ApprovalPriority approvalPriority = ApprovalPriority.Normal)
  {
    // Initialize runs before the arguments are copied, so a new stage id is generated even when
    // the caller supplies the response rules.
    Initialize();
    this.everyoneToRespond = everyoneToRespond;
    this.atleast = atleast;
    // The enum is stored as its integer value. The default is ApprovalPriority.Normal, and a zero
    // atleast is kept as given.
    priority = (int)approvalPriority;
  }
  private void Initialize()
  {
    // The id is a new Guid per instance. Two configs built from the same settings therefore never
    // share a stage id, and timers link to a stage only through this value.
    this.approvalStageId = Guid.NewGuid();
    this.approvers = new List<ApproverInfo>();
  }

  /// <summary>
  /// Add the approver to the stage.
  /// </summary>
  /// <param name="name">The name of the approver.</param>
  /// <param name="email">The email address of the approver.</param>
  /// <param name="approverGuid">The approverGuid of the approver.</param>
  public void AddApprover(string name, string email, Guid approverGuid = default)
  {
    // Each call appends an entry, so repeated names or emails are kept as duplicates. With no
    // approverGuid the default empty Guid is stored, and the three numeric fields are always zero.
    approvers.Add(new ApproverInfo(email, name, approverGuid, 0, 0, 0));
  }
}
