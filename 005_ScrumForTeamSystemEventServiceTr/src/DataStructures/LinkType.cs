using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    public class LinkType
    {
        /// <summary>
        /// The link type's reference name, such as System.LinkTypes.Hierarchy.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public LinkOption Target { get; set; }
    }
}
