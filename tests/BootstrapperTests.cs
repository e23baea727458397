/*
 * Runs the Bootstrapper program's entry point in this process, types a port and a description into
 * its visible Main form once the message loop goes idle, and clicks Install. It then checks the
 * install log and that the unpacked package was removed from a private TEMP directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class BootstrapperTests
{
    [Fact]
    public void InstallRunsTheUnpackedPackageWithTheTypedPropertiesThenRemovesIt()
    {
        var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // A fresh TEMP keeps the unpacked package and the single SFTS3_Install_*.log file
        // belonging to this run alone.
        Environment.SetEnvironmentVariable("TEMP", temp);
        EventHandler type = null;
        type = (sender, e) =>
        {
            var form = Application.OpenForms.OfType<Bootstrapper.Main>().FirstOrDefault(f => f.Visible);
            if (form == null)
            {
                return;
            }
            // Unhooking here makes the fill and click happen once; idle ticks before the form is
            // visible just return.
            Application.Idle -= type;
            form.Controls["txtTfsWebSitePort"].Text = "8181";
            form.Controls["txtTfsWebSiteDescription"].Text = "Team \"A\"";
            ((Button)form.Controls["btnInstall"]).PerformClick();
        };
        Application.Idle += type;

        typeof(Bootstrapper.Main).Assembly.EntryPoint.Invoke(null, null);

        var msi = Path.Combine(temp, "ScrumForTeamSystem.msi");
        var log = File.ReadAllText(Directory.GetFiles(temp, "SFTS3_Install_*.log").Single());
        Assert.Contains("Package: " + msi + Environment.NewLine, log);
        // Embedded quotes in the description appear doubled, and the endpoint URL carries the
        // typed port 8181.
        Assert.Contains("Properties: TEAMFOUNDATIONSERVERWEBSITEDESCRIPTION=\"Team \"\"A\"\"\" TEAMFOUNDATIONSERVERWEBSITEPORT=\"8181\" "
            + "REPORTSERVERSERVICENAME=\"ReportServer\" "
            + "SFTSEVENTSERVICEENDPOINTURL=\"http://localhost:8181/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx\" " + Environment.NewLine, log);
        Assert.False(File.Exists(msi));
        Directory.Delete(temp, true);
    }
}
