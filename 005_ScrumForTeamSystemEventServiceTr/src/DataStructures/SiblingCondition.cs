using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    /// <summary>
    /// Met when all (or any) of the target's linked siblings of a type, not in an excluded state,
    /// have the field equal to the comparison value.
    /// </summary>
    public class SiblingCondition
    {
        private readonly Collection<string> excludedStates = new Collection<string>();

        [XmlAttribute]
        public string LinkTypeName { get; set; }

        [XmlAttribute]
        public string SiblingTypeName { get; set; }

        [XmlElement("ExcludedState")]
        public Collection<string> ExcludedStates
        {
            get { return this.excludedStates; }
        }

        [XmlAttribute]
        public string FieldName { get; set; }

        [XmlAttribute]
        public string ComparisonValue { get; set; }

        [XmlAttribute]
        public SiblingComparisonType ComparisonType { get; set; }
    }
}
