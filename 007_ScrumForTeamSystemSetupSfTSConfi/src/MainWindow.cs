/*
 * Builds a configurator form in code as a three-column grid of label, field and action button, and
 * runs its server calls through AsyncHelper. Connect fills the collection list. Selecting a
 * collection loads its templates and subscriptions and decides whether Deploy or Retract is
 * enabled. Each action button wraps its job with Execute, which reads the inputs, disables the
 * panel, runs the job, then reloads the selected collection or shows the error. The busy counter
 * decides when the panel is enabled again: each disable adds one and each enable takes one away.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScrumForTeamSystem.Setup.SfTSDeployment;

namespace ScrumForTeamSystem.Setup.SfTSConfigatorUI
{
    /// <summary>
    /// The configurator main window: connects to a server, lists its collections, and deploys or
    /// retracts the process template and adds or removes the event service subscription of the
    /// selected collection.
    /// </summary>
    public class MainWindow : Form, IMainUI
    {
        /// <summary>
        /// The subscription covers every work item change.
        /// </summary>
        private const string Filter = "";

        /// <summary>
        /// ColumnCount 3 matches AddRow, which adds three controls to each row: a label, the field,
        /// and the button or an empty label.
        /// </summary>
        private readonly TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, ForeColor = Color.DarkRed };
        private readonly TextBox serverUrl = new TextBox { Text = "http://localhost:8080/tfs" };
        /// <summary>
        /// DisplayMember shows each collection by its Name, while SelectedItem still yields the
        /// ProjectCollectionInfo itself.
        /// </summary>
        private readonly ListBox collections = new ListBox { Name = "collections", DisplayMember = "Name" };
        private readonly ListBox templates = new ListBox();
        private readonly ListBox subscriptions = new ListBox();
        private readonly TextBox metaDataFile = new TextBox();
        private readonly TextBox zipFile = new TextBox();
        private readonly TextBox eventServiceUrl = new TextBox { Text = "http://localhost:8080/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx" };
        private readonly Button deploy;
        private readonly Button retract;

        /// <summary>
        /// Counts the running jobs; the controls are enabled again when the last one ends.
        /// </summary>
        private int busy;

        public MainWindow()
        {
            string path;
            FileLocationHelper.TryGetDefaultMetaFilePath(out path);
            this.metaDataFile.Text = path;
            FileLocationHelper.TryGetDefaultZipFilePath(out path);
            this.zipFile.Text = path;

            this.deploy = CreateButton("Deploy", this.Execute((c, meta, zip, url) => c.DeployProcessTemplate(meta, zip)));
            this.retract = CreateButton("Retract", this.Execute((c, meta, zip, url) => c.RetractProcessTemplate(c.GetDeployedTemplateId(meta).Value)));
            // Both buttons start disabled until LoadCollection finds out whether the template is
            // deployed.
            this.deploy.Enabled = this.retract.Enabled = false;

            this.panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.AddRow("Server URL", this.serverUrl, CreateButton("Connect", this.Connect));
            this.AddRow("Collections", this.collections, null);
            this.AddRow("Templates", this.templates, null);
            this.AddRow("Subscriptions", this.subscriptions, null);
            this.AddRow("Metadata file", this.metaDataFile, this.deploy);
            this.AddRow("Template zip", this.zipFile, this.retract);
            // Subscribe looks for an existing subscription first, so clicking it again adds no
            // duplicate.
            this.AddRow("Event service URL", this.eventServiceUrl, CreateButton("Subscribe", this.Execute((c, meta, zip, url) =>
            {
                if (!c.HasEventSubscription(url, Filter))
                {
                    c.AddSubscription(url, Filter);
                }
            })));
            this.AddRow(null, new Label(), CreateButton("Unsubscribe", this.Execute((c, meta, zip, url) => c.RemoveEventSubscription(c.GetEventSubscriptionId(url, Filter).Value))));
            this.collections.SelectedIndexChanged += (s, e) => this.LoadCollection();

            this.Text = "Scrum for Team System Configurator";
            this.ClientSize = new Size(760, 520);
            this.Controls.Add(this.panel);
            this.Controls.Add(this.status);
        }

        public void EnableUIInteration(bool enable)
        {
            // For example, two jobs start (busy 2) and one ends (busy 1), so the panel stays
            // disabled; the second end brings busy to 0 and enables it. The status is cleared only
            // when a job starts, so an error message stays visible after its job ends.
            this.busy += enable ? -1 : 1;
            this.panel.Enabled = this.busy == 0;
            if (!enable)
            {
                this.status.Text = string.Empty;
            }
        }

        public void SetStatus(Exception exception)
        {
            this.status.Text = exception.Message;
        }

        private static Button CreateButton(string text, Action click)
        {
            var button = new Button { Text = text, Name = text, AutoSize = true };
            button.Click += (s, e) => click();
            return button;
        }

        private void AddRow(string label, Control field, Control button)
        {
            field.Dock = DockStyle.Fill;
            // A null button is replaced by an empty Label so every row fills all three cells and
            // the grid stays aligned.
            this.panel.Controls.AddRange(new[] { new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, field, button ?? new Label() });
        }

        private void Connect()
        {
            // The URL is read before the background work starts, so a later edit doesn't change
            // this connection.
            string url = this.serverUrl.Text;
            AsyncHelper.LoadAsync(this, () => new ProjectCollectionHandler(url).ListCollections(), items => this.collections.DataSource = items.ToList(), null);
        }

        private void LoadCollection()
        {
            var collection = this.collections.SelectedItem as ProjectCollectionInfo;
            string meta = this.metaDataFile.Text;
            // Set inside the background function and read in the final callback; a missing
            // metadata file counts as not deployed without asking the server.
            bool deployed = false;
            if (collection == null)
            {
                // With no selection, nothing is loaded and the buttons keep their current enabled
                // state.
                return;
            }

            AsyncHelper.LoadAsync(
                this,
                () =>
                {
                    collection.ListSubscription();
                    deployed = File.Exists(meta) && collection.IsTemplateDeployed(meta);
                    return collection.GetListOfInstalledTemplates();
                },
                items =>
                {
                    this.templates.DataSource = items.Select(t => string.Format("{0}  (SfTS template: {1}, version {2})", t.Name, t.IsScrumTemplate, t.ScrumVersion)).ToList();
                    this.subscriptions.DataSource = collection.ListSubscription().Select(s => string.Format("{0}: {1} {2} {3}", s.Id, s.EventType, s.DeliveryPreferenceType, s.DeliveryPreferenceAddress)).ToList();
                },
                () =>
                {
                    // Deploy and Retract are always set opposite to each other, so only one of
                    // them can be used for the selected collection.
                    this.deploy.Enabled = !deployed;
                    this.retract.Enabled = deployed;
                });
        }

        /// <summary>
        /// Makes a button action that runs the job on the selected collection with the metadata
        /// path, zip path and event service URL, then reloads the lists or shows the error.
        /// </summary>
        private Action Execute(Action<ProjectCollectionInfo, string, string, string> job)
        {
            return () =>
            {
                var collection = this.collections.SelectedItem as ProjectCollectionInfo;
                // The inputs are read when the button is clicked, so edits made while the job runs
                // don't affect it.
                string meta = this.metaDataFile.Text, zip = this.zipFile.Text, url = this.eventServiceUrl.Text;
                // Each job adds one to busy here and takes it away in exactly one of the two
                // callbacks below, so the panel comes back once every job has ended.
                this.EnableUIInteration(false);
                AsyncHelper.ExecuteAsync(
                    () => job(collection, meta, zip, url),
                    () =>
                    {
                        this.EnableUIInteration(true);
                        // After a successful job the lists and the Deploy/Retract state are
                        // reloaded to show what changed.
                        this.LoadCollection();
                    },
                    e =>
                    {
                        // A failed job shows its message and skips the reload, so the lists keep
                        // what they showed before.
                        this.SetStatus(e);
                        this.EnableUIInteration(true);
                    });
            };
        }
    }
}
