using System;

namespace ScrumForTeamSystem.Setup.SfTSDeployment
{
    /// <summary>
    /// Subscription information wrapper
    /// </summary>
    public class SubscriptionInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionInfo"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="conditionString">The condition string.</param>
        /// <param name="deliveryPreferenceAddress">The delivery preference address.</param>
        /// <param name="deliveryPreferenceSchedule">The delivery preference schedule.</param>
        /// <param name="deliveryPreferenceType">Type of the delivery preference.</param>
        /// <param name="device">The device.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="subscriber">The subscriber.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="isScrumSubscription">if set to <c>true</c> [is scrum subscription].</param>
        public SubscriptionInfo(int id, string conditionString, string deliveryPreferenceAddress, string deliveryPreferenceSchedule, string deliveryPreferenceType, string device, string eventType, string subscriber, string tag, bool isScrumSubscription)
        {
            this.Id = id;
            this.ConditionString = conditionString;
            this.DeliveryPreferenceAddress = deliveryPreferenceAddress;
            this.DeliveryPreferenceSchedule = deliveryPreferenceSchedule;
            this.DeliveryPreferenceType = deliveryPreferenceType;
            this.Device = device;
            this.EventType = eventType;
            this.Subscriber = subscriber;
            this.Tag = tag;
            this.IsScrumSubscription = isScrumSubscription;
        }

        /// <summary>
        /// Gets or sets the condition string.
        /// </summary>
        public string ConditionString { get; private set; }

        /// <summary>
        /// Gets or sets the delivery preference address.
        /// </summary>
        public string DeliveryPreferenceAddress { get; set; }

        /// <summary>
        /// Gets or sets the delivery preference schedule.
        /// </summary>
        public string DeliveryPreferenceSchedule { get; set; }

        /// <summary>
        /// Gets or sets the delivery preference type.
        /// </summary>
        public string DeliveryPreferenceType { get; set; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        public string Device { get; set; }

        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the subscriber.
        /// </summary>
        public string Subscriber { get; private set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is scrum subscription].
        /// </summary>
        public bool IsScrumSubscription { get; set; }
    }
}
