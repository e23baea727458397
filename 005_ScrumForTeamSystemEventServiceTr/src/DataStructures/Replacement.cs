using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    /// <summary>
    /// The value a target field is set to: Value as given, or an expression over the source item
    /// rounded to DecimalPlaces when they are given.
    /// </summary>
    public class Replacement
    {
        [XmlAttribute]
        public string TargetField { get; set; }

        [XmlAttribute]
        public ReplacementValueOption ReplacementOption { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        public int? DecimalPlaces { get; set; }
    }
}
