/*
 * Pairs the work item type a transition rule watches with the type it updates.
 */
using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    public class WorkItemTypeName
    {
        [XmlAttribute]
        public string Source { get; set; }

        [XmlAttribute]
        public string Target { get; set; }
    }
}
