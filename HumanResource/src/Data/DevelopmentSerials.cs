/*
 * Pairs each employee-development record kind with a counter key string and a short
 * document-number prefix, all as public constants. AllKeys gathers the sixteen key strings in
 * declaration order; the prefixes are not collected anywhere here. Every prefix in this class is a
 * distinct two-letter code.
 */
namespace HumanResource.Data;

/// <summary>Document numbering for employee development - one counter key per
/// record kind.</summary>
public static class DevelopmentSerials
{
    /// <summary>
    /// Each Key/Prefix pair sits on adjacent lines. A new record kind needs both constants, and its
    /// key added to AllKeys, or AllKeys will not list it.
    /// </summary>
    public const string LookupKey = "DevLookup";
    public const string LookupPrefix = "DL";
    public const string RoleKey = "DevRole";
    public const string RolePrefix = "DR";
    public const string PositionKey = "Position";
    public const string PositionPrefix = "PS";
    public const string MilestoneKey = "Milestone";
    public const string MilestonePrefix = "MS";
    public const string TraineeKey = "Trainee";
    public const string TraineePrefix = "TR";
    public const string QualificationKey = "Qualification";
    public const string QualificationPrefix = "QL";
    public const string InternshipKey = "Internship";
    public const string InternshipPrefix = "IN";
    /// <summary>
    /// The key is the string value, not the constant name: PlanKey is "DevPlan" and ApprovalKey is
    /// "PlanApproval". None of these strings repeats a key in HumanResourceSerials.
    /// </summary>
    public const string PlanKey = "DevPlan";
    public const string PlanPrefix = "DP";
    public const string ApprovalKey = "PlanApproval";
    public const string ApprovalPrefix = "PA";
    public const string ProgressKey = "ProgressReport";
    public const string ProgressPrefix = "PG";
    public const string ReviewKey = "ReviewMeeting";
    public const string ReviewPrefix = "RM";
    public const string CommitteeKey = "CommitteeMeeting";
    public const string CommitteePrefix = "CM";
    public const string ActionKey = "CommitteeAction";
    public const string ActionPrefix = "CA";
    public const string PromotionKey = "Promotion";
    public const string PromotionPrefix = "PM";
    public const string RedesignationKey = "Redesignation";
    public const string RedesignationPrefix = "RD";
    public const string DelegationKey = "Delegation";
    public const string DelegationPrefix = "DG";

    /// <summary>Every counter key this module records.</summary>
    public static readonly string[] AllKeys = [
        LookupKey, RoleKey, PositionKey, MilestoneKey, TraineeKey, QualificationKey,
        InternshipKey, PlanKey, ApprovalKey, ProgressKey, ReviewKey, CommitteeKey,
        ActionKey, PromotionKey, RedesignationKey, DelegationKey
    ];
}
