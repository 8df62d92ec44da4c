using HumanResource.Models;

namespace HumanResource.Services
{
	/// <summary>
	/// One employee's balance in one savings fund - collected less paid out -
	/// ready for the report and for a withdrawal to be checked against.
	/// </summary>
	public sealed record SavingsBalance(
		int EmployeeId,
		string? EmployeeCode,
		string Employee,
		string? Department,
		SavingsFundKind Fund,
		decimal Monthly,
		decimal Collected,
		decimal PaidOut,
		decimal Requested,
		bool RequestedInFull,
		DateTime? LastCollected)
	{
		/// <summary>What the fund holds for the employee right now.</summary>
		public decimal Balance => Collected - PaidOut;

		/// <summary>The fund's name, as shown on the report.</summary>
		public string FundName => SavingsFunds.Name(Fund);

		/// <summary>
		/// What was asked, for the report's withdrawal column - the figure
		/// itself, or "Full balance", or nothing when no withdrawal is asked.
		/// </summary>
		public string RequestedText => RequestedInFull ? "Full balance" : Requested > 0 ? Requested.ToString("N2") : string.Empty;
	}
}
