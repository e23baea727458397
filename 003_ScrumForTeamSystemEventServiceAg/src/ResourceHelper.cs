/*
 * Loads the aggregation rules from the file in the RulesFilePath setting, checked against an XSD
 * schema embedded in this assembly.
 */
using System.IO;
using System.Reflection;
using ScrumForTeamSystem.EventService.AggregationService.DataObjects;
using ScrumForTeamSystem.EventService.Infrastructure;

namespace ScrumForTeamSystem.EventService.AggregationService
{
    public static class ResourceHelper
    {
        public static AggregateRulesCollection LoadRules()
        {
            var assem = Assembly.GetExecutingAssembly();

            var xsdStream = assem.GetManifestResourceStream("ScrumForTeamSystem.EventService.AggregationService.AggregationRulesCollection.xsd");
            // Without the embedded schema the rules cannot be loaded, so this throws rather than
            // continuing.
            if (xsdStream == null)
            {
                throw new FileNotFoundException("Unable to load schema file resource.");
            }

            // The result of TryLoadRules is not checked, so the caller gets whatever rules value
            // it produced.
            Infrastructure.ResourceHelper.TryLoadRules(Properties.Settings.Default.RulesFilePath, xsdStream, out AggregateRulesCollection rules);

            return rules;
        }
    }
}
