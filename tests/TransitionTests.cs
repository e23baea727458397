/*
 * These tests run TransitionProcessor end to end. Rule and Replace assemble rule XML, and Process
 * writes those rules and a three-item work item state. Process then sends one event for task 2 and
 * reloads the state file for Field and History to inspect. The rules file and the store variable
 * are shared by all tests, so Process rewrites both before it creates each processor. Messages and
 * exceptions raised through the processor's events are collected so that tests can assert on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ScrumForTeamSystem.EventService.TransitionService;
using Xunit;

public class TransitionTests
{
    private const string RemainingWork = "Microsoft.VSTS.Scheduling.RemainingWork";

    // Task 2 has just moved from To Do to In Progress; task 3 is still To Do.
    private const string TaskStarted = "<Field><ReferenceName>System.State</ReferenceName><OldValue>To Do</OldValue><NewValue>In Progress</NewValue></Field>";

    [Fact]
    public void StateChangeJob_SetsFieldsOnTheItemAndItsLinkedItem()
    {
        // The backlog-item rule applies because item 1 is Committed. The first Task rule sets
        // RemainingWork to 3, and the third rule does not apply because it requires a move to
        // Done.
        var result = Process(
            Rule("Product Backlog Item", "To Do", "LinkedItem", "Committed", Replace("System.State", "Specified", "In Progress")) +
            Rule("Task", "*", "Self", "In Progress", Replace(RemainingWork, "Specified", "3")) +
            Rule("Task", "*", "Self", "*", Replace(RemainingWork, "Specified", "0"), "Done"),
            "Committed",
            TaskStarted);

        Assert.Empty(result.Errors);
        Assert.Equal("In Progress", Field(result.State, 1, "System.State"));
        Assert.Equal("3", Field(result.State, 2, RemainingWork));
        foreach (var id in new[] { 1, 2 })
        {
            // Each saved item gets the rule's note as history and a filled timestamp, which is how
            // these tests tell that an item was saved.
            Assert.Equal("Scrum for Team System - note", History(result.State, id));
            Assert.NotEqual(string.Empty, Field(result.State, id, "Scrum.Timestamp"));
        }

        // Task 2's update must come before item 1's, even though the backlog-item rule is listed
        // first, so changing the order of application breaks this assertion.
        Assert.Equal(
            new[]
            {
                "Transition Service: transition rules loaded",
                "Work Item: '2' Updated. Field: 'Microsoft.VSTS.Scheduling.RemainingWork' from '5' to '3'",
                "Work Item: '1' Updated. Field: 'System.State' from 'Committed' to 'In Progress'"
            },
            result.Messages);
    }

    // (5 + 1) / 4 = 1.5 left to right (not 5 + 0.25); zero places round it to 2.
    [Theory]
    [InlineData("", "1.5")]
    [InlineData("<DecimalPlaces>0</DecimalPlaces>", "2")]
    public void ExpressionReplacement_IsWorkedOutLeftToRightAndRounded(string decimalPlaces, string expected)
    {
        // An empty decimalPlaces leaves the element with no child, which gives the unrounded 1.5.
        var replacement = $"<Replacement TargetField=\"{RemainingWork}\" ReplacementOption=\"Expression\" Value=\"{RemainingWork} + 1 / 4\">{decimalPlaces}</Replacement>";

        // From "To Do" matches the old state in TaskStarted, and "*" accepts any state of the item
        // itself.
        var result = Process(Rule("Task", "To Do", "Self", "*", replacement), "Committed", TaskStarted);

        Assert.Empty(result.Errors);
        Assert.Equal(expected, Field(result.State, 2, RemainingWork));
    }

    [Fact]
    public void ExpressionConstant_KeepsItsDecimalPointUnderACommaCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so "0.5" must still be read as one half: 5
        // * 0.5 = 2.5, stored with a point.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var result = Process(Rule("Task", "To Do", "Self", "*", Replace(RemainingWork, "Expression", RemainingWork + " * 0.5")), "Committed", TaskStarted);

            Assert.Empty(result.Errors);
            Assert.Equal("2.5", Field(result.State, 2, RemainingWork));
        }
        finally
        {
            // Restoring the culture keeps the German setting from leaking into later tests on this
            // thread.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData(RemainingWork + " +")]
    [InlineData(RemainingWork + " % 2")]
    public void MalformedExpression_IsRefusedAndTheItemIsLeftUnsaved(string expression)
    {
        // A dangling "+" and the "%" operator must each raise exactly one ArgumentException
        // through ExceptionMessage.
        var result = Process(Rule("Task", "To Do", "Self", "*", Replace(RemainingWork, "Expression", expression)), "Committed", TaskStarted);

        Assert.IsType<ArgumentException>(Assert.Single(result.Errors));
        // RemainingWork keeps its stored 5 and no History element appears, which shows the item
        // was not saved.
        Assert.Equal("5", Field(result.State, 2, RemainingWork));
        Assert.Null(History(result.State, 2));
    }

    // The condition asks that all the backlog item's tasks be In Progress; task 3 is To Do
    // unless To Do is excluded.
    [Theory]
    [InlineData("Done", "", "Done")]
    [InlineData("Committed", "", "Committed")]
    [InlineData("Committed", "<ExcludedState>To Do</ExcludedState>", "In Progress")]
    public void IneligibleStateOrUnmetSiblingCondition_LeavesTheItemUnsaved(string backlogItemState, string excludedState, string expected)
    {
        // ComparisonType "All" requires every Task linked by hierarchy to be In Progress. Listing
        // To Do as excluded drops task 3 from that check.
        var condition = $"<SiblingCondition LinkTypeName=\"System.LinkTypes.Hierarchy\" SiblingTypeName=\"Task\" FieldName=\"System.State\" ComparisonValue=\"In Progress\" ComparisonType=\"All\">{excludedState}</SiblingCondition>";

        var result = Process(
            Rule("Product Backlog Item", "To Do", "LinkedItem", "Committed", condition + Replace("System.State", "Specified", "In Progress")),
            backlogItemState,
            TaskStarted);

        Assert.Empty(result.Errors);
        Assert.Equal(expected, Field(result.State, 1, "System.State"));
        // History is absent exactly when the state did not change, so an unchanged item is also an
        // unsaved one.
        Assert.Equal(expected == backlogItemState, History(result.State, 1) == null);
    }

    // Task 3, linked first, is passed over whether its state is To Do or empty.
    [Theory]
    [InlineData("To Do")]
    [InlineData("")]
    public void LinkChange_SynchronisesTheLinkedItem(string task3State)
    {
        // The event carries no changed fields, so item 1 is updated only through the added
        // relation to work item 1.
        var result = Process(
            Rule("Product Backlog Item", "To Do", "LinkedItem", "Committed", Replace("System.State", "Specified", "In Progress")),
            "Committed",
            string.Empty,
            "<AddedRelations><AddedRelation><WorkItemId>1</WorkItemId></AddedRelation></AddedRelations>",
            task3State);

        Assert.Empty(result.Errors);
        Assert.Equal("In Progress", Field(result.State, 1, "System.State"));
        Assert.Equal("Scrum for Team System - note", History(result.State, 1));
        Assert.NotEqual(string.Empty, Field(result.State, 1, "Scrum.Timestamp"));
    }

    /// <summary>
    /// Source is always Task and the transition is always on System.State. The default To matches
    /// TaskStarted's new value, and the asserted history text ends with this ChangeNote.
    /// </summary>
    private static string Rule(string target, string from, string linkTarget, string eligibleState, string body, string to = "In Progress")
    {
        return $@"<TransitionRule ChangeNote=""note"">
  <WorkItemTypeName Source=""Task"" Target=""{target}"" />
  <Transition Field=""System.State"" From=""{from}"" To=""{to}"" />
  <LinkType Name=""System.LinkTypes.Hierarchy"" Target=""{linkTarget}"" />
  <EligibleTargetState>{eligibleState}</EligibleTargetState>
  {body}
</TransitionRule>";
    }

    private static string Replace(string field, string option, string value)
    {
        // The value is placed in the attribute unescaped, so it must not contain double quotes or
        // a raw '<'.
        return $"<Replacement TargetField=\"{field}\" ReplacementOption=\"{option}\" Value=\"{value}\" />";
    }

    /// <summary>
    /// Writes the rules and a state with backlog item 1 over tasks 2 (In Progress) and 3 (To Do unless given),
    /// sends an event for task 2 to a new processor and gives the state it leaves.
    /// </summary>
    private static (XDocument State, List<string> Messages, List<Exception> Errors) Process(string rules, string backlogItemState, string changedStringFields, string relations = "", string task3State = "To Do")
    {
        // The rules namespace must match this one, and the file is written before the processor is
        // created so that the new processor reads these rules.
        File.WriteAllText(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TransitionRules.xml"),
            $"<ArrayOfTransitionRule xmlns=\"http://schemas.ScrumForTeamSystem.com/TransitionService/RulesCollection\">{rules}</ArrayOfTransitionRule>");
        // Item 1 links task 3 before task 2, which the link-change test relies on. Task 3 has no
        // RemainingWork or timestamp field.
        var path = StandInStore.Write($@"<TfsServer url=""http://localhost:8080/tfs"">
  <Collection id=""7b4f3a0e-0000-0000-0000-000000000001"" name=""DefaultCollection"" state=""Started"">
    <WorkItem id=""1"" type=""Product Backlog Item"">
      <Field name=""System.State"">{backlogItemState}</Field>
      <Field name=""Scrum.Timestamp"" type=""DateTime"" />
      <Link type=""System.LinkTypes.Hierarchy"" forward=""true"" target=""3"" />
      <Link type=""System.LinkTypes.Hierarchy"" forward=""true"" target=""2"" />
    </WorkItem>
    <WorkItem id=""2"" type=""Task"">
      <Field name=""System.State"">In Progress</Field>
      <Field name=""{RemainingWork}"" type=""Double"">5</Field>
      <Field name=""Scrum.Timestamp"" type=""DateTime"" />
      <Link type=""System.LinkTypes.Hierarchy"" forward=""false"" target=""1"" />
    </WorkItem>
    <WorkItem id=""3"" type=""Task"">
      <Field name=""System.State"">{task3State}</Field>
      <Link type=""System.LinkTypes.Hierarchy"" forward=""false"" target=""1"" />
    </WorkItem>
  </Collection>
</TfsServer>");
        var messages = new List<string>();
        var errors = new List<Exception>();
        var processor = new TransitionProcessor();
        // Both handlers are attached before ProcessEvent, so the rules-loaded message is captured
        // along with the updates.
        processor.Message += (s, e) => messages.Add(e.EventMessage);
        processor.ExceptionMessage += (s, e) => errors.Add(e.Exception);

        processor.ProcessEvent(StandInStore.Notification(2, "Task", changedStringFields, relations));

        // The state is read back from disk, so the assertions see only what the processor wrote to
        // the file.
        return (XDocument.Load(path), messages, errors);
    }

    private static string Field(XDocument state, int id, string name)
    {
        // Single throws when the named field is missing or repeated, so asking for task 3's
        // RemainingWork would fail rather than return empty.
        return WorkItem(state, id).Elements("Field").Single(f => (string)f.Attribute("name") == name).Value;
    }

    private static string History(XDocument state, int id)
    {
        // Casting a missing element yields null, which tests treat as "not saved".
        return (string)WorkItem(state, id).Element("History");
    }

    private static XElement WorkItem(XDocument state, int id)
    {
        return state.Root.Element("Collection").Elements("WorkItem").Single(w => (int)w.Attribute("id") == id);
    }
}
