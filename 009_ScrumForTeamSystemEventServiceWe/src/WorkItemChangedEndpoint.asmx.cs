/*
 * TFS calls this web method with each work item change. The event XML becomes a
 * WorkItemChangedEvent and the identity XML is reduced to the collection URL. Both are then queued
 * through the resolved IEventQueueService.
 */
using System.IO;
using System.Web.Services;
using System.Xml.Serialization;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using ScrumForTeamSystem.EventService.Services;

namespace ScrumForTeamSystem.EventService.WebService
{
    /// <summary>
    /// The SOAP endpoint that a TFS event subscription delivers to: each notification is queued
    /// for the event processors.
    /// </summary>
    [WebService(Namespace = "http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Notification/03")]
    public class WorkItemChangedEndpoint : System.Web.Services.WebService
    {
        /// <summary>
        /// Built once and shared by all calls, since building an XmlSerializer for a type is
        /// costly.
        /// </summary>
        private static readonly XmlSerializer EventSerializer = new XmlSerializer(typeof(WorkItemChangedEvent));

        [WebMethod]
        public void Notify(string eventXml, string tfsIdentityXml)
        {
            var workItemChangedEvent = (WorkItemChangedEvent)EventSerializer.Deserialize(new StringReader(eventXml));
            DependencyResolver.GetImplementation<IEventQueueService>().Enqueue(workItemChangedEvent, new TFSIdentity(tfsIdentityXml));
        }
    }
}
