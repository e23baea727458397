using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ScrumForTeamSystem.EventService.Infrastructure
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Validates the rules file against the schema and deserialises it; false when it can't.
        /// A relative path is taken from the service's base folder.
        /// </summary>
        public static bool TryLoadRules<T>(string path, Stream xsdStream, out T rules)
        {
            rules = default(T);
            try
            {
                var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
                settings.Schemas.Add(XmlSchema.Read(xsdStream, null));
                using (var reader = XmlReader.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path), settings))
                {
                    rules = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException || ex is XmlSchemaException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
