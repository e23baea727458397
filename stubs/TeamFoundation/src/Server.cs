// Stand-in for the TFS client API (Microsoft.TeamFoundation.Server), written for this project:
// process templates are the Template elements of the XML state file named by TFS_STANDIN_STORE.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Server
{
    public interface IProcessTemplates
    {
        XmlNode GetTemplateNames();

        void AddUpdateTemplate(string name, string description, string metadata, string state, string zipFileName);

        void DeleteTemplate(int templateId);
    }

    internal class ProcessTemplates : IProcessTemplates
    {
        private readonly Uri collectionUrl;

        public ProcessTemplates(Uri collectionUrl) => this.collectionUrl = collectionUrl;

        /// <summary>A root element with one child per template: templateId, templateName, description, state.</summary>
        public XmlNode GetTemplateNames()
        {
            var templates = StandInState.Use(this.collectionUrl, true, false, c => new XElement(
                "Templates",
                c.Elements("Template").Select(t => new XElement(
                    "Template",
                    new XElement("templateId", (string)t.Attribute("id")),
                    new XElement("templateName", (string)t.Attribute("name")),
                    new XElement("description", (string)t.Attribute("description")),
                    new XElement("state", (string)t.Attribute("state"))))));
            var document = new XmlDocument();
            document.LoadXml(templates.ToString());
            return document.DocumentElement;
        }

        /// <summary>Replaces the template of that name (keeping its id) or adds one with the next id.</summary>
        public void AddUpdateTemplate(string name, string description, string metadata, string state, string zipFileName)
        {
            var zip = Convert.ToBase64String(File.ReadAllBytes(zipFileName));
            StandInState.Use(this.collectionUrl, true, true, c =>
            {
                var old = c.Elements("Template").FirstOrDefault(t => (string)t.Attribute("name") == name);
                var template = new XElement(
                    "Template",
                    new XAttribute("id", old == null ? StandInState.NextId(c, "Template") : (int)old.Attribute("id")),
                    new XAttribute("name", name),
                    new XAttribute("description", description),
                    new XAttribute("state", state),
                    new XElement("Metadata", metadata),
                    new XElement("Zip", zip));
                if (old == null)
                {
                    c.Add(template);
                }
                else
                {
                    old.ReplaceWith(template);
                }

                return 0;
            });
        }

        public void DeleteTemplate(int templateId)
        {
            StandInState.Use(this.collectionUrl, true, true, c =>
            {
                c.Elements("Template").Where(t => (int)t.Attribute("id") == templateId).Remove();
                return 0;
            });
        }
    }
}
