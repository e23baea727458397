/*
 * Drives ProjectCollectionHandler and ProjectCollectionInfo against server state that each test
 * first writes with StandInStore.Write, then reloads the returned file with XDocument to see what
 * deploying, retracting and subscribing stored. State puts the given content inside a single
 * Started DefaultCollection, so Connect can take the one collection Single() returns. The last
 * test clicks Connect on a shown MainWindow under a WindowsFormsSynchronizationContext and pumps
 * messages until the button is enabled again before reading its list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ScrumForTeamSystem.Setup.SfTSConfigatorUI;
using ScrumForTeamSystem.Setup.SfTSDeployment;
using Xunit;

/// <summary>The deployment library (002) as the configurator window (007) calls it, on the TFS stand-in.</summary>
public class DeploymentTests
{
    private const string Url = "http://localhost:8080/tfs";
    private const string Endpoint = "http://localhost:8080/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx";
    /// <summary>
    /// One Started and one Stopped collection; the first test expects them as Online True and
    /// False, with each TfsUrl being Url, then the name, then a trailing slash.
    /// </summary>
    private const string TwoCollections = "<TfsServer url='" + Url + "'>"
        + "<Collection id='7b4f3a0e-0000-0000-0000-000000000001' name='DefaultCollection' state='Started' />"
        + "<Collection id='7b4f3a0e-0000-0000-0000-000000000002' name='Archive' state='Stopped' />"
        + "</TfsServer>";

    [Fact]
    public void ConnectListsTheCollections()
    {
        StandInStore.Write(TwoCollections);

        var collections = new ProjectCollectionHandler(Url).ListCollections();

        Assert.Equal(
            new[] { "DefaultCollection True http://localhost:8080/tfs/DefaultCollection/", "Archive False http://localhost:8080/tfs/Archive/" },
            collections.Select(c => c.Name + " " + c.Online + " " + c.TfsUrl));
        // The Stopped collection reports no installed templates.
        Assert.Empty(collections[1].GetListOfInstalledTemplates());
    }

    /// <summary>
    /// Only the exact-case family name marks a Scrum template, and only then is a version read from
    /// the name: without one it is 0.0, and a lowercase name or another family's name gives false
    /// and 0.0 even when a version follows.
    /// </summary>
    [Theory]
    [InlineData("Scrum for Team System v3.0.3106.0", true, "3.0.3106.0")]
    [InlineData("Scrum for Team System", true, "0.0")]
    [InlineData("scrum for team system v3.0.3106.0", false, "0.0")]
    [InlineData("MSF for Agile Software Development v5.0.1.2", false, "0.0")]
    public void TemplatesShowFamilyAndVersionFromTheName(string name, bool isScrumTemplate, string version)
    {
        StandInStore.Write(State("<Template id='4' name='" + name + "' description='d' state='visible' />"));

        var template = Connect().GetListOfInstalledTemplates().Single();

        Assert.Equal(Tuple.Create(4, isScrumTemplate, new Version(version)), Tuple.Create(template.Id, template.IsScrumTemplate, template.ScrumVersion));
    }

    [Fact]
    public void DeployFindAndRetractTheTemplate()
    {
        var store = StandInStore.Write(State("<Template id='1' name='Agile' description='d' state='visible' />"));
        var meta = Path.GetTempFileName();
        // The name and description in this metadata are what the stored template must carry.
        File.WriteAllText(meta, "<metadata><name>Scrum for Team System v3.0.3106.0</name><description>Sample</description></metadata>");
        var zip = Path.GetTempFileName();
        // Three bytes whose Base64 text, AQID, is how the zip is expected to appear in the stored
        // Zip element.
        File.WriteAllBytes(zip, new byte[] { 1, 2, 3 });
        var collection = Connect();
        Assert.False(collection.IsTemplateDeployed(meta));

        collection.DeployProcessTemplate(meta, zip);

        Assert.True(collection.IsTemplateDeployed(meta));
        // The new template takes id 2, after the Agile template's id 1 already in the state.
        Assert.Equal(2, collection.GetDeployedTemplateId(meta));
        var stored = XDocument.Load(store).Descendants("Template").Last();
        Assert.Equal(
            new[] { "Scrum for Team System v3.0.3106.0", "Sample", "visible", File.ReadAllText(meta), "AQID" },
            new[] { (string)stored.Attribute("name"), (string)stored.Attribute("description"), (string)stored.Attribute("state"), (string)stored.Element("Metadata"), (string)stored.Element("Zip") });

        // Retracting by id removes only that template, leaving Agile.
        collection.RetractProcessTemplate(2);

        Assert.False(collection.IsTemplateDeployed(meta));
        Assert.Equal(new[] { "Agile" }, XDocument.Load(store).Descendants("Template").Select(t => (string)t.Attribute("name")));
    }

    [Fact]
    public void AddFindUnderAnotherHostAndRemoveTheSubscription()
    {
        var store = StandInStore.Write(State(string.Empty));
        var collection = Connect();
        Assert.False(collection.HasEventSubscription(Endpoint, string.Empty));

        int id = collection.AddSubscription(Endpoint, string.Empty);

        // The host and the path's letter case differ from Endpoint, yet this address still finds
        // the same subscription.
        const string OtherHost = "http://tfsapp01:8080/scrumforteamsystem/3.0/WorkItemChangedEndpoint.asmx";
        Assert.True(collection.HasEventSubscription(OtherHost, string.Empty));
        Assert.Equal(id, collection.GetEventSubscriptionId(OtherHost, string.Empty));
        // The stored subscription keeps the address exactly as it was added, not as it was later
        // looked up.
        var stored = XDocument.Load(store).Descendants("Subscription").Single();
        Assert.Equal(
            new[] { "WorkItemChangedEvent", "Soap", Endpoint },
            new[] { (string)stored.Attribute("eventType"), (string)stored.Attribute("type"), (string)stored.Attribute("address") });

        collection.RemoveEventSubscription(id);

        Assert.False(collection.HasEventSubscription(Endpoint, string.Empty));
        Assert.Empty(XDocument.Load(store).Descendants("Subscription"));
    }

    /// <summary>
    /// Subscription 1 has the same address but a CheckinEvent type and is never returned; id 2 is
    /// found only when scheme and port also match, and a relative address finds nothing.
    /// </summary>
    [Theory]
    [InlineData(Endpoint, 2)]
    [InlineData("http://localhost:8081/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", null)]
    [InlineData("https://localhost:8080/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", null)]
    [InlineData("ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", null)]
    public void OnlyAWorkItemSubscriptionToTheSameSchemePortAndPathIsFound(string address, int? id)
    {
        StandInStore.Write(State(
            "<Subscription id='1' eventType='CheckinEvent' filter='' address='" + Endpoint + "' type='Soap' schedule='Immediate' subscriber='u' device='' tag='' />"
            + "<Subscription id='2' eventType='WorkItemChangedEvent' filter='' address='" + Endpoint + "' type='Soap' schedule='Immediate' subscriber='u' device='' tag='' />"));

        Assert.Equal(id, Connect().GetEventSubscriptionId(address, string.Empty));
    }

    [Fact]
    public void AWrongUrlFailsOnceThePickerIsCancelled()
    {
        StandInStore.Write(TwoCollections);

        // A handler for a host other than the state's url cannot be constructed; the constructor
        // throws a plain Exception.
        var error = Assert.Throws<Exception>(() => new ProjectCollectionHandler("http://otherhost:8080/tfs"));

        Assert.Equal("Unable to load TFS applciation instance.", error.Message);
    }

    /// <summary>
    /// In each case the check fails before anything is stored: a missing metadata file is named as
    /// {0}, a missing zip as {1}, and an empty name gives ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(null, true, typeof(FileNotFoundException), "Unable to find meta data file: '{0}'")]
    [InlineData("<metadata><name>n</name><description>d</description></metadata>", false, typeof(FileNotFoundException), "Unable to find template zip file: '{1}'")]
    [InlineData("<metadata><name></name><description>d</description></metadata>", true, typeof(ArgumentException), "The specified meta data file '{0}' is not valid.")]
    public void DeployRefusesMissingFilesAndMetadataWithoutAName(string metadata, bool zipExists, Type errorType, string message)
    {
        var store = StandInStore.Write(State(string.Empty));
        string meta = Path.GetTempFileName(), zip = Path.GetTempFileName();
        // Path.GetTempFileName creates the files, so a case makes one missing by deleting it.
        if (metadata == null)
        {
            File.Delete(meta);
        }
        else
        {
            File.WriteAllText(meta, metadata);
        }

        if (!zipExists)
        {
            File.Delete(zip);
        }

        var error = Assert.Throws(errorType, () => Connect().DeployProcessTemplate(meta, zip));

        Assert.Equal(string.Format(message, meta, zip), error.Message);
        Assert.Empty(XDocument.Load(store).Descendants("Template"));
    }

    [Fact]
    public void TheWindowsConnectFillsItsCollectionsList()
    {
        StandInStore.Write(TwoCollections);
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.GetTempPath());
        var context = SynchronizationContext.Current;
        // Callbacks the window posts to this context are run by the DoEvents pump below; the
        // previous context is put back in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (var window = new MainWindow())
            {
                window.Show();
                var connect = (Button)window.Controls.Find("Connect", true).Single();

                connect.PerformClick();
                // Waits at most 30 seconds, pumping messages every 10 ms, for Connect to be
                // enabled again; on timeout the assertion below still runs.
                for (var end = DateTime.Now.AddSeconds(30); !connect.Enabled && DateTime.Now < end; Thread.Sleep(10))
                {
                    Application.DoEvents();
                }

                var collections = (ListBox)window.Controls.Find("collections", true).Single();
                // The items are ProjectCollectionInfo objects, listed in the state's order.
                Assert.Equal(new[] { "DefaultCollection", "Archive" }, collections.Items.Cast<ProjectCollectionInfo>().Select(c => c.Name));
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>
    /// Wraps content in the single Started DefaultCollection of a server at Url.
    /// </summary>
    private static string State(string content)
    {
        return "<TfsServer url='" + Url + "'><Collection id='7b4f3a0e-0000-0000-0000-000000000001' name='DefaultCollection' state='Started'>"
            + content + "</Collection></TfsServer>";
    }

    private static ProjectCollectionInfo Connect()
    {
        // Single() throws unless the state has exactly one collection, which State provides.
        return new ProjectCollectionHandler(Url).ListCollections().Single();
    }
}
