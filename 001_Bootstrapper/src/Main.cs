/*
 * A setup dialog collects four MSI property values and then runs an MSI install from the path
 * passed to the form's constructor. On load it fills in default values, and every edit of the port
 * box rebuilds a localhost event-service URL, which doubles as the port check. Clicking Install
 * runs that check only when the application tier box is ticked, then hides the form and enables a
 * verbose log in TEMP. It then hands the MSI a quoted property string under full internal UI and
 * closes the form. Helpers can copy an embedded assembly resource out to a file on disk.
 */
using System;
using WindowsInstaller;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Bootstrapper
{
    /// <summary>
    /// Constant values that define properties used during the execution of the MSI install process.
    /// </summary>
    public class Constants
    {
        /// <summary>MSI property for the name of the TFS web site where the TFS App Tier is installed.</summary>
        public const string MsiProp_TFS_WebSite_Description = "TEAMFOUNDATIONSERVERWEBSITEDESCRIPTION";

        /// <summary>MSI property for the port number used by the Web Site hosting the TFS App Tier.</summary>
        public const string MsiProp_TFS_WebSite_Port = "TEAMFOUNDATIONSERVERWEBSITEPORT";

        /// <summary>MSI property for the name of the SQL Server Reporting Services instance used by TFS.</summary>
        public const string MsiProp_SSRS_InstanceName = "REPORTSERVERSERVICENAME";

        /// <summary>MSI property for the URL of the endpoint for the SFT Event Service.</summary>
        public const string MsiProp_SFTS_EventServiceURL = "SFTSEVENTSERVICEENDPOINTURL";

        /// <summary>The filename of the MSI in the Bootstrapper EXE.</summary>
        public const string MsiFilename = "ScrumForTeamSystem.msi";

        /// <summary>The name of the embedded resource that is the MSI in the Bootstrapper EXE.</summary>
        public const string MsiResourceName = "Bootstrapper.EmbeddedResources.ScrumForTeamSystem.msi";
    }

    /// <summary>
    /// Helper methods
    /// </summary>
    /// <remarks>Primarily dealing with extracting embedded resources.</remarks>
    internal class Helpers
    {
        /// <summary>
        /// Copies the named manifest resource of the executing assembly to Filename, replacing any
        /// existing file. Throws if the resource is missing, and wraps errors creating or writing
        /// the file with both names.
        /// </summary>
        internal static void ExtractEmbeddedResources(string ResourceName, string Filename)
        {
            System.Reflection.Assembly _assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The lookup needs the exact manifest name, namespace prefix included, as in
            // Constants.MsiResourceName; a name that does not match gives null rather than an
            // exception.
            Stream EmbeddedResource = _assembly.GetManifestResourceStream(ResourceName);
            if (EmbeddedResource == null)
            {
                throw new Exception(string.Format("Unable to locate the resource '{0}'.", ResourceName));
            }
            else
            {
                // Declared outside the try so the finally block can close it; it stays null if the
                // FileStream constructor throws.
                FileStream FormParameter = null;
                // Write out resource to file
                try
                {
                    // FileMode.Create overwrites and truncates any existing file of that name.
                    FormParameter = new FileStream(Filename, FileMode.Create);
                    // ReadByte returns 0-255 for data and -1 at end of stream, so -1 alone ends
                    // the byte-by-byte copy.
                    int b = 0;
                    do
                    {
                        b = EmbeddedResource.ReadByte();
                        if (b != -1)
                        {
                            FormParameter.WriteByte((byte)b);
                        }
                    }
                    while (b != -1);
                }
                catch (Exception Ex)
                {
                    // The original exception is kept as InnerException, so the real cause, such as
                    // a locked file, is not lost.
                    throw new Exception(string.Format("Unexpected error whilst writing resource '{0}' to the file '{1}'.", ResourceName, Filename), Ex);
                }
                finally
                {
                    // Both streams are closed whether or not the copy succeeded, so no file is left locked.
                    EmbeddedResource.Close();
                    if (FormParameter != null)
                    {
                        FormParameter.Close();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Main interface for setting the installation parameters.
    /// </summary>
    public class Main : Form
    {
        #region Private Member Variables
        private IContainer components;
        private TextBox txtSftsEventServiceUrl;
        private Label lblSftsEventServiceUrl;
        private TextBox txtTfsWebSiteDescription;
        private Button btnCancel;
        private Button btnInstall;
        private TextBox txtSsrsInstanceName;
        private Label lblSsrsInstanceName;
        private TextBox txtTfsWebSitePort;
        private Label lblTfsWebSiteDescription;
        private Label lblTfsWebSitePort;
        private GroupBox groupBox1;
        private CheckBox chkReportingServices;
        private CheckBox chkTfsAppTier;

        /// <summary>
        /// Set by generateLogFilename on each install attempt to the log path that was handed to
        /// MsiEnableLog.
        /// </summary>
        private string logFilePath = null;
        /// <summary>
        /// Given once by the constructor and later passed unchanged to MsiInstallProduct.
        /// </summary>
        private string msiFilePath = null;
        private ToolTip toolTip1;
        private CheckBox chkSharePoint;
        #endregion

        public Main(string PathToMsi)
        {
            InitializeComponent();
            
            msiFilePath = PathToMsi;
        }

        #region Form Event Handling
        private void Main_Load(object sender, EventArgs e)
        {
            setDefaultValues();
        }

        private void txtTfsWebSitePort_TextChanged(object sender, EventArgs e)
        {
            // Runs on every keystroke, so each invalid intermediate value pops up the invalid-port
            // message.
            updateEventServiceUrl();
        }

        /// <summary>
        /// Validates any parameters passed in the form before initiating the actual installation process.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            // A failed check leaves the form open so the port can be corrected.
            if (validateParameters())
            {
                // The form is hidden so that only the MSI's own UI shows; InstallMsi returns only
                // when the install ends, its MsiError result is dropped, and the form closes
                // either way.
                Hide();
                InstallMsi();
                Close();
            }
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void chkTfsAppTier_CheckedChanged(object sender, EventArgs e)
        {
            // The check boxes only enable or disable fields; buildMsiParameters still sends all
            // four values whatever is ticked.
            txtTfsWebSiteDescription.Enabled = chkTfsAppTier.Checked;
            txtTfsWebSitePort.Enabled = chkTfsAppTier.Checked;
            txtSftsEventServiceUrl.Enabled = chkTfsAppTier.Checked;
        }
        private void chkReportingServices_CheckedChanged(object sender, EventArgs e)
        {
            txtSsrsInstanceName.Enabled = chkReportingServices.Checked;
        }
        private void chkSharePoint_CheckedChanged(object sender, EventArgs e)
        {
        }
        #endregion

        private void setDefaultValues()
        {
            Text = "Scrum for Team System v3 Setup";
            txtTfsWebSiteDescription.Text = "Team Foundation Server";
            // Setting the port raises TextChanged, which also fills in the event service URL.
            txtTfsWebSitePort.Text = "8080";
            txtSsrsInstanceName.Text = "ReportServer";

            // The boxes start unchecked, so setting them to true raises CheckedChanged and enables
            // their fields.
            chkTfsAppTier.Checked = true;
            chkReportingServices.Checked = true;
            chkSharePoint.Checked = true;

            btnInstall.Focus();
        }

        private bool updateEventServiceUrl()
        {
            try
            {
                string PortNumber = string.Format("http://localhost:{0}/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", txtTfsWebSitePort.Text);
                Uri testUri = new Uri(PortNumber);
                txtSftsEventServiceUrl.Text = string.Format("http://localhost:{0}/ScrumForTeamSystem/3.0/WorkItemChangedEndpoint.asmx", txtTfsWebSitePort.Text);
                // Clearing the selection and moving the caret to the end leaves the read-only box
                // showing the new URL unhighlighted.
                txtSftsEventServiceUrl.SelectedText = string.Empty;
                txtSftsEventServiceUrl.SelectionStart = txtSftsEventServiceUrl.Text.Length;
                txtSftsEventServiceUrl.Refresh();
            }
            catch (UriFormatException)
            {
                MessageBox.Show("Please enter a valid port number for the 'TFS Web Site Port' field." + Environment.NewLine + "(Valid values are 1-65535)", "Invalid Port Number", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }

            return true;
        }

        private bool validateParameters()
        {
            // With the application tier unchecked no port check is made, so any port text passes
            // through to the MSI.
            if (chkTfsAppTier.Checked)
            {
                return updateEventServiceUrl();
            }
            return true;
        }

        /// <summary>
        /// Initiates installation of the embedded MSI.
        /// </summary>
        private MsiError InstallMsi()
        {
            string parameters = buildMsiParameters();
            Trace.WriteLine("SFTS_MSIParameters: " + parameters);

            // Logging is enabled before MsiInstallProduct so the whole install is captured, and
            // each line is flushed as it is written.
            MsiInterop.MsiEnableLog(MsiInstallLogMode.Verbose, generateLogFilename(), MsiLogAttribute.FlushEachLine);

            // The form's window handle is passed as the parent for the MSI's full internal UI.
            IntPtr hWnd = this.Handle;
            MsiInterop.MsiSetInternalUI(MsiInstallUILevel.Full, ref hWnd);

            MsiError result = MsiInterop.MsiInstallProduct(msiFilePath, parameters);

            return result;
        }

        /// <summary>
        /// Create the parameter string to pass to the MSI installer.
        /// </summary>
        /// <returns>A string of all parameters for passing to the MSI with MsiInstallProduct.</returns>
        private string buildMsiParameters()
        {
            StringBuilder parameters = new StringBuilder();
			
			// Each value is wrapped in quotes with embedded quotes doubled, the MSI property
			// syntax; a description of My "TFS" site becomes
			// TEAMFOUNDATIONSERVERWEBSITEDESCRIPTION="My ""TFS"" site" followed by a space.
			parameters.AppendFormat("{0}=\"{1}\" ", Constants.MsiProp_TFS_WebSite_Description, txtTfsWebSiteDescription.Text.Replace("\"", "\"\""));
			parameters.AppendFormat("{0}=\"{1}\" ", Constants.MsiProp_TFS_WebSite_Port, txtTfsWebSitePort.Text.Replace("\"", "\"\""));
			parameters.AppendFormat("{0}=\"{1}\" ", Constants.MsiProp_SSRS_InstanceName, txtSsrsInstanceName.Text.Replace("\"", "\"\""));
			parameters.AppendFormat("{0}=\"{1}\" ", Constants.MsiProp_SFTS_EventServiceURL, txtSftsEventServiceUrl.Text.Replace("\"", "\"\""));
			
			return parameters.ToString();
		}

        private string generateLogFilename()        
        {
            // An eight-digit date, an underscore and a six-digit time make names unique per
            // second; two runs within the same second share one log file.
            string TimeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string Filename = string.Format("SFTS3_Install_{0}.log", TimeStamp);
            logFilePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Filename);
            return logFilePath;
        }


        /// <summary>
        /// components holds toolTip1, so disposing it here releases the tooltip along with the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Install is the AcceptButton and Cancel the CancelButton, so Enter starts the install and
        /// Escape closes the form; the URL box is read-only and skipped by Tab.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.txtTfsWebSiteDescription = new System.Windows.Forms.TextBox();
            this.lblSftsEventServiceUrl = new System.Windows.Forms.Label();
            this.txtSftsEventServiceUrl = new System.Windows.Forms.TextBox();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblSsrsInstanceName = new System.Windows.Forms.Label();
            this.txtSsrsInstanceName = new System.Windows.Forms.TextBox();
            this.lblTfsWebSitePort = new System.Windows.Forms.Label();
            this.txtTfsWebSitePort = new System.Windows.Forms.TextBox();
            this.lblTfsWebSiteDescription = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkSharePoint = new System.Windows.Forms.CheckBox();
            this.chkReportingServices = new System.Windows.Forms.CheckBox();
            this.chkTfsAppTier = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtTfsWebSiteDescription
            // 
            this.txtTfsWebSiteDescription.Location = new System.Drawing.Point(363, 122);
            this.txtTfsWebSiteDescription.Name = "txtTfsWebSiteDescription";
            this.txtTfsWebSiteDescription.Size = new System.Drawing.Size(168, 20);
            this.txtTfsWebSiteDescription.TabIndex = 1;
            this.toolTip1.SetToolTip(this.txtTfsWebSiteDescription, "The name of the IIS web site where the TFS Application-Tier is installed.");
            // 
            // lblSftsEventServiceUrl
            // 
            this.lblSftsEventServiceUrl.AutoSize = true;
            this.lblSftsEventServiceUrl.Location = new System.Drawing.Point(255, 177);
            this.lblSftsEventServiceUrl.Name = "lblSftsEventServiceUrl";
            this.lblSftsEventServiceUrl.Size = new System.Drawing.Size(102, 13);
            this.lblSftsEventServiceUrl.TabIndex = 0;
            this.lblSftsEventServiceUrl.Text = "Event Service URL:";
            this.toolTip1.SetToolTip(this.lblSftsEventServiceUrl, "The URL that will be used when configuring the Event Service TFS subscriptions.");
            // 
            // txtSftsEventServiceUrl
            // 
            this.txtSftsEventServiceUrl.Location = new System.Drawing.Point(363, 174);
            this.txtSftsEventServiceUrl.Name = "txtSftsEventServiceUrl";
            this.txtSftsEventServiceUrl.ReadOnly = true;
            this.txtSftsEventServiceUrl.Size = new System.Drawing.Size(426, 20);
            this.txtSftsEventServiceUrl.TabIndex = 0;
            this.txtSftsEventServiceUrl.TabStop = false;
            this.toolTip1.SetToolTip(this.txtSftsEventServiceUrl, "The URL that will be used when configuring the Event Service TFS subscriptions.");
            // 
            // btnInstall
            // 
            this.btnInstall.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnInstall.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnInstall.Location = new System.Drawing.Point(632, 279);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(75, 23);
            this.btnInstall.TabIndex = 4;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(713, 279);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblSsrsInstanceName
            // 
            this.lblSsrsInstanceName.AutoSize = true;
            this.lblSsrsInstanceName.Location = new System.Drawing.Point(213, 203);
            this.lblSsrsInstanceName.Name = "lblSsrsInstanceName";
            this.lblSsrsInstanceName.Size = new System.Drawing.Size(144, 13);
            this.lblSsrsInstanceName.TabIndex = 0;
            this.lblSsrsInstanceName.Text = "&Reporting Services Instance:";
            this.toolTip1.SetToolTip(this.lblSsrsInstanceName, "The SQL Server Reporting Services instance name used by TFS - a default instance " +
                    "has a name of \'ReportServer\'.");
            // 
            // txtSsrsInstanceName
            // 
            this.txtSsrsInstanceName.Location = new System.Drawing.Point(363, 200);
            this.txtSsrsInstanceName.Name = "txtSsrsInstanceName";
            this.txtSsrsInstanceName.Size = new System.Drawing.Size(168, 20);
            this.txtSsrsInstanceName.TabIndex = 3;
            this.toolTip1.SetToolTip(this.txtSsrsInstanceName, "The SQL Server Reporting Services instance name used by TFS - a default instance " +
                    "has a name of \'ReportServer\'.");
            // 
            // lblTfsWebSitePort
            // 
            this.lblTfsWebSitePort.AutoSize = true;
            this.lblTfsWebSitePort.Location = new System.Drawing.Point(258, 151);
            this.lblTfsWebSitePort.Name = "lblTfsWebSitePort";
            this.lblTfsWebSitePort.Size = new System.Drawing.Size(99, 13);
            this.lblTfsWebSitePort.TabIndex = 0;
            this.lblTfsWebSitePort.Text = "TFS Web Site &Port:";
            this.toolTip1.SetToolTip(this.lblTfsWebSitePort, "The port used by the IIS web site hosting the TFS Application-Tier is installed.");
            // 
            // txtTfsWebSitePort
            // 
            this.txtTfsWebSitePort.Location = new System.Drawing.Point(363, 148);
            this.txtTfsWebSitePort.Name = "txtTfsWebSitePort";
            this.txtTfsWebSitePort.Size = new System.Drawing.Size(54, 20);
            this.txtTfsWebSitePort.TabIndex = 2;
            this.toolTip1.SetToolTip(this.txtTfsWebSitePort, "The port used by the IIS web site hosting the TFS Application-Tier is installed.");
            this.txtTfsWebSitePort.TextChanged += new System.EventHandler(this.txtTfsWebSitePort_TextChanged);
            // 
            // lblTfsWebSiteDescription
            // 
            this.lblTfsWebSiteDescription.AutoSize = true;
            this.lblTfsWebSiteDescription.Location = new System.Drawing.Point(224, 125);
            this.lblTfsWebSiteDescription.Name = "lblTfsWebSiteDescription";
            this.lblTfsWebSiteDescription.Size = new System.Drawing.Size(133, 13);
            this.lblTfsWebSiteDescription.TabIndex = 0;
            this.lblTfsWebSiteDescription.Text = "TFS &Web Site Description:";
            this.toolTip1.SetToolTip(this.lblTfsWebSiteDescription, "The name of the IIS web site where the TFS Application-Tier is installed.");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkSharePoint);
            this.groupBox1.Controls.Add(this.chkReportingServices);
            this.groupBox1.Controls.Add(this.chkTfsAppTier);
            this.groupBox1.Location = new System.Drawing.Point(222, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(309, 89);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "What TFS components are installed on this server?";
            this.toolTip1.SetToolTip(this.groupBox1, "These settings just provide a cue for which of the fields below you need to compl" +
                    "ete and do no in themselves affect the actual installation process.");
            // 
            // chkSharePoint
            // 
            this.chkSharePoint.AutoSize = true;
            this.chkSharePoint.Location = new System.Drawing.Point(141, 65);
            this.chkSharePoint.Name = "chkSharePoint";
            this.chkSharePoint.Size = new System.Drawing.Size(78, 17);
            this.chkSharePoint.TabIndex = 2;
            this.chkSharePoint.Text = "SharePoint";
            this.chkSharePoint.UseVisualStyleBackColor = true;
            this.chkSharePoint.CheckedChanged += new System.EventHandler(this.chkSharePoint_CheckedChanged);
            // 
            // chkReportingServices
            // 
            this.chkReportingServices.AutoSize = true;
            this.chkReportingServices.Location = new System.Drawing.Point(141, 42);
            this.chkReportingServices.Name = "chkReportingServices";
            this.chkReportingServices.Size = new System.Drawing.Size(116, 17);
            this.chkReportingServices.TabIndex = 1;
            this.chkReportingServices.Text = "Reporting Services";
            this.chkReportingServices.UseVisualStyleBackColor = true;
            this.chkReportingServices.CheckedChanged += new System.EventHandler(this.chkReportingServices_CheckedChanged);
            // 
            // chkTfsAppTier
            // 
            this.chkTfsAppTier.AutoSize = true;
            this.chkTfsAppTier.Location = new System.Drawing.Point(141, 19);
            this.chkTfsAppTier.Name = "chkTfsAppTier";
            this.chkTfsAppTier.Size = new System.Drawing.Size(122, 17);
            this.chkTfsAppTier.TabIndex = 0;
            this.chkTfsAppTier.Text = "TFS Application Tier";
            this.chkTfsAppTier.UseVisualStyleBackColor = true;
            this.chkTfsAppTier.CheckedChanged += new System.EventHandler(this.chkTfsAppTier_CheckedChanged);
            // 
            // Main
            // 
            this.AcceptButton = this.btnInstall;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(800, 314);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.txtSftsEventServiceUrl);
            this.Controls.Add(this.lblSftsEventServiceUrl);
            this.Controls.Add(this.txtSsrsInstanceName);
            this.Controls.Add(this.lblSsrsInstanceName);
            this.Controls.Add(this.txtTfsWebSitePort);
            this.Controls.Add(this.lblTfsWebSiteDescription);
            this.Controls.Add(this.lblTfsWebSitePort);
            this.Controls.Add(this.txtTfsWebSiteDescription);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Main";
            this.Load += new System.EventHandler(this.Main_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
