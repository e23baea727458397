using System.IO;
using System.Reflection;
using ScrumForTeamSystem.EventService.TransitionService.DataStructures;

namespace ScrumForTeamSystem.EventService.TransitionService
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Validates the rules file against the embedded schema and reads it; null when it can't
        /// be loaded.
        /// </summary>
        public static TransitionRulesCollection LoadRules()
        {
            var xsdStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScrumForTeamSystem.EventService.TransitionService.TransitionRulesCollection.xsd");
            if (xsdStream == null)
            {
                throw new FileNotFoundException("Unable to load schema file resource.");
            }

            Infrastructure.ResourceHelper.TryLoadRules(Properties.Settings.Default.RulesFilePath, xsdStream, out TransitionRulesCollection rules);
            return rules;
        }
    }
}
