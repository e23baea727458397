using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Server;

namespace ScrumForTeamSystem.Setup.SfTSDeployment
{
    /// <summary>
    /// Project collection info containing all functionality required on a Team Project Collection level.
    /// </summary>
    public class ProjectCollectionInfo
    {
        /// <summary>
        /// Matches a four-part dotted version such as "3.0.3106.0" inside a template name; the
        /// first match is what becomes ScrumVersion.
        /// </summary>
        private const string RegExPatten = @"\d+\.\d+\.\d+\.\d+";
        private const string WorkItemChangedEvent = "WorkItemChangedEvent";

        /// <summary>
        /// The three service fields stay null when the collection is offline, so any member that
        /// uses them without checking Online throws.
        /// </summary>
        private readonly IEventService eventService;
        private readonly IProcessTemplates processTemplates;
        private readonly Microsoft.TeamFoundation.Client.TfsConnection teamFoundationServer;
        /// <summary>
        /// Cached lists: null means "reload from the server". Every call that changes templates or
        /// subscriptions sets its list back to null so the next read is fresh.
        /// </summary>
        private List<TemplateInfo> installedTemplates;
        private List<SubscriptionInfo> subscriptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectCollectionInfo"/> class.
        /// </summary>
        /// <param name="tfsConfigurationServer">The configuration server.</param>
        /// <param name="id">The ID.</param>
        /// <param name="name">The name.</param>
        /// <param name="online">if set to <c>true</c> [online].</param>
        /// <param name="tfsUrl">The TFS URL.</param>
        public ProjectCollectionInfo(Microsoft.TeamFoundation.Client.TfsConfigurationServer tfsConfigurationServer, Guid id, string name, bool online, string tfsUrl)
        {
            // if not online all service getter will fail
            if (online)
            {
                // Only a started collection is asked for its services, because on an offline one
                // every service getter fails.
                this.teamFoundationServer = tfsConfigurationServer.GetTeamProjectCollection(id);
                this.eventService = this.teamFoundationServer.GetService<IEventService>();
                this.processTemplates = this.teamFoundationServer.GetService<IProcessTemplates>();
            }

            this.Id = id;
            this.Name = name;
            this.Online = online;
            this.TfsUrl = tfsUrl;
        }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is online.
        /// </summary>
        public bool Online { get; set; }

        /// <summary>
        /// Gets or sets the TFS URL.
        /// </summary>
        public string TfsUrl { get; set; }

        /// <summary>
        /// Adds the subscription.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>The ID of the created addition.</returns>
        public int AddSubscription(string address, string filter)
        {
            // Subscriptions are always created as SOAP deliveries to the given address for work
            // item change events only.
            var pref = new DeliveryPreference() { Type = DeliveryType.Soap, Address = address };
            int subsId = this.eventService.SubscribeEvent(WorkItemChangedEvent, filter, pref);
            // Drops the cached list so the new subscription shows up on the next listing.
            this.subscriptions = null;
            return subsId;
        }

        /// <summary>
        /// Gets the list of installed templates.
        /// </summary>
        /// <returns>The list of installed templates.</returns>
        public List<TemplateInfo> GetListOfInstalledTemplates()
        {
            // The first call fills the cache. Later calls return the same list instance until a
            // deploy or retract clears it.
            if (this.installedTemplates == null)
            {
                var templates = new List<TemplateInfo>();
                // An offline collection caches an empty list rather than throwing.
                if (this.Online)
                {
                    XmlNode node = this.processTemplates.GetTemplateNames();
                    var enumerator = node.GetEnumerator();
                    var regex = new Regex(RegExPatten, RegexOptions.Singleline);
                    while (enumerator.MoveNext())
                    {
                        var templateInfo = new TemplateInfo();
                        var xmlNode = (XmlNode)enumerator.Current;
                        string templateName = xmlNode.SelectSingleNode("templateName").InnerText;
                        // Gives an empty string when the name has no four-part version; that case
                        // is handled when ScrumVersion is set.
                        string version = regex.Match(templateName).Value;
                        templateInfo.Id = int.Parse(xmlNode.SelectSingleNode("templateId").InnerText);
                        templateInfo.Name = templateName;
                        // Whether a template counts as Scrum depends only on this substring,
                        // matched case-sensitively.
                        templateInfo.IsScrumTemplate = templateName.Contains("Scrum for Team System");
                        // Non-Scrum templates, and Scrum templates without a version in the name,
                        // get an empty Version (0.0) rather than null.
                        templateInfo.ScrumVersion = templateInfo.IsScrumTemplate && version.Length > 0 ? new Version(version) : new Version();
                        templates.Add(templateInfo);
                    }
                }

                this.installedTemplates = templates;
            }

            return this.installedTemplates;
        }

        /// <summary>
        /// Gets the list of subscriptions.
        /// </summary>
        /// <returns>List of subscriptions.</returns>
        public List<SubscriptionInfo> ListSubscription()
        {
            // Cached the same way as the template list; AddSubscription and
            // RemoveEventSubscription clear it.
            if (this.subscriptions == null)
            {
                List<SubscriptionInfo> subsInfos = new List<SubscriptionInfo>();
                if (this.Online)
                {
                    var tmpSubs = this.eventService.GetAllEventSubscriptions();
                    foreach (Subscription subscription in tmpSubs)
                    {
                        subsInfos.Add(new SubscriptionInfo(
                            subscription.ID,
                            subscription.ConditionString,
                            subscription.DeliveryPreference.Address,
                            subscription.DeliveryPreference.Schedule.ToString(),
                            subscription.DeliveryPreference.Type.ToString(),
                            subscription.Device,
                            subscription.EventType,
                            subscription.Subscriber,
                            subscription.Tag,
                            subscription.Tag.Contains("SfTS")));
                    }
                }

                this.subscriptions = subsInfos;
            }

            return this.subscriptions;
        }

        /// <summary>
        /// Deploys the process template.
        /// </summary>
        /// <param name="metaDataFilePath">The meta data file path.</param>
        /// <param name="zipFilePath">The zip file path.</param>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        public void DeployProcessTemplate(string metaDataFilePath, string zipFilePath)
        {
            // Does nothing when offline, so the caller gets no error and nothing is installed.
            if (!this.Online)
            {
                return;
            }

            if (!File.Exists(metaDataFilePath))
            {
                throw new FileNotFoundException(string.Format("Unable to find meta data file: '{0}'", metaDataFilePath));
            }

            if (!File.Exists(zipFilePath))
            {
                throw new FileNotFoundException(string.Format("Unable to find template zip file: '{0}'", zipFilePath));
            }

            string metaName;
            string metaDescription;
            string metaFileContent;
            // This throws FileNotFoundException itself when the file is missing, and returns false
            // when name, description or content is empty.
            if (!TryGetMetaFileContents(metaDataFilePath, out metaName, out metaDescription, out metaFileContent))
            {
                throw new ArgumentException(string.Format("The specified meta data file '{0}' is not valid.", metaDataFilePath));
            }

            // The whole metadata file is sent as the template metadata, and the template is added
            // as visible.
            this.processTemplates.AddUpdateTemplate(metaName, metaDescription, metaFileContent, "visible", zipFilePath);
            // Clears the cache so the updated template list is read on the next request.
            this.installedTemplates = null;
        }

        /// <summary>
        /// Retracts the process template.
        /// </summary>
        /// <param name="templateId">The template id.</param>
        public void RetractProcessTemplate(int templateId)
        {
            this.processTemplates.DeleteTemplate(templateId);
            this.installedTemplates = null;
        }

        /// <summary>
        /// Removes the event subscription.
        /// </summary>
        /// <param name="subsId">The subs id.</param>
        public void RemoveEventSubscription(int subsId)
        {
            this.eventService.UnsubscribeEvent(subsId);
            this.subscriptions = null;
        }

        /// <summary>
        /// Determines whether [is template deployed] [the specified meta data file path].
        /// </summary>
        /// <param name="metaDataFilePath">The meta data file path.</param>
        /// <returns>
        /// <c>true</c> if [is template deployed] [the specified meta data file path]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTemplateDeployed(string metaDataFilePath)
        {
            string name;
            string description;
            string contents;

            // Here TryGetMetaFileContents still throws if the file is missing; it only returns
            // false when the file lacks content.
            if (!TryGetMetaFileContents(metaDataFilePath, out name, out description, out contents))
            {
                return false;
            }

            var list = this.GetListOfInstalledTemplates();

            // Matching is by exact, case-sensitive template name, so one metadata name matches
            // every installed template with that name.
            return list.Any(t => t.Name.Equals(name));
        }

        /// <summary>
        /// Gets the deployed template id.
        /// </summary>
        /// <param name="metaDataFilePath">The meta data file path.</param>
        /// <returns>
        /// Template id of already deployed process template otherwise null.
        /// </returns>
        public int? GetDeployedTemplateId(string metaDataFilePath)
        {
            string name;
            string description;
            string contents;

            if (!TryGetMetaFileContents(metaDataFilePath, out name, out description, out contents))
            {
                return null;
            }

            var list = this.GetListOfInstalledTemplates();

            var template = list.FirstOrDefault(t => t.Name.Equals(name));

            if (template != null)
            {
                return template.Id;
            }

            return null;
        }

        /// <summary>
        /// Determines whether [has event subscription] with the specified address and filter.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>
        /// <c>true</c> if [has event subscription] [the specified address]; otherwise, <c>false</c>.
        /// </returns>
        public bool HasEventSubscription(string address, string filter)
        {
            // The filter argument plays no part in the match; only the event type and address are
            // compared.
            this.subscriptions = this.subscriptions ?? this.ListSubscription();
            return this.subscriptions.Any(s => s.EventType.Equals(WorkItemChangedEvent) && IgnoreHostCompare(s.DeliveryPreferenceAddress, address));
        }

        /// <summary>
        /// Gets the event subscription id.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>Subscriptions id</returns>
        public int? GetEventSubscriptionId(string address, string filter)
        {
            this.subscriptions = this.subscriptions ?? this.ListSubscription();
            // Gives the first match only, so when several subscriptions point to the same address
            // just one id comes back.
            var subscription = this.subscriptions.FirstOrDefault(s => s.EventType.Equals(WorkItemChangedEvent) && IgnoreHostCompare(s.DeliveryPreferenceAddress, address));

            if (subscription != null)
            {
                return subscription.Id;
            }

            return null;
        }

        private static bool IgnoreHostCompare(string addressA, string addressB)
        {
            Func<Uri, string> hostPortAndPath = uri => string.Concat(uri.Scheme, uri.Port, uri.AbsolutePath, uri.Query);
            Uri outUriA;
            Uri outUriB;
            // If either address is not an absolute URI the comparison is false, never an
            // exception.
            if (!Uri.TryCreate(addressA, UriKind.Absolute, out outUriA) || !Uri.TryCreate(addressB, UriKind.Absolute, out outUriB))
            {
                return false;
            }

            return string.Compare(hostPortAndPath.Invoke(outUriB), hostPortAndPath.Invoke(outUriA), true) == 0;
        }

        private static bool TryGetMetaFileContents(string path, out string name, out string description, out string contents)
        {
            name = null;
            description = null;
            contents = null;

            if (File.Exists(path))
            {
                var meta = new XmlDocument();
                meta.Load(path);
                // Throws NullReferenceException when the name or description element is missing,
                // instead of returning false.
                name = meta.SelectSingleNode("/metadata/name").InnerText;
                description = meta.SelectSingleNode("/metadata/description").InnerText;
                contents = File.ReadAllText(path);
            }
            else
            {
                throw new FileNotFoundException(string.Format("Unable to find meta data file: '{0}'", path));
            }

            return !string.IsNullOrEmpty(name)
                && !string.IsNullOrEmpty(description)
                && !string.IsNullOrEmpty(contents);
        }
    }
}
