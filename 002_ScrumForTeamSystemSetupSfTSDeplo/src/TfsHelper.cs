using System;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;

namespace ScrumForTeamSystem.Setup.SfTSDeployment
{
    /// <summary>
    /// TFS Helper class which manages server connection
    /// </summary>
    public static class TfsHelper
    {
        /// <summary>
        /// One credentials provider is shared by the direct connection and the picker, so both work
        /// with the same user prompts.
        /// </summary>
        private static readonly UICredentialsProvider provider;

        /// <summary>
        /// Initializes static members of the <see cref="TfsHelper"/> class.
        /// </summary>
        static TfsHelper()
        {
            provider = new UICredentialsProvider();
        }

        /// <summary>
        /// Gets the tfs instance.
        /// </summary>
        /// <returns>A TFS configration instance</returns>
        public static TfsConfigurationServer GetTfsInstance()
        {
            var teamProjectPicker = new TeamProjectPicker(TeamProjectPickerMode.NoProject, false, provider);

            if (teamProjectPicker.ShowDialog() == DialogResult.OK)
            {
                return teamProjectPicker.SelectedTeamProjectCollection.ConfigurationServer;
            }

            return null;
        }

        /// <summary>
        /// Gets the tfs instance.
        /// </summary>
        /// <param name="tfsurl">The tfsurl.</param>
        /// <returns>
        /// An TFS Configuration Server instance
        /// </returns>
        public static TfsConfigurationServer GetTfsInstance(string tfsurl)
        {
            try
            {
                TfsConfigurationServer tfsConfigurationServer = TfsConfigurationServerFactory.GetConfigurationServer(new Uri(tfsurl), provider);
                // Forces the login here, so authentication errors land in the catch and not in
                // later service calls.
                tfsConfigurationServer.EnsureAuthenticated();
                return tfsConfigurationServer;
            }
            catch (Exception)
            {
                return GetTfsInstance();
            }
        }
    }
}
