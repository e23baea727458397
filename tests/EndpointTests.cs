/*
 * Starts AspNetHost under mono to serve the event service's src folder on a free loopback port,
 * posts the notify-example.xml SOAP Notify request to WorkItemChangedEndpoint.asmx, and waits for
 * both field changes to appear in the log file. It then reads work item 1 back from the state
 * file, expecting the new State and RemainingWork and two History entries, and kills the host
 * whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

public class EndpointTests
{
    private const string LogFile = "/tmp/ScrumForTeamSystem.EventService.log"; // the web root's Web.config names it

    [Fact]
    public void PostedNotifyRunsBothProcessorsOnTheBacklogItemAndLogsIt()
    {
        // Four levels above the test binaries is the folder holding the service web root and the
        // stubs.
        var root = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        var service = Path.Combine(root, "009_ScrumForTeamSystemEventServiceWe");
        var state = StandInStore.Write(File.ReadAllText(Path.Combine(root, "stubs/TeamFoundation/sample-state.xml")));
        File.WriteAllText(LogFile, string.Empty);
        // Binding port 0 lets the system pick a free port, which is released again for the host to
        // take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("mono", $"\"{typeof(AspNetHost.Program).Assembly.Location}\" \"{Path.Combine(service, "src")}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (var host = Process.Start(start))
        {
            try
            {
                // The request is posted only after the host writes its first output line.
                host.StandardOutput.ReadLine();
                using (var client = new WebClient())
                {
                    client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                    client.Headers["SOAPAction"] = "\"http://schemas.microsoft.com/TeamFoundation/2005/06/Services/Notification/03/Notify\"";
                    client.UploadString($"http://127.0.0.1:{port}/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", File.ReadAllText(Path.Combine(service, "notify-example.xml")));
                }

                string[] expected =
                {
                    "Work Item: '1' Updated. Field: 'System.State' from 'Committed' to 'In Progress'",
                    "Work Item: '1' Updated. Field: 'Microsoft.VSTS.Scheduling.RemainingWork' from '8' to '7'"
                };
                // Polls every 200 ms, up to 150 times or about 30 seconds, until the log holds
                // both lines.
                for (var i = 0; i < 150 && !expected.All(File.ReadAllText(LogFile).Contains); i++)
                {
                    Thread.Sleep(200);
                }

                Assert.All(expected, line => Assert.Contains(line, File.ReadAllText(LogFile)));
                var backlogItem = XDocument.Load(state).Descendants("WorkItem").Single(w => (string)w.Attribute("id") == "1");
                string Field(string name) => (string)backlogItem.Elements("Field").Single(f => (string)f.Attribute("name") == name);
                Assert.Equal("In Progress", Field("System.State"));
                Assert.Equal("7", Field("Microsoft.VSTS.Scheduling.RemainingWork"));
                Assert.Equal(2, backlogItem.Elements("History").Count());
            }
            finally
            {
                host.Kill();
            }
        }
    }
}
