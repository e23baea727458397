/*
 * XmlSerializer fills these classes from the event XML. GlobalHelpers reads new field values from
 * CoreFields first and then from ChangedFields. It joins the added and deleted relations into one
 * set of linked ids.
 */
using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    /// <summary>
    /// The WorkItemChangedEvent that TFS sends, as far as the processors read it.
    /// </summary>
    public class WorkItemChangedEvent
    {
        public FieldValues CoreFields { get; set; }

        public FieldValues ChangedFields { get; set; }

        [XmlArrayItem("AddedRelation")]
        public Relation[] AddedRelations { get; set; }

        [XmlArrayItem("DeletedRelation")]
        public Relation[] DeletedRelations { get; set; }
    }

    public class FieldValues
    {
        [XmlArrayItem("Field")]
        public IntegerField[] IntegerFields { get; set; }

        [XmlArrayItem("Field")]
        public StringField[] StringFields { get; set; }
    }

    public class IntegerField
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public int OldValue { get; set; }

        public int NewValue { get; set; }
    }

    public class StringField
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }

    public class Relation
    {
        /// <summary>
        /// The id is kept as text and parsed as an integer with the invariant culture in
        /// AllChangedLinkIds, so a non-numeric id throws there.
        /// </summary>
        public string WorkItemId { get; set; }
    }
}
