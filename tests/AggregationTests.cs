using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScrumForTeamSystem.EventService.AggregationService;
using ScrumForTeamSystem.EventService.Infrastructure;
using Xunit;

/// <summary>
/// The aggregation processor on a stand-in server: backlog item 1 with tasks 2 (3 hours left),
/// 3 (4 hours) and 4 (7 hours), "Done" tasks left out of the roll-up into its remaining work.
/// </summary>
public class AggregationTests
{
    private const string RemainingWork = "Microsoft.VSTS.Scheduling.RemainingWork";

    [Fact]
    public void RemainingWorkChangeOfATaskUpdatesTheSumOfItsBacklogItem()
    {
        var messages = new List<string>();
        // Task 2 already holds 3 in the state file, so the included tasks give 3 + 4 = 7. Task 4
        // is Done and left out, so the stored 9 becomes 7.
        var state = Run("Sum", false, Backlog(), Event(2, Changed(RemainingWork, "5", "3")), messages);

        Assert.Equal("7", Value(state, 1, RemainingWork));
        // Exactly one History entry shows that item 1 was saved once, with the rule's ChangeNote
        // after a fixed prefix.
        Assert.Equal(new[] { "Scrum for Team System - Rolled up" }, state.Descendants("WorkItem").Single(w => (int)w.Attribute("id") == 1).Elements("History").Select(h => h.Value));
        Assert.NotEqual(string.Empty, Value(state, 1, "Scrum.Timestamp"));
        Assert.Contains($"Work Item: '1' Updated. Field: '{RemainingWork}' from '9' to '7'", messages);
    }

    [Theory]
    [InlineData(2, "In Progress", "Done", "4")]
    [InlineData(4, "Done", "In Progress", "14")]
    [InlineData(2, "To Do", "In Progress", "9")]
    public void StateMovesIntoOrOutOfTheExcludedStatesChangeTheSum(int task, string oldState, string newState, string expected)
    {
        // Only the moved task takes newState, and the other of tasks 2 and 4 keeps its default.
        // With task 2 Done, only task 3 remains, giving 4. With task 4 In Progress, the sum is 3 +
        // 4 + 7 = 14. A move between two included states triggers no roll-up, so item 1 keeps its
        // stored 9.
        var state = Run("Sum", false, Backlog(task == 2 ? newState : "In Progress", task == 4 ? newState : "Done"), Event(task, Changed("System.State", oldState, newState)), new List<string>());

        Assert.Equal(expected, Value(state, 1, RemainingWork));
    }

    [Theory]
    [InlineData(2, "Task", 1)]
    [InlineData(1, "Product Backlog Item", 2)]
    public void DeletedLinkRecomputesTheOldParentFromEitherEnd(int id, string type, int otherEnd)
    {
        // With linked false, only tasks 3 and 4 stay linked to item 1. Whichever end reports the
        // deleted link, the recompute gives task 3's 4, with Done task 4 left out.
        var state = Run("Sum", false, Backlog(linked: false), Event(id, string.Empty, $"<DeletedRelations><DeletedRelation><WorkItemId>{otherEnd}</WorkItemId></DeletedRelation></DeletedRelations>", type), new List<string>());

        Assert.Equal("4", Value(state, 1, RemainingWork));
    }

    [Fact]
    public void IterationPathMoveRecomputesTheOldAndTheNewInferredTarget()
    {
        // Task 2 now sits in Sprint 2, but the event says it came from Sprint 1, so both sprints
        // must be recomputed. Sprint 1 keeps only task 3 (4), and Sprint 2 gets task 2 (5).
        var items = Item(10, "Sprint", "Committed", @"Proj\Sprint 1", "9", "Double", string.Empty)
            + Item(11, "Sprint", "Committed", @"Proj\Sprint 2", "0", "Double", string.Empty)
            + Item(2, "Task", "In Progress", @"Proj\Sprint 2", "5", "Double", string.Empty)
            + Item(3, "Task", "To Do", @"Proj\Sprint 1", "4", "Double", string.Empty);

        var state = Run("Sum", true, items, Event(2, Changed("System.IterationPath", @"Proj\Sprint 1", @"Proj\Sprint 2")), new List<string>());

        Assert.Equal("4", Value(state, 10, RemainingWork));
        Assert.Equal("5", Value(state, 11, RemainingWork));
    }

    [Theory]
    [InlineData("Min", "3")]
    [InlineData("Max", "4")]
    [InlineData("Average", "3.5")]
    public void OtherAggregatesOfTheIncludedTasks(string aggregateType, string expected)
    {
        // The included tasks hold 3 and 4, so Min gives 3, Max gives 4 and Average gives 3.5.
        var state = Run(aggregateType, false, Backlog(), Event(2, Changed(RemainingWork, "5", "3")), new List<string>());

        Assert.Equal(expected, Value(state, 1, RemainingWork));
    }

    [Theory]
    [InlineData("String")]
    [InlineData("DateTime")]
    public void TargetFieldTypeWithoutAggregatorGivesNoUpdateAndAMessage(string targetType)
    {
        var messages = new List<string>();
        var state = Run("Sum", false, Backlog(targetType: targetType), Event(2, Changed(RemainingWork, "5", "3")), messages);

        // A non-Double target starts empty in Backlog, so an empty value here shows that nothing
        // was written.
        Assert.Equal(string.Empty, Value(state, 1, RemainingWork));
        Assert.Empty(state.Descendants("History"));
        Assert.Contains("Unable to get the work item values. The field types may not be comparible to aggregate processing.", messages);
    }

    [Fact]
    public void FailedUpdateIsReportedWithTheItemAndTheRule()
    {
        var messages = new List<string>();
        // Task 3's remaining work becomes an Integer field while the others are Double, which
        // makes the update fail. Item 1 keeps 9, and the message names the item and the rule's
        // Description.
        var state = Run("Sum", false, Backlog(task3Type: "Integer"), Event(2, Changed(RemainingWork, "5", "3")), messages);

        Assert.Equal("9", Value(state, 1, RemainingWork));
        Assert.Contains("Aggregation failed on work item '1'. Rule: Roll-up", messages);
    }

    private static XDocument Run(string aggregateType, bool inferred, string items, TfsEvent notification, List<string> messages)
    {
        // The {0} placeholders stay literal in the query text. The <> operator is written as
        // &lt;&gt; because the text is XML. Done tasks are excluded both by ExcludedSourceStates
        // and by the source query.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AggregationRules.xml"), $@"<ArrayOfAggregateRule xmlns='http://schemas.ScrumForTeamSystem.com/AggregationService/RulesCollection'>
  <AggregateRule>
    <Description>Roll-up</Description>
    <AggregateType>{aggregateType}</AggregateType>
    <WorkItemType Source='Task' Target='{(inferred ? "Sprint" : "Product Backlog Item")}' />
    <Field Source='{RemainingWork}' Target='{RemainingWork}' />
    <ExcludedSourceStates><State>Done</State></ExcludedSourceStates>
    {(inferred ? "<InferredLink PathFieldName='System.IterationPath' PathType='IterationPath' MatchType='Complete' />" : "<Link LinkTypeName='System.LinkTypes.Hierarchy' IsTargetOnForwardLink='true' />")}
    <SourceWorkItemQuery>SELECT [System.Id] FROM WorkItems WHERE {(inferred ? "[System.IterationPath] UNDER '{0}'" : "[System.Id] IN ({0})")} AND [System.WorkItemType] = 'Task' AND [System.State] &lt;&gt; 'Done'</SourceWorkItemQuery>
    <TargetWorkItemQuery>SELECT [System.Id] FROM WorkItems WHERE {(inferred ? "[System.IterationPath] = '{0}'" : "[System.Id] IN ({0})")} AND [System.WorkItemType] = '{(inferred ? "Sprint" : "Product Backlog Item")}'</TargetWorkItemQuery>
    <ChangeNote>Rolled up</ChangeNote>
  </AggregateRule>
</ArrayOfAggregateRule>");
        var path = StandInStore.Write("<TfsServer url='http://localhost:8080/tfs'><Collection id='7b4f3a0e-0000-0000-0000-000000000001' name='DefaultCollection' state='Started'>" + items + "</Collection></TfsServer>");

        var processor = new AggregationProcessor();
        processor.Message += (s, e) => messages.Add(e.EventMessage);
        processor.ExceptionMessage += (s, e) => messages.Add(e.Exception.Message);
        processor.ProcessEvent(notification);

        return XDocument.Load(path);
    }

    private static string Backlog(string task2State = "In Progress", string task4State = "Done", bool linked = true, string targetType = "Double", string task3Type = "Double")
    {
        // A target type other than Double gives item 1 an empty remaining work. Setting linked to
        // false drops both ends of the link between item 1 and task 2.
        return Item(1, "Product Backlog Item", "Committed", @"Proj\Sprint 1", targetType == "Double" ? "9" : string.Empty, targetType, Links(true, linked ? new[] { 2, 3, 4 } : new[] { 3, 4 }))
            + Item(2, "Task", task2State, @"Proj\Sprint 1", "3", "Double", linked ? Links(false, 1) : string.Empty)
            + Item(3, "Task", "To Do", @"Proj\Sprint 1", "4", task3Type, Links(false, 1))
            + Item(4, "Task", task4State, @"Proj\Sprint 1", "7", "Double", Links(false, 1));
    }

    private static string Item(int id, string type, string state, string iteration, string remainingWork, string remainingWorkType, string links)
    {
        return $"<WorkItem id='{id}' type='{type}'><Field name='System.State'>{state}</Field><Field name='System.IterationPath'>{iteration}</Field>"
            + $"<Field name='System.AreaPath'>Proj</Field><Field name='{RemainingWork}' type='{remainingWorkType}'>{remainingWork}</Field>"
            + $"<Field name='Scrum.Timestamp' type='DateTime' />{links}</WorkItem>";
    }

    private static string Links(bool forward, params int[] targets)
    {
        // A forward value of true marks the parent's links to its tasks, and false marks each
        // task's link back to its parent.
        return string.Concat(targets.Select(t => $"<Link type='System.LinkTypes.Hierarchy' forward='{(forward ? "true" : "false")}' target='{t}' />"));
    }

    private static string Changed(string referenceName, string oldValue, string newValue)
    {
        return $"<Field><ReferenceName>{referenceName}</ReferenceName><OldValue>{oldValue}</OldValue><NewValue>{newValue}</NewValue></Field>";
    }

    private static TfsEvent Event(int id, string changedStringFields, string relations = "", string type = "Task")
    {
        return StandInStore.Notification(id, type, changedStringFields, relations);
    }

    private static string Value(XDocument state, int id, string field)
    {
        // Single makes the test fail when the item or the field is missing or repeated.
        return state.Descendants("WorkItem").Single(w => (int)w.Attribute("id") == id).Elements("Field").Single(f => (string)f.Attribute("name") == field).Value;
    }
}
