using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;

namespace ScrumForTeamSystem.Setup.SfTSDeployment
{
    /// <summary>
    /// Configration server handler class. This class acceses the solution server job by extracting all project collections 
    /// in the solution 
    /// </summary>
    public class ProjectCollectionHandler
    {
        private readonly TfsConfigurationServer tfsConfigurationServer;

        private readonly ITeamProjectCollectionService teamProjectCollectionService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectCollectionHandler"/> class.
        /// </summary>
        /// <param name="tfsurl">URL of the TFS Server.</param>
        /// <exception cref="System.Exception">Unable to load TFS applciation instance.</exception>
        public ProjectCollectionHandler(string tfsurl)
        {
            this.tfsConfigurationServer = TfsHelper.GetTfsInstance(tfsurl);

            if (this.tfsConfigurationServer == null)
            {
                // Reached only if the user also cancels the login picker that is shown after the
                // direct connection fails.
                throw new Exception("Unable to load TFS applciation instance.");
            }

            this.teamProjectCollectionService = this.tfsConfigurationServer.GetService<ITeamProjectCollectionService>();
            // Kept because the server used afterwards may come from the picker, not from the URL
            // that was passed in.
            this.TfsUri = this.tfsConfigurationServer.Uri;
        }

        /// <summary>
        /// Gets or privates the TFS server uri.
        /// </summary>
        public Uri TfsUri { get; private set; }

        /// <summary>
        /// Lists all project collection on the server.
        /// </summary>
        /// <returns>All project collection in the solution.</returns>
        public List<ProjectCollectionInfo> ListCollections()
        {
            var projectCollections = new List<ProjectCollectionInfo>();
            // Copies the server result into a list before building the wrappers.
            List<TeamProjectCollection> tpList = new List<TeamProjectCollection>(this.teamProjectCollectionService.GetCollections());
            tpList.ForEach(tpc => projectCollections.Add(
                new ProjectCollectionInfo(
                    this.tfsConfigurationServer,
                    tpc.Id,
                    tpc.Name,
                    tpc.State == TeamFoundationServiceHostStatus.Started ? true : false,
                    tpc.VirtualDirectory.Replace("~", this.tfsConfigurationServer.Uri.AbsoluteUri))));

            return projectCollections;
        }
    }
}
