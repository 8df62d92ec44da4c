/*
 * Extension methods turn the rating and approval-step enums into the strings they print as. Any
 * value without a case, including Rating.Unset and undefined numbers, comes out as an empty
 * string.
 */
namespace HumanResource.Models;

/// <summary>The short forms and labels the development enums print and edit as.</summary>
public static class DevelopmentText
{
    /// <summary>
    /// Gives the two-letter form: MeetsExpectation prints as ME and BelowExpectation as BE, so a
    /// report still Unset prints nothing.
    /// </summary>
    public static string Short(this Rating rating) =>
        rating switch { Rating.AboveExpectation => "AE", Rating.MeetsExpectation => "ME", Rating.BelowExpectation => "BE", _ => string.Empty };

    /// <summary>The label an approval step shows as.</summary>
    public static string Text(this PlanApprovalStep step) =>
        step switch
        {
            PlanApprovalStep.InductionMeeting => "Induction meeting",
            PlanApprovalStep.DraftSentToDepartment => "Draft plan sent to the department",
            PlanApprovalStep.DraftSignedByDepartment => "Draft signed by the department",
            PlanApprovalStep.FinalSentToDepartment => "Final plan sent to the department",
            PlanApprovalStep.FinalSignedByDepartment => "Final plan signed by the department",
            PlanApprovalStep.SentForApproval => "Sent to L&D for approval",
            PlanApprovalStep.Approved => "Approved by L&D",
            _ => string.Empty,
        };
}
