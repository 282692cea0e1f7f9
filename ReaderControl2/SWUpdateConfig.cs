/*
 * Dialog for software update settings. On construction it finds the last folder named bin in
 * ReaderControl2._cwd and lists the subfolders there that hold a ReaderControl2.exe as installed
 * versions. It then loads the version list from SoftwareVersions.xml into the online-update combo
 * box. The update button refreshes that file from the configured update base address and reads it
 * again. The two check boxes only enable or disable their manual groups.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace ReaderControl2
{
    public class SWUpdateConfig : System.Windows.Forms.Form
    {
        #region private Definitions
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox checkBoxAutoUpdate;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonUpdateNow;
        private System.Windows.Forms.Button buttonDLFile;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonExit;
        private OpenFileDialog openFileDialog1;
        private ComboBox comboBox1;
        private Button buttonDelete;
        private Button buttonSelect;
        private GroupBox groupBoxVersionStart;
        private ComboBox comboBoxAvailableUpdates;
        private Button button1;
        private GroupBox groupBoxDL;
        private CheckBox checkBoxAutoVersion;
        /// <summary>
        /// Software versions overview read from SoftwareVersions.xml; its runtime type selects the
        /// XmlSerializer.
        /// </summary>
        public Versionsuebersicht vu;
        #endregion

        public SWUpdateConfig()
        {
            InitializeComponent();

            // Both separator kinds are accepted and empty parts dropped, so "C:\App\bin\Debug"
            // gives C:, App, bin, Debug.
            string[] FolderNameParts = ReaderControl2._cwd.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            int PartsIndex;
            // Searches from the end, so the deepest folder named bin in any letter case wins; in
            // the example PartsIndex is 2. If none is found, the loop leaves it at -1.
            for (PartsIndex = FolderNameParts.Length - 1; PartsIndex >= 0; PartsIndex--)
            {
                if (FolderNameParts[PartsIndex].ToLower().Equals("bin"))
                    break;
            }
            // RemoveEmptyEntries drops the leading "/" of a rooted path, so it is put back here;
            // with PartsIndex -1, CurDir stays "" or "/".
            string CurDir = ReaderControl2._cwd.StartsWith("/") ? "/" : "";
            // Rejoins the parts up to and including bin with backslashes, giving "C:\App\bin\" in
            // the example.
            for (int i = 0; i <= PartsIndex; i++)
            {
                CurDir += FolderNameParts[i] + "\\";
            }


            DirectoryInfo dInfo = new DirectoryInfo(CurDir);
            // Only direct subfolders whose name matches "r*" and that contain ReaderControl2.exe
            // are offered, listed by folder name.
            foreach (DirectoryInfo d in dInfo.GetDirectories("r*", SearchOption.TopDirectoryOnly))
            {
                if (Directory.GetFiles(CurDir + "\\" + d.Name, "ReaderControl2.exe").Length > 0)
                {
                    comboBox1.Items.Add(d.Name);
                }
            }
            comboBox1.Text = "Please choose version";
            // Leaves no version selected, so the placeholder text stands.
            comboBox1.SelectedIndex = -1;

            comboBoxAvailableUpdates.Text = "Choose Version";
            comboBoxAvailableUpdates.SelectedIndex = -1;

            ReadSoftwareVersions();
        }

        /// <summary>
        /// Reads the software versions overview into vu and lists its versions.
        /// </summary>
        private void ReadSoftwareVersions()
        {
            try
            {
                using (StreamReader sr = new StreamReader(ReaderControl2._cwd + "\\SoftwareVersions.xml"))
                {
                    XmlSerializer xreader = new XmlSerializer(vu.GetType());
                    vu = (Versionsuebersicht)xreader.Deserialize(sr);
                }
                // Cleared only after deserializing succeeds, so an unreadable file leaves the
                // earlier entries in place; items appear in file order as product name and
                // version.
                comboBoxAvailableUpdates.Items.Clear();
                foreach (SWVersion v in vu.SWVersionListWeb)
                {
                    comboBoxAvailableUpdates.Items.Add(v.Produktname + " " + v.Version);
                }
            }
            catch
            {
            }
        }

        private void checkBoxAutoUpdate_CheckedChanged(object sender, EventArgs e)
        {
            // Only the enabled state of the manual download group changes; no setting is stored
            // here.
            if (checkBoxAutoUpdate.Checked)
            {
                groupBoxDL.Enabled = false;
            }
            else
            {
                groupBoxDL.Enabled = true;
            }
        }

        private void checkBoxAutoVersion_CheckedChanged(object sender, EventArgs e)
        {
            // Likewise, only disables the version selection group while automatic start of the
            // newest version is ticked.
            if (checkBoxAutoVersion.Checked)
            {
                groupBoxVersionStart.Enabled = false;
            }
            else
            {
                groupBoxVersionStart.Enabled = true;
            }
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void buttonUpdateNow_Click(object sender, EventArgs e)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // Replaces the local SoftwareVersions.xml in the working folder with the one
                    // at the configured base address.
                    webClient.DownloadFile(
                          Properties.Settings.Default.UpdateBaseAddress + "SoftwareVersions.xml",
                          ReaderControl2._cwd + "\\SoftwareVersions.xml");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Couldn't download version overview file.\nError encountered: " + ex.Message);
                // Returns without reading the file again, so the combo box keeps its entries.
                return;
            }
            ReadSoftwareVersions();
        }

        /// <summary>
        /// Disposes the designer components only on explicit disposal, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region WinForms-Designer-generierter Code
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxAutoUpdate = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonUpdateNow = new System.Windows.Forms.Button();
            this.buttonDLFile = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonExit = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonSelect = new System.Windows.Forms.Button();
            this.groupBoxVersionStart = new System.Windows.Forms.GroupBox();
            this.comboBoxAvailableUpdates = new System.Windows.Forms.ComboBox();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBoxDL = new System.Windows.Forms.GroupBox();
            this.checkBoxAutoVersion = new System.Windows.Forms.CheckBox();
            this.groupBoxVersionStart.SuspendLayout();
            this.groupBoxDL.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxAutoUpdate
            // 
            this.checkBoxAutoUpdate.AutoSize = true;
            this.checkBoxAutoUpdate.Location = new System.Drawing.Point(23, 23);
            this.checkBoxAutoUpdate.Name = "checkBoxAutoUpdate";
            this.checkBoxAutoUpdate.Size = new System.Drawing.Size(254, 17);
            this.checkBoxAutoUpdate.TabIndex = 0;
            this.checkBoxAutoUpdate.Text = "Automatically download updates (recommended)";
            this.checkBoxAutoUpdate.UseVisualStyleBackColor = true;
            this.checkBoxAutoUpdate.CheckedChanged += new System.EventHandler(this.checkBoxAutoUpdate_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(20, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(397, 31);
            this.label1.TabIndex = 1;
            this.label1.Text = "Automatically tries to search for new software versions at each start of the pro" +
    "gram. New versions will be downloaded and installed automatically.";
            // 
            // buttonUpdateNow
            // 
            this.buttonUpdateNow.Location = new System.Drawing.Point(7, 23);
            this.buttonUpdateNow.Name = "buttonUpdateNow";
            this.buttonUpdateNow.Size = new System.Drawing.Size(159, 41);
            this.buttonUpdateNow.TabIndex = 2;
            this.buttonUpdateNow.Text = "Search for updates online now";
            this.buttonUpdateNow.UseVisualStyleBackColor = true;
            this.buttonUpdateNow.Click += new System.EventHandler(this.buttonUpdateNow_Click);
            // 
            // buttonDLFile
            // 
            this.buttonDLFile.Location = new System.Drawing.Point(8, 70);
            this.buttonDLFile.Name = "buttonDLFile";
            this.buttonDLFile.Size = new System.Drawing.Size(158, 39);
            this.buttonDLFile.TabIndex = 3;
            this.buttonDLFile.Text = "Install downloaded file   (offline mode)";
            this.buttonDLFile.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(18, 26);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(176, 18);
            this.label2.TabIndex = 5;
            this.label2.Text = "Available software versions on disk:";
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(23, 363);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(129, 40);
            this.buttonOK.TabIndex = 6;
            this.buttonOK.Text = "Save Settings";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonExit
            // 
            this.buttonExit.Location = new System.Drawing.Point(277, 363);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(126, 40);
            this.buttonExit.TabIndex = 7;
            this.buttonExit.Text = "Exit without saving";
            this.buttonExit.UseVisualStyleBackColor = true;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(17, 51);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(163, 21);
            this.comboBox1.TabIndex = 8;
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(214, 61);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(166, 38);
            this.buttonDelete.TabIndex = 9;
            this.buttonDelete.Text = "Delete version from Disk";
            this.buttonDelete.UseVisualStyleBackColor = true;
            // 
            // buttonSelect
            // 
            this.buttonSelect.Location = new System.Drawing.Point(214, 16);
            this.buttonSelect.Name = "buttonSelect";
            this.buttonSelect.Size = new System.Drawing.Size(166, 39);
            this.buttonSelect.TabIndex = 10;
            this.buttonSelect.Text = "Start version with next software start";
            this.buttonSelect.UseVisualStyleBackColor = true;
            // 
            // groupBoxVersionStart
            // 
            this.groupBoxVersionStart.Controls.Add(this.buttonSelect);
            this.groupBoxVersionStart.Controls.Add(this.buttonDelete);
            this.groupBoxVersionStart.Controls.Add(this.comboBox1);
            this.groupBoxVersionStart.Controls.Add(this.label2);
            this.groupBoxVersionStart.Location = new System.Drawing.Point(23, 233);
            this.groupBoxVersionStart.Name = "groupBoxVersionStart";
            this.groupBoxVersionStart.Size = new System.Drawing.Size(394, 114);
            this.groupBoxVersionStart.TabIndex = 11;
            this.groupBoxVersionStart.TabStop = false;
            this.groupBoxVersionStart.Text = "Version Selection / Management";
            // 
            // comboBoxAvailableUpdates
            // 
            this.comboBoxAvailableUpdates.FormattingEnabled = true;
            this.comboBoxAvailableUpdates.Location = new System.Drawing.Point(212, 19);
            this.comboBoxAvailableUpdates.Name = "comboBoxAvailableUpdates";
            this.comboBoxAvailableUpdates.Size = new System.Drawing.Size(169, 21);
            this.comboBoxAvailableUpdates.TabIndex = 12;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(214, 58);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(166, 31);
            this.button1.TabIndex = 13;
            this.button1.Text = "Download / Install version";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // groupBoxDL
            // 
            this.groupBoxDL.Controls.Add(this.button1);
            this.groupBoxDL.Controls.Add(this.comboBoxAvailableUpdates);
            this.groupBoxDL.Controls.Add(this.buttonUpdateNow);
            this.groupBoxDL.Controls.Add(this.buttonDLFile);
            this.groupBoxDL.Location = new System.Drawing.Point(23, 77);
            this.groupBoxDL.Name = "groupBoxDL";
            this.groupBoxDL.Size = new System.Drawing.Size(394, 116);
            this.groupBoxDL.TabIndex = 14;
            this.groupBoxDL.TabStop = false;
            this.groupBoxDL.Text = "Download / Installation";
            // 
            // checkBoxAutoVersion
            // 
            this.checkBoxAutoVersion.AutoSize = true;
            this.checkBoxAutoVersion.Location = new System.Drawing.Point(23, 210);
            this.checkBoxAutoVersion.Name = "checkBoxAutoVersion";
            this.checkBoxAutoVersion.Size = new System.Drawing.Size(401, 17);
            this.checkBoxAutoVersion.TabIndex = 15;
            this.checkBoxAutoVersion.Text = "Automatically start newest installed version at next program start (recommended)" +
    "";
            this.checkBoxAutoVersion.UseVisualStyleBackColor = true;
            this.checkBoxAutoVersion.CheckedChanged += new System.EventHandler(this.checkBoxAutoVersion_CheckedChanged);
            // 
            // SWUpdateConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(432, 433);
            this.Controls.Add(this.checkBoxAutoVersion);
            this.Controls.Add(this.groupBoxDL);
            this.Controls.Add(this.groupBoxVersionStart);
            this.Controls.Add(this.buttonExit);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkBoxAutoUpdate);
            this.Name = "SWUpdateConfig";
            this.Text = "Configure Software Updates";
            this.groupBoxVersionStart.ResumeLayout(false);
            this.groupBoxDL.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
