using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.AggregationService.DataObjects
{
    /// <summary>
    /// One roll-up: the aggregate of the source items' field, written into the target item's field.
    /// The target is reached by an explicit link or inferred from a path.
    /// </summary>
    public class AggregateRule
    {
        public string Description { get; set; }

        public AggregationType AggregateType { get; set; }

        public SourceTargetPair WorkItemType { get; set; }

        public SourceTargetPair Field { get; set; }

        /// <summary>
        /// Source states that leave an item out of the aggregate; the source query must leave them
        /// out too.
        /// </summary>
        [XmlArrayItem("State")]
        public string[] ExcludedSourceStates { get; set; } = new string[0];

        public ExplicitLink Link { get; set; }

        public InferredLink InferredLink { get; set; }

        /// <summary>
        /// WIQL for the sources, with {0} where the ids or path of the target's context go.
        /// </summary>
        public string SourceWorkItemQuery { get; set; }

        /// <summary>
        /// WIQL for the targets, with {0} where the ids or path of the source's context go.
        /// </summary>
        public string TargetWorkItemQuery { get; set; }

        public string ChangeNote { get; set; }
    }

    /// <summary>
    /// A work item type or field name, once for the source items and once for the target item.
    /// </summary>
    public class SourceTargetPair
    {
        [XmlAttribute]
        public string Source { get; set; }

        [XmlAttribute]
        public string Target { get; set; }
    }

    public class ExplicitLink
    {
        /// <summary>
        /// The link type's reference name, such as System.LinkTypes.Hierarchy.
        /// </summary>
        [XmlAttribute]
        public string LinkTypeName { get; set; }

        /// <summary>
        /// True when, on the target, the links to its sources are forward links.
        /// </summary>
        [XmlAttribute]
        public bool IsTargetOnForwardLink { get; set; }
    }

    public class InferredLink
    {
        /// <summary>
        /// The path field whose change moves the item to other targets, such as System.IterationPath.
        /// </summary>
        [XmlAttribute]
        public string PathFieldName { get; set; }

        [XmlAttribute]
        public LinkPath PathType { get; set; }

        [XmlAttribute]
        public PathMatch MatchType { get; set; }

        /// <summary>
        /// The number of path levels compared when MatchType is Partial.
        /// </summary>
        [XmlAttribute]
        public int MatchDepth { get; set; }
    }
}
