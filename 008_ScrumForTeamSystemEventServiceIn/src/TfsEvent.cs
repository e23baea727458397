using System;
using System.Xml.Linq;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    public class TfsEvent : ITfsEvent
    {
        public TfsEvent(object eventSource, TFSIdentity serverIdentity)
        {
            this.EventSource = eventSource;
            this.ServerIdentity = serverIdentity;
        }

        public object EventSource { get; private set; }

        public Type EventSourceType
        {
            get { return this.EventSource.GetType(); }
        }

        public TFSIdentity ServerIdentity { get; private set; }
    }

    /// <summary>
    /// The server a notification came from, read from the tfsIdentityXml that TFS sends, such as
    /// &lt;TeamFoundationServer url="http://host:8080/tfs/DefaultCollection/Services/v3.0/LocationService.asmx" /&gt;.
    /// Url is the collection's address, the part before its services path.
    /// </summary>
    public class TFSIdentity
    {
        public TFSIdentity(string tfsIdentityXml)
        {
            var url = (string)XElement.Parse(tfsIdentityXml).Attribute("url");
            var servicesIndex = url.IndexOf("/Services/", StringComparison.OrdinalIgnoreCase);
            this.Url = servicesIndex < 0 ? url : url.Substring(0, servicesIndex);
        }

        public string Url { get; private set; }
    }
}
