/*
 * Tests for the contracting module's parties and project stages. Each test opens its own office
 * through Office.OpenAsync and reads back through fresh contexts from it. The database tests
 * follow a budget from a confirmed proposal through StageRules, which builds the stages, and
 * StageService, which saves, loads, updates and reports on them. The theories check validation and
 * the StageRules calculations without a database.
 */
using System.ComponentModel.DataAnnotations;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Tests;

public class ProjectTests
{
    [Fact]
    public async Task Customers_and_suppliers_take_serials_of_their_own_run()
    {
        await using var office = await Office.OpenAsync();

        // Each AddAsync takes a serial key and a prefix. The two customers share one run and the
        // supplier starts its own, so the third record still gets 0001.
        var first = await office.AddAsync(new Customer { Name = "Ravi" }, ContractingSerials.CustomerKey, ContractingSerials.CustomerPrefix);
        var second = await office.AddAsync(new Customer { Name = "Meena" }, ContractingSerials.CustomerKey, ContractingSerials.CustomerPrefix);
        var supplier = await office.AddAsync(new Supplier { Name = "Cement Depot", Gstin = "33AABCD1234E1Z5" }, ContractingSerials.SupplierKey, ContractingSerials.SupplierPrefix);

        Assert.Equal(("C0001", "C0002", "S0001"), (first.SerialNumber, second.SerialNumber, supplier.SerialNumber));
        // A fresh context reads the row back from the database, and Display joins the serial and
        // the name with a spaced dash.
        await using var context = office.Context();
        Assert.Equal("C0002 - Meena", (await context.Customers.SingleAsync(c => c.Id == second.Id)).Display);
    }

    [Theory]
    [InlineData("33AABCD1234E1Z5", "98765 43210", "a@b.in", true)]
    [InlineData("", "", "", true)]
    [InlineData("00AABCD1234E1Z5", null, null, false)] // no such state code
    [InlineData("33AABCD1234E1Y5", null, null, false)] // the 14th character is always Z
    [InlineData(null, "12-34", null, false)]           // too few digits for a phone
    [InlineData(null, null, "a@b", false)]
    public void A_party_s_gstin_phone_and_email_are_checked_when_given(string? gstin, string? phone, string? email, bool valid)
    {
        var customer = new Customer { Name = "Ravi", Gstin = gstin, Phone = phone, Email = email };
        // The final true makes the validator check every property attribute, not only Required.
        // The all-empty row passes, so each field is checked only when it holds text.
        Assert.Equal(valid, Validator.TryValidateObject(customer, new ValidationContext(customer), null, true));
    }

    [Fact]
    public async Task A_project_s_stages_come_from_a_template_and_track_status_with_history()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        var template = new StageTemplate
        {
            Name = "House", Category = ProjectCategory.Construction,
            Lines = [new() { Name = "Foundation", Percent = 30 }, new() { Name = "Structure", Percent = 70 }]
        };
        // An empty list of existing templates means no name clash, and the 30 and 70 shares total
        // 100, so no errors come back.
        Assert.Empty(StageTemplateService.Validate(template, []));
        await StageTemplateService.SaveAsync(office.Factory, template, "admin", DateTime.UtcNow);
        // For keeps the templates that fit the project's category, and the test expects exactly
        // one.
        var templates = StageTemplateService.For(await StageTemplateService.ListAsync(office.Factory), project.Category);
        await using var context = office.Context();
        // The confirmed proposal's total is the budget that BudgetAsync reads back.
        context.Proposals.Add(new Proposal { ProjectId = project.Id, Status = ProposalStatus.Confirmed, Total = 1000.01m, SerialNumber = "E0001" });
        await context.SaveChangesAsync();

        var budget = await StageService.BudgetAsync(context, project.Id);
        // Worked example: 30% of 1000.01 is 300.003 and 70% is 700.007. The stages come back as
        // 300 and 700.01, which add up to the whole budget, so the allocation is Exact.
        var stages = StageRules.BuildFromTemplate(project.Id, budget.Value, templates.Single().Lines, 0, DateTime.UtcNow);
        var saved = await StageService.SaveAsync(context, project.Id, stages, "admin", DateTime.UtcNow);

        Assert.Equal((2, AllocationState.Exact), (saved.Added, saved.Allocation.State));
        var loaded = await StageService.LoadAsync(context, project.Id);
        Assert.Equal([300m, 700.01m], loaded.Select(s => s.AllocatedAmount));
        // The update sends NotStarted with 100 percent. The history shows it stored as Completed
        // 100%, and one changed stage is counted.
        var changed = await StageService.UpdateStatusesAsync(context,
            [new StageUpdate(loaded[0].Id, StageStatus.NotStarted, 100, null, null, " poured ")], "site", DateTime.UtcNow, new DateTime(2026, 5, 4));
        Assert.Equal(1, changed);
        var history = Assert.Single(await StageService.HistoryAsync(context, loaded[0].Id));
        Assert.Equal("Not started 0% -> Completed 100%", StageRules.Describe(history));
        // Only the Foundation stage, with its 30% share, is complete, so the project's overall
        // percent is 30.
        Assert.Equal(30m, (await StageService.OverallPercentsAsync(context, [project.Id]))[project.Id]);
    }

    [Fact]
    public async Task Removing_a_stage_keeps_its_spend_untagged()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        await using var context = office.Context();
        // The result below counts one removed and five updated, so six standard stages are built
        // here.
        await StageService.SaveAsync(context, project.Id, StageRules.BuildStandardStages(project.Id, 1000, DateTime.UtcNow), "admin", DateTime.UtcNow);
        var stages = await StageService.LoadAsync(context, project.Id);
        // An expense tagged to the first stage shows up in that stage's Spent.
        context.ProjectExpenses.Add(new ProjectExpense { ProjectId = project.Id, StageId = stages[0].Id, Amount = 40, Description = "Labour", SerialNumber = "EX0001" });
        await context.SaveChangesAsync();
        Assert.Equal(40m, (await StageService.SpendAsync(context, project.Id)).Stages[0].Spent);

        // Saving the list without the first stage deletes that stage. Its tagged expense is kept,
        // with its stage cleared, rather than removed.
        var result = await StageService.SaveAsync(context, project.Id, stages.Skip(1).ToList(), "admin", DateTime.UtcNow);

        Assert.Equal((1, 1, 5), (result.Removed, result.Untagged, result.Updated));
        Assert.Equal(40m, (await StageService.SpendAsync(context, project.Id)).UnassignedExpenses);
        // A bad stage rejects the whole save.
        stages[1].Name = " ";
        // A name of only whitespace counts as no name, and the failure comes back in Error rather
        // than as an exception.
        Assert.Equal("Every stage needs a name.", (await StageService.SaveAsync(context, project.Id, stages.Skip(1).ToList(), "admin", DateTime.UtcNow)).Error);
    }

    [Theory]
    [InlineData(StageStatus.NotStarted, 40, StageStatus.InProgress, 40)]
    [InlineData(StageStatus.InProgress, 120, StageStatus.Completed, 100)]
    [InlineData(StageStatus.Completed, 10, StageStatus.Completed, 100)]
    [InlineData(StageStatus.OnHold, 100, StageStatus.OnHold, 100)]
    public void A_stage_update_keeps_status_and_percent_in_agreement(StageStatus status, decimal percent, StageStatus expected, decimal expectedPercent)
    {
        // The stage starts with an ActualEnd so the test can see it cleared when the update does
        // not finish the stage.
        var stage = new ProjectStage { Name = "Masonry", ActualEnd = new DateTime(2026, 1, 1) };
        // Worked cases: 40 moves NotStarted to InProgress, and 120 is capped at 100 and completes
        // the stage. Completed forces 100 whatever percent is sent, and OnHold stays put even at
        // 100.
        StageRules.ApplyUpdate(stage, status, percent, null, null, null, new DateTime(2026, 5, 4));
        Assert.Equal((expected, expectedPercent), (stage.Status, stage.PercentComplete));
        // ActualEnd takes the date passed to ApplyUpdate when the stage ends Completed, and is
        // null otherwise.
        Assert.Equal(expected == StageStatus.Completed ? new DateTime(2026, 5, 4) : null, stage.ActualEnd);
    }

    [Fact]
    public void Allocation_templates_and_categories_follow_their_rules()
    {
        var stages = StageRules.BuildStandardStages(1, 1000.05m, DateTime.UtcNow);
        // The standard split of 1000.05 still sums to 1000.05, so no cent is lost to rounding.
        Assert.Equal(1000.05m, stages.Sum(s => s.AllocatedAmount));
        // The same stages are checked against four budgets. Zero gives NoBudget, 2000 leaves them
        // Under, an equal budget is Exact, and 1000 is below their 1000.05 total, so Over.
        Assert.Equal([AllocationState.NoBudget, AllocationState.Under, AllocationState.Exact, AllocationState.Over],
            new[] { 0m, 2000m, 1000.05m, 1000m }.Select(b => StageRules.CheckAllocation(b, stages).State));
        var bad = new StageTemplate { Name = "house", Lines = [new() { Name = "", Percent = 80 }, new() { Name = "Roof", Percent = 30 }] };
        // The draft has a blank line name, shares totalling 110, and a name that matches template
        // 9's except for case; three errors come back.
        Assert.Equal(3, StageTemplateService.Validate(bad, [new StageTemplate { Id = 9, Name = "House" }]).Count);
        // A template with no category fits any project, while one with another category does not.
        Assert.True(new StageTemplate { Category = ProjectCategory.None }.Fits(ProjectCategory.Interior));
        Assert.False(new StageTemplate { Category = ProjectCategory.Exterior }.Fits(ProjectCategory.Interior));
    }
}
