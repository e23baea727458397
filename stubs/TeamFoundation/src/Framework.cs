// Stand-in for the TFS client API (Microsoft.TeamFoundation.Framework.*), written for this project:
// collections and event subscriptions live in the XML state file named by TFS_STANDIN_STORE.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Framework.Common;

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum TeamFoundationServiceHostStatus
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Pausing,
        Paused
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    public interface ITeamProjectCollectionService
    {
        ReadOnlyCollection<TeamProjectCollection> GetCollections();
    }

    public class TeamProjectCollection
    {
        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public TeamFoundationServiceHostStatus State { get; internal set; }

        public string VirtualDirectory => "~/" + this.Name + "/";
    }

    public interface IEventService
    {
        int SubscribeEvent(string eventType, string filterExpression, DeliveryPreference preferences);

        Subscription[] GetAllEventSubscriptions();

        void UnsubscribeEvent(int subscriptionId);
    }

    public class Subscription
    {
        public int ID { get; internal set; }

        public string ConditionString { get; internal set; }

        public DeliveryPreference DeliveryPreference { get; internal set; }

        public string Device { get; internal set; }

        public string EventType { get; internal set; }

        public string Subscriber { get; internal set; }

        public string Tag { get; internal set; }
    }

    public class DeliveryPreference
    {
        public DeliveryType Type { get; set; }

        public string Address { get; set; }

        public DeliverySchedule Schedule { get; set; }
    }

    public enum DeliveryType
    {
        EmailHtml,
        EmailPlaintext,
        Soap
    }

    public enum DeliverySchedule
    {
        Immediate,
        Daily,
        Weekly
    }

    internal class TeamProjectCollectionService : ITeamProjectCollectionService
    {
        private readonly Uri serverUrl;

        public TeamProjectCollectionService(Uri serverUrl) => this.serverUrl = serverUrl;

        public ReadOnlyCollection<TeamProjectCollection> GetCollections()
        {
            return StandInState.Use(this.serverUrl, false, false, server => server.Elements("Collection")
                .Select(c => new TeamProjectCollection
                {
                    Id = Guid.Parse((string)c.Attribute("id")),
                    Name = (string)c.Attribute("name"),
                    State = (TeamFoundationServiceHostStatus)Enum.Parse(typeof(TeamFoundationServiceHostStatus), (string)c.Attribute("state"), true)
                })
                .ToList()
                .AsReadOnly());
        }
    }

    /// <summary>Subscriptions are the collection's Subscription elements.</summary>
    internal class EventService : IEventService
    {
        private readonly Uri collectionUrl;

        public EventService(Uri collectionUrl) => this.collectionUrl = collectionUrl;

        public int SubscribeEvent(string eventType, string filterExpression, DeliveryPreference preferences)
        {
            return StandInState.Use(this.collectionUrl, true, true, c =>
            {
                var id = StandInState.NextId(c, "Subscription");
                c.Add(new XElement(
                    "Subscription",
                    new XAttribute("id", id),
                    new XAttribute("eventType", eventType),
                    new XAttribute("filter", filterExpression ?? string.Empty),
                    new XAttribute("address", preferences.Address ?? string.Empty),
                    new XAttribute("type", preferences.Type),
                    new XAttribute("schedule", preferences.Schedule),
                    new XAttribute("subscriber", Environment.UserName),
                    new XAttribute("device", string.Empty),
                    new XAttribute("tag", string.Empty)));
                return id;
            });
        }

        public Subscription[] GetAllEventSubscriptions()
        {
            return StandInState.Use(this.collectionUrl, true, false, c => c.Elements("Subscription")
                .Select(s => new Subscription
                {
                    ID = (int)s.Attribute("id"),
                    ConditionString = (string)s.Attribute("filter") ?? string.Empty,
                    DeliveryPreference = new DeliveryPreference
                    {
                        Type = (DeliveryType)Enum.Parse(typeof(DeliveryType), (string)s.Attribute("type"), true),
                        Address = (string)s.Attribute("address"),
                        Schedule = (DeliverySchedule)Enum.Parse(typeof(DeliverySchedule), (string)s.Attribute("schedule"), true)
                    },
                    Device = (string)s.Attribute("device") ?? string.Empty,
                    EventType = (string)s.Attribute("eventType"),
                    Subscriber = (string)s.Attribute("subscriber") ?? string.Empty,
                    Tag = (string)s.Attribute("tag") ?? string.Empty
                })
                .ToArray());
        }

        public void UnsubscribeEvent(int subscriptionId)
        {
            StandInState.Use(this.collectionUrl, true, true, c =>
            {
                c.Elements("Subscription").Where(s => (int)s.Attribute("id") == subscriptionId).Remove();
                return 0;
            });
        }
    }
}
