using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    /// <summary>
    /// When a field of a source type item moves between two values, sets fields on the item itself
    /// or on its linked items of the target type.
    /// </summary>
    public class TransitionRule
    {
        private readonly Collection<string> eligibleTargetStates = new Collection<string>();
        private readonly Collection<SiblingCondition> siblingConditions = new Collection<SiblingCondition>();
        private readonly Collection<Replacement> replacements = new Collection<Replacement>();

        public WorkItemTypeName WorkItemTypeName { get; set; }

        public Transition Transition { get; set; }

        public LinkType LinkType { get; set; }

        /// <summary>
        /// The states the target must be in for the rule to apply; "*" for any.
        /// </summary>
        [XmlElement("EligibleTargetState")]
        public Collection<string> EligibleTargetStates
        {
            get { return this.eligibleTargetStates; }
        }

        [XmlElement("SiblingCondition")]
        public Collection<SiblingCondition> SiblingConditions
        {
            get { return this.siblingConditions; }
        }

        [XmlElement("Replacement")]
        public Collection<Replacement> Replacements
        {
            get { return this.replacements; }
        }

        [XmlAttribute]
        public string ChangeNote { get; set; }

        [XmlAttribute]
        public bool IsExcludedFromSynchronisation { get; set; }
    }
}
