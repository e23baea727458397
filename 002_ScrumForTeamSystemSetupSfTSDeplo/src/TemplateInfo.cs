using System;

namespace ScrumForTeamSystem.Setup.SfTSDeployment
{
    /// <summary>
    /// Template Informaiton wrapper class
    /// </summary>
    public class TemplateInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateInfo"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="name">The name.</param>
        /// <param name="isScrumTemplate">if set to <c>true</c> [is scrum template].</param>
        /// <param name="scrumVersion">The scrum version.</param>
        public TemplateInfo(int id, string name, bool isScrumTemplate, Version scrumVersion)
        {
            this.Id = id;
            this.Name = name;
            this.IsScrumTemplate = isScrumTemplate;
            this.ScrumVersion = scrumVersion;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateInfo"/> class.
        /// </summary>
        public TemplateInfo()
        {
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is scrum template.
        /// </summary>
        public bool IsScrumTemplate { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the scrum version.
        /// </summary>
        public Version ScrumVersion { get; set; }
    }
}
