namespace HumanResource.Models;

/// <summary>What part of the development record a configurable list belongs to — one table serves them all.</summary>
public enum DevelopmentLookupKind
{
    /// <summary>
    /// Values are stored, so existing numbers must not be renumbered.
    /// </summary>
    Track = 1,
    TrainingLevel = 2,
    ProfileType = 3,
    EducationLevel = 4,
    JobGrade = 5,
    PositionType = 6,
    LeaverReason = 7,
    CommitteeActionStatus = 8,
    MilestoneGroup = 9,
    Division = 10,
}

/// <summary>The rating on a progress report — above, meeting or below expectation.</summary>
public enum Rating
{
    /// <summary>
    /// Zero means no rating yet and prints as an empty short form.
    /// </summary>
    Unset = 0,
    AboveExpectation = 1,
    MeetsExpectation = 2,
    BelowExpectation = 3,
}

/// <summary>The development plan's working type.</summary>
public enum PlanType
{
    Training = 1,
    ProclanAce = 2,
    ProclanMonthly = 3,
    /// <summary>
    /// Values are not contiguous; 8 follows 3 and is stored as is.
    /// </summary>
    ProclanCoTrainee = 8,
}

/// <summary>The plan's standing in the approval chain — which step it is working through.</summary>
public enum PlanApprovalStep
{
    InductionMeeting = 1,
    DraftSentToDepartment = 2,
    DraftSignedByDepartment = 3,
    FinalSentToDepartment = 4,
    FinalSignedByDepartment = 5,
    SentForApproval = 6,
    Approved = 7,
}
