using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    /// <summary>
    /// A field moving from one value to another; in a rule "*" stands for any value.
    /// </summary>
    public class Transition
    {
        public Transition()
        {
        }

        public Transition(string field, string from, string to)
        {
            this.Field = field;
            this.From = from;
            this.To = to;
        }

        [XmlAttribute]
        public string Field { get; set; }

        [XmlAttribute]
        public string From { get; set; }

        [XmlAttribute]
        public string To { get; set; }

        /// <summary>
        /// Equal when the fields match and each of From and To matches or is "*" on either side,
        /// so a changed field's transition equals the rule transitions it meets.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Transition;
            return other != null && this.Field == other.Field && Matches(this.From, other.From) && Matches(this.To, other.To);
        }

        public override int GetHashCode()
        {
            return this.Field == null ? 0 : this.Field.GetHashCode();
        }

        private static bool Matches(string value, string otherValue)
        {
            return value == "*" || otherValue == "*" || value == otherValue;
        }
    }
}
