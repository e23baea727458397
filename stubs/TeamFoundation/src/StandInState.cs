// Stand-in for the TFS client API (Microsoft.TeamFoundation.*), written for this project: every
// call reads or writes the XML state file named by the environment variable TFS_STANDIN_STORE.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation
{
    /// <summary>
    /// The state file: read on every access, written back on every change, under one lock.
    /// </summary>
    internal static class StandInState
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Finds the server element (or, with <paramref name="collection"/>, the collection element)
        /// whose URL is <paramref name="url"/>, runs <paramref name="use"/> on it and, with
        /// <paramref name="write"/>, saves the file. A missing file or URL throws WebException as
        /// an unreachable server does.
        /// </summary>
        public static T Use<T>(Uri url, bool collection, bool write, Func<XElement, T> use)
        {
            lock (Sync)
            {
                var path = Environment.GetEnvironmentVariable("TFS_STANDIN_STORE");
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new WebException("No server at " + url + ": TFS_STANDIN_STORE names no state file.");
                }

                var document = XDocument.Load(path);
                var server = document.Root;
                var serverUrl = (string)server.Attribute("url");
                var element = collection
                    ? server.Elements("Collection").FirstOrDefault(c => SameUrl(url, serverUrl + "/" + (string)c.Attribute("name")))
                    : SameUrl(url, serverUrl) ? server : null;
                if (element == null)
                {
                    throw new WebException("No server at " + url + " in the state file.");
                }

                var result = use(element);
                if (write)
                {
                    document.Save(path);
                }

                return result;
            }
        }

        /// <summary>Gives the id one above the highest id of the given elements (1 when none).</summary>
        public static int NextId(XElement parent, string name) => parent.Elements(name).Select(e => (int)e.Attribute("id")).DefaultIfEmpty().Max() + 1;

        private static bool SameUrl(Uri url, string other) => string.Equals(url.AbsoluteUri.TrimEnd('/'), new Uri(other).AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }
}
