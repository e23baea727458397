// Stand-in for the TFS client API (Microsoft.TeamFoundation.Client), written for this project:
// connections are checked against the XML state file named by TFS_STANDIN_STORE.
using System;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>A connection to the state file's server or to one of its collections.</summary>
    public abstract class TfsConnection : IServiceProvider
    {
        private readonly bool isCollection;

        internal TfsConnection(Uri uri, bool isCollection)
        {
            this.Uri = uri;
            this.isCollection = isCollection;
        }

        public Uri Uri { get; }

        public T GetService<T>() => (T)this.GetService(typeof(T));

        /// <summary>Gives the service of that type, or null for a type this connection lacks.</summary>
        public object GetService(Type serviceType)
        {
            this.EnsureAuthenticated();
            return this.CreateService(serviceType);
        }

        /// <summary>Throws WebException when the state file is missing or lacks this URL.</summary>
        public void EnsureAuthenticated()
        {
            StandInState.Use(this.Uri, this.isCollection, false, e => 0);
        }

        internal abstract object CreateService(Type serviceType);
    }

    public class TfsConfigurationServer : TfsConnection
    {
        internal TfsConfigurationServer(Uri uri) : base(uri, false)
        {
        }

        public TfsTeamProjectCollection GetTeamProjectCollection(Guid id)
        {
            var url = StandInState.Use(this.Uri, false, false, server =>
            {
                foreach (var collection in server.Elements("Collection"))
                {
                    if (Guid.Parse((string)collection.Attribute("id")) == id)
                    {
                        return (string)server.Attribute("url") + "/" + (string)collection.Attribute("name");
                    }
                }

                throw new ArgumentException("No collection with id " + id + ".");
            });
            return new TfsTeamProjectCollection(new Uri(url)) { configurationServer = this };
        }

        /// <summary>
        /// Only ITeamProjectCollectionService is offered here, while the real server offers many
        /// more services.
        /// </summary>
        internal override object CreateService(Type serviceType) => serviceType == typeof(ITeamProjectCollectionService) ? new TeamProjectCollectionService(this.Uri) : null;
    }

    /// <summary>
    /// The credentials provider is ignored here; the real factory uses it when credentials are
    /// needed.
    /// </summary>
    public static class TfsConfigurationServerFactory
    {
        /// <summary>Makes the server object without connecting.</summary>
        public static TfsConfigurationServer GetConfigurationServer(Uri uri, UICredentialsProvider provider) => new TfsConfigurationServer(uri);
    }

    public class TfsTeamProjectCollection : TfsConnection
    {
        internal TfsConfigurationServer configurationServer;

        public TfsTeamProjectCollection(Uri collectionUrl) : base(collectionUrl, true)
        {
        }

        public TfsConfigurationServer ConfigurationServer
        {
            get
            {
                return this.configurationServer ?? (this.configurationServer = new TfsConfigurationServer(
                    new Uri(StandInState.Use(this.Uri, true, false, c => (string)c.Parent.Attribute("url")))));
            }
        }

        /// <summary>
        /// Only the event service, process templates and work item store are offered, unlike the
        /// real collection.
        /// </summary>
        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(IEventService))
            {
                return new EventService(this.Uri);
            }

            if (serviceType == typeof(IProcessTemplates))
            {
                return new ProcessTemplates(this.Uri);
            }

            return serviceType == typeof(WorkItemStore) ? new WorkItemStore(this.Uri) : null;
        }
    }

    /// <summary>
    /// Empty here; the real provider prompts the user for credentials.
    /// </summary>
    public class UICredentialsProvider
    {
    }

    public enum TeamProjectPickerMode
    {
        NoProject,
        SingleProject,
        MultiProject
    }

    /// <summary>The picker shows nothing here: it is always cancelled.</summary>
    public class TeamProjectPicker
    {
        public TeamProjectPicker(TeamProjectPickerMode mode, bool allowMultiSelect, UICredentialsProvider provider)
        {
        }

        /// <summary>
        /// Always null here, since the dialog never lets a collection be chosen.
        /// </summary>
        public TfsTeamProjectCollection SelectedTeamProjectCollection { get; }

        public DialogResult ShowDialog() => DialogResult.Cancel;
    }
}
