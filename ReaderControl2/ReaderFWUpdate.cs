/*
 * Dialog for reader firmware update settings. Its two check boxes write the static ReaderControl2
 * flags _FWDLAuto and _FWInstAuto as soon as they change, and grey out the matching manual group.
 * The check button downloads FirmwareVersions.xml from the configured update base address into
 * ReaderControl2._cwd and deserializes it into fu. FilterFWVersions then keeps the entries whose
 * product name fits the type of ReaderControl2._Reader and lists them in comboBoxAvailableFW. Both
 * closing buttons only close the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

namespace ReaderControl2
{
    public class ReaderFWUpdate : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox checkBoxFWDLAuto;
        private System.Windows.Forms.GroupBox groupBoxDL;
        private System.Windows.Forms.Button buttonCheckNow;
        private System.Windows.Forms.Button buttonLoad;
        private OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ComboBox comboBoxAvailableFW;
        private System.Windows.Forms.Button buttonDL;
        private System.Windows.Forms.CheckBox checkBoxFWInstAuto;
        private System.Windows.Forms.GroupBox groupBoxInstall;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.Button buttonInstall;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button buttonExit;
        private System.Windows.Forms.Button buttonOK;

        /// <summary>
        /// Overview deserialized from FirmwareVersions.xml; its runtime type picks the
        /// XmlSerializer, so it must be non-null before a read.
        /// </summary>
        public FWVersionsuebersicht fu;
        /// <summary>
        /// Subset of fu.FWVersionListWeb for the connected reader's type, in file order; index i
        /// here matches item i of comboBoxAvailableFW.
        /// </summary>
        public List<FWVersion> FWVersionListReader;

        public ReaderFWUpdate()
        {
            InitializeComponent();

            try
            {
                using (StreamReader sr = new StreamReader(ReaderControl2._cwd + "\\FirmwareVersions.xml"))
                {
                    XmlSerializer xreader = new XmlSerializer(fu.GetType());
                    fu = (FWVersionsuebersicht)xreader.Deserialize(sr);
                }
                FilterFWVersions();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the versions for the connected reader's type from fu and lists them.
        /// </summary>
        private void FilterFWVersions()
        {
            // A new list on each call, so repeated checks don't pile up entries.
            FWVersionListReader = new List<FWVersion>();

            //filter FW-Versions for Reader-Type
            foreach (FWVersion v in fu.FWVersionListWeb)
            {
               
                // The reader type is looked up for each entry. Each case keeps entries whose
                // product name starts with that type's prefix, compared upper-case so "QuasarLR x"
                // and "QUASARLR x" both match. A reader type with no case here yields an empty
                // list.
                switch (ReaderControl2._Reader.GetReaderType())
                {                   
                    case ZensaLix.ReaderType.QuasarLR:
                        if (v.Produktname.ToUpper().StartsWith("QUASARLR"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.QuasarMR1:
                        if (v.Produktname.ToUpper().StartsWith("QUASARMR1"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.QuasarMX:
                        if (v.Produktname.ToUpper().StartsWith("QUASARMX"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.QuasarSR:
                        if (v.Produktname.ToUpper().StartsWith("QUASARSR"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.DeskID_ISO:
                        if (v.Produktname.ToUpper().StartsWith("DESKID_ISO"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.QR15:
                        if (v.Produktname.ToUpper().StartsWith("QR15"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;
                    case ZensaLix.ReaderType.Dwarf15:
                        if (v.Produktname.ToUpper().StartsWith("DWARF15"))
                        {
                            FWVersionListReader.Add(v);
                        }
                        break;

                }
            }
            // Rebuilt from the filtered list in the same order, so a selected index maps straight
            // back to FWVersionListReader; an entry reads as product name, space, version, e.g.
            // "QuasarSR 2.1".
            comboBoxAvailableFW.Items.Clear();
            foreach (FWVersion v in FWVersionListReader)
            {
                comboBoxAvailableFW.Items.Add(v.Produktname + " " + v.Version);
            }
        }

        private void checkBoxFWDLAuto_CheckedChanged(object sender, EventArgs e)
        {
            // Writes the shared static flag at once, not on Save; while automatic download is on,
            // the manual download controls are disabled.
            if (checkBoxFWDLAuto.Checked)
            {
                ReaderControl2._FWDLAuto = true;
                groupBoxDL.Enabled = false;
            }
            else
            {
                ReaderControl2._FWDLAuto = false;
                groupBoxDL.Enabled = true;
            }
        }

        private void checkBoxFWInstAuto_CheckedChanged(object sender, EventArgs e)
        {
            // Same pattern for automatic install, disabling the manual installation group.
            if (checkBoxFWInstAuto.Checked)
            {
                ReaderControl2._FWInstAuto = true;
                groupBoxInstall.Enabled = false;
            }
            else
            {
                ReaderControl2._FWInstAuto = false;
                groupBoxInstall.Enabled = true;
            }
        }

        private void buttonCheckNow_Click(object sender, EventArgs e)
        {

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // Overwrites any FirmwareVersions.xml already in the working folder; the file
                    // name is appended directly to the base address, so that address needs a
                    // trailing separator.
                    webClient.DownloadFile(
                          Properties.Settings.Default.UpdateBaseAddress + "FirmwareVersions.xml",
                          ReaderControl2._cwd + "\\FirmwareVersions.xml");
                }
            }
            catch (Exception err)
            {
                MessageBox.Show("Couldn't download version overview file.\nError encountered: " + err.Message);
                // Stops before reading, so fu and the combo box keep their previous content.
                return;
            }

            // A fresh instance is needed because fu.GetType() supplies the serializer type; if
            // deserializing then fails, fu stays this empty instance and the combo box is not
            // refreshed.
            fu = new FWVersionsuebersicht();
            try
            {
                using (StreamReader sr = new StreamReader(ReaderControl2._cwd + "\\FirmwareVersions.xml"))
                {
                    XmlSerializer xreader = new XmlSerializer(fu.GetType());
                    fu = (FWVersionsuebersicht)xreader.Deserialize(sr);
                }
                FilterFWVersions();
            }
            catch (Exception err)
            {
                MessageBox.Show("Couldn't read version overview file.\nError encountered: " + err.Message);
            }
        }



        private void buttonExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The check boxes have already stored their choice.
            this.Close();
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
            this.checkBoxFWDLAuto = new System.Windows.Forms.CheckBox();
            this.groupBoxDL = new System.Windows.Forms.GroupBox();
            this.buttonDL = new System.Windows.Forms.Button();
            this.comboBoxAvailableFW = new System.Windows.Forms.ComboBox();
            this.buttonLoad = new System.Windows.Forms.Button();
            this.buttonCheckNow = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.checkBoxFWInstAuto = new System.Windows.Forms.CheckBox();
            this.groupBoxInstall = new System.Windows.Forms.GroupBox();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonInstall = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.buttonExit = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.groupBoxDL.SuspendLayout();
            this.groupBoxInstall.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBoxFWDLAuto
            // 
            this.checkBoxFWDLAuto.Location = new System.Drawing.Point(12, 21);
            this.checkBoxFWDLAuto.MaximumSize = new System.Drawing.Size(470, 100);
            this.checkBoxFWDLAuto.Name = "checkBoxFWDLAuto";
            this.checkBoxFWDLAuto.Size = new System.Drawing.Size(470, 35);
            this.checkBoxFWDLAuto.TabIndex = 0;
            this.checkBoxFWDLAuto.Text = "Automatically check online for firmware updates for readers as they are connected" +
    " and download any updates available to disk";
            this.checkBoxFWDLAuto.UseVisualStyleBackColor = true;
            this.checkBoxFWDLAuto.CheckedChanged += new System.EventHandler(this.checkBoxFWDLAuto_CheckedChanged);
            // 
            // groupBoxDL
            // 
            this.groupBoxDL.Controls.Add(this.buttonDL);
            this.groupBoxDL.Controls.Add(this.comboBoxAvailableFW);
            this.groupBoxDL.Controls.Add(this.buttonLoad);
            this.groupBoxDL.Controls.Add(this.buttonCheckNow);
            this.groupBoxDL.Location = new System.Drawing.Point(37, 62);
            this.groupBoxDL.Name = "groupBoxDL";
            this.groupBoxDL.Size = new System.Drawing.Size(429, 139);
            this.groupBoxDL.TabIndex = 1;
            this.groupBoxDL.TabStop = false;
            this.groupBoxDL.Text = "Firmware Files";
            // 
            // buttonDL
            // 
            this.buttonDL.Location = new System.Drawing.Point(229, 62);
            this.buttonDL.Name = "buttonDL";
            this.buttonDL.Size = new System.Drawing.Size(151, 47);
            this.buttonDL.TabIndex = 3;
            this.buttonDL.Text = "Download version";
            this.buttonDL.UseVisualStyleBackColor = true;
            // 
            // comboBoxAvailableFW
            // 
            this.comboBoxAvailableFW.FormattingEnabled = true;
            this.comboBoxAvailableFW.Location = new System.Drawing.Point(223, 35);
            this.comboBoxAvailableFW.Name = "comboBoxAvailableFW";
            this.comboBoxAvailableFW.Size = new System.Drawing.Size(157, 21);
            this.comboBoxAvailableFW.TabIndex = 2;
            this.comboBoxAvailableFW.Text = "FW versions available online";
            // 
            // buttonLoad
            // 
            this.buttonLoad.Location = new System.Drawing.Point(32, 74);
            this.buttonLoad.Name = "buttonLoad";
            this.buttonLoad.Size = new System.Drawing.Size(154, 47);
            this.buttonLoad.TabIndex = 1;
            this.buttonLoad.Text = "Select firmware file on disk";
            this.buttonLoad.UseVisualStyleBackColor = true;
            // 
            // buttonCheckNow
            // 
            this.buttonCheckNow.Location = new System.Drawing.Point(32, 21);
            this.buttonCheckNow.Name = "buttonCheckNow";
            this.buttonCheckNow.Size = new System.Drawing.Size(154, 47);
            this.buttonCheckNow.TabIndex = 0;
            this.buttonCheckNow.Text = "Check for firmware updates now";
            this.buttonCheckNow.UseVisualStyleBackColor = true;
            this.buttonCheckNow.Click += new System.EventHandler(this.buttonCheckNow_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // checkBoxFWInstAuto
            // 
            this.checkBoxFWInstAuto.AutoSize = true;
            this.checkBoxFWInstAuto.Location = new System.Drawing.Point(12, 219);
            this.checkBoxFWInstAuto.Name = "checkBoxFWInstAuto";
            this.checkBoxFWInstAuto.Size = new System.Drawing.Size(404, 17);
            this.checkBoxFWInstAuto.TabIndex = 2;
            this.checkBoxFWInstAuto.Text = "Automatically install newest firmware version available when reader is connected" +
    "";
            this.checkBoxFWInstAuto.UseVisualStyleBackColor = true;
            this.checkBoxFWInstAuto.CheckedChanged += new System.EventHandler(this.checkBoxFWInstAuto_CheckedChanged);
            // 
            // groupBoxInstall
            // 
            this.groupBoxInstall.Controls.Add(this.buttonDelete);
            this.groupBoxInstall.Controls.Add(this.buttonInstall);
            this.groupBoxInstall.Controls.Add(this.label1);
            this.groupBoxInstall.Controls.Add(this.comboBox1);
            this.groupBoxInstall.Location = new System.Drawing.Point(37, 242);
            this.groupBoxInstall.Name = "groupBoxInstall";
            this.groupBoxInstall.Size = new System.Drawing.Size(427, 128);
            this.groupBoxInstall.TabIndex = 3;
            this.groupBoxInstall.TabStop = false;
            this.groupBoxInstall.Text = "Installation";
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(229, 68);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(151, 47);
            this.buttonDelete.TabIndex = 3;
            this.buttonDelete.Text = "Delete selected version from disk";
            this.buttonDelete.UseVisualStyleBackColor = true;
            // 
            // buttonInstall
            // 
            this.buttonInstall.Location = new System.Drawing.Point(229, 15);
            this.buttonInstall.Name = "buttonInstall";
            this.buttonInstall.Size = new System.Drawing.Size(153, 47);
            this.buttonInstall.TabIndex = 2;
            this.buttonInstall.Text = "Install selected version";
            this.buttonInstall.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(29, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(132, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Versions available on disk:";
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(32, 48);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(139, 21);
            this.comboBox1.TabIndex = 0;
            // 
            // buttonExit
            // 
            this.buttonExit.Location = new System.Drawing.Point(338, 388);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(126, 40);
            this.buttonExit.TabIndex = 9;
            this.buttonExit.Text = "Exit without saving";
            this.buttonExit.UseVisualStyleBackColor = true;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(12, 388);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(129, 40);
            this.buttonOK.TabIndex = 8;
            this.buttonOK.Text = "Save Settings";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // ReaderFWUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 466);
            this.Controls.Add(this.buttonExit);
            this.Controls.Add(this.groupBoxInstall);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.checkBoxFWInstAuto);
            this.Controls.Add(this.groupBoxDL);
            this.Controls.Add(this.checkBoxFWDLAuto);
            this.Name = "ReaderFWUpdate";
            this.Text = "Reader Firmware Update";
            this.groupBoxDL.ResumeLayout(false);
            this.groupBoxInstall.ResumeLayout(false);
            this.groupBoxInstall.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
