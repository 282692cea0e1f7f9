/*
 * Connects to an RFID reader chosen by type and interface, lists the tag IDs it reports and opens
 * the tag, firmware and software dialogs. The connect handler builds the reader by reflection and
 * subscribes to its read event. That event queues FetchTags on the UI thread, which drains tags
 * into _tags and the list view row for row. Reader, selected tag and connection flag are static so
 * other classes in the assembly share them, and ShowConnection follows each change of isconnected.
 */
using ZensaLix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ReaderControl2
{
	public struct FWVersion
	{
		public string Produktname;

		public string Version;

		public string url;
	}

	public struct FWVersionsuebersicht
	{
		public List<FWVersion> FWVersionListWeb;

		public string FormatVersion;
	}

	/// <summary>
	/// One list row. ReadCount starts at 0 from default and is raised to 1 in the same FetchTags
	/// pass that adds the row.
	/// </summary>
	internal struct localRFIDTag
	{
		internal string Antenna;

		internal string TagID;

		internal string RFIDTagType;

		internal int ReadCount;

		internal string Time;
	}

	/// <summary>
	/// The main window: connects a reader, lists the tags it reads and opens the other windows.
	/// </summary>
	public class ReaderControl2 : Form
	{
		/// <summary>
		/// Created in buttonConnect_Click and null until then; ShowConnection only calls it while
		/// isconnected is true.
		/// </summary>
		internal static IRfidReader _Reader;

		internal static localRFIDTag _selectedTag;

		internal static bool isconnected;

		internal static string _cwd = Application.StartupPath;

		internal static bool _FWDLAuto;

		internal static bool _FWInstAuto;

		/// <summary>
		/// The listed tags, in the order of the list's rows.
		/// </summary>
		private List<localRFIDTag> _tags = new List<localRFIDTag>();

		/// <summary>
		/// Filled in the same order as comboBoxPort's items, so the combo's SelectedIndex picks the
		/// device in buttonConnect_Click.
		/// </summary>
		private List<USBDevice> _usbDevices = new List<USBDevice>();

		private IContainer components;

		private GroupBox groupBox1;

		private Label label1;

		private Label label2;

		private Label label3;

		private Label label4;

		private ComboBox comboBoxReaderType;

		private ComboBox comboBoxInterface;

		private ComboBox comboBoxPort;

		private TextBox textBoxTCPPort;

		private Button buttonConnect;

		private Button buttonDisconnect;

		private Label labelStatus;

		private Label labelSerialNumber;

		private Label labelFirmware;

		private GroupBox groupBox2;

		private Label label5;

		private ComboBox comboBoxTagType;

		private Button buttonReadTags;

		private Button buttonReadWrite;

		private ListView listViewTags;

		private Button buttonFWUpdate;

		private Button buttonSWUpdate;

		public ReaderControl2()
		{
			InitializeComponent();
			comboBoxReaderType.Items.AddRange(Enum.GetNames(typeof(ReaderType)));
			comboBoxReaderType.SelectedItem = ReaderType.QuasarMX.ToString();
			comboBoxInterface.Items.AddRange(Enum.GetNames(typeof(InterfaceType)));
			// Setting the selection raises comboBoxInterface_SelectedIndexChanged, attached in
			// InitializeComponent, so the address label and TCP port box match Ethernet from the
			// start.
			comboBoxInterface.SelectedItem = InterfaceType.Ethernet.ToString();
			ShowConnection();
		}

		/// <summary>
		/// Enables what the connection state allows and shows the reader's serial number and
		/// firmware version.
		/// </summary>
		private void ShowConnection()
		{
			buttonConnect.Enabled = !isconnected;
			buttonDisconnect.Enabled = isconnected;
			groupBox2.Enabled = isconnected;
			buttonFWUpdate.Enabled = isconnected;
			labelStatus.Text = isconnected ? "Connected" : "Disconnected";
			labelSerialNumber.Text = "Serial number: " + (isconnected ? _Reader.ReaderSerialNumber() : "");
			labelFirmware.Text = "Firmware version: " + (isconnected ? _Reader.GetFirmwareversion() : "");
		}

		private void comboBoxInterface_SelectedIndexChanged(object sender, EventArgs e)
		{
			// USB readers are picked from the devices found; Ethernet takes an IP address and a
			// TCP port, RS232 a port name.
			comboBoxPort.Items.Clear();
			comboBoxPort.Text = "";
			if (comboBoxInterface.Text == InterfaceType.Usb.ToString())
			{
				_usbDevices = new USBDeviceFinder().FindUSBDevices();
				foreach (USBDevice device in _usbDevices)
				{
					comboBoxPort.Items.Add(device.Description + " " + device.SerialNumber);
				}
			}
			label3.Text = comboBoxInterface.Text == InterfaceType.Ethernet.ToString() ? "IP address:" : comboBoxInterface.Text == InterfaceType.Usb.ToString() ? "USB device:" : "Port name:";
			textBoxTCPPort.Enabled = comboBoxInterface.Text == InterfaceType.Ethernet.ToString();
		}

		private void buttonConnect_Click(object sender, EventArgs e)
		{
			try
			{
				// The reader classes are named as the reader types, each with a constructor per
				// interface it has: (IP address, TCP port), (port name) or (USBDevice).
				InterfaceType interfaceType = (InterfaceType)Enum.Parse(typeof(InterfaceType), comboBoxInterface.Text);
				// Example: Ethernet with port text 10001 gives { address text, 10001 }. A
				// non-numeric port makes int.Parse throw, shown below with isconnected still
				// false; USB with nothing chosen indexes -1 and throws.
				object[] arguments = interfaceType == InterfaceType.Ethernet ? new object[] { comboBoxPort.Text, int.Parse(textBoxTCPPort.Text) } : interfaceType == InterfaceType.Usb ? new object[] { _usbDevices[comboBoxPort.SelectedIndex] } : new object[] { comboBoxPort.Text };
				Type readerClass = typeof(IRfidReader).Assembly.GetType("ZensaLix." + comboBoxReaderType.Text);
				// Type.GetTypeArray takes the arguments' runtime types, so an exact (string, int),
				// (string) or (USBDevice) constructor must exist; otherwise the interface is
				// reported as unsupported.
				if (readerClass.GetConstructor(Type.GetTypeArray(arguments)) == null)
				{
					throw new InvalidOperationException(comboBoxReaderType.Text + " readers have no " + interfaceType + " interface");
				}
				try
				{
					_Reader = (IRfidReader)Activator.CreateInstance(readerClass, arguments);
				}
				catch (TargetInvocationException ex)
				{
					// Rethrowing the inner exception lets the message box show the reader's own
					// error instead of the reflection wrapper.
					throw ex.InnerException;
				}
				_Reader.TagIdReadEvent += _Reader_TagIdReadEvent;
				isconnected = true;
				comboBoxTagType.Items.Clear();
				foreach (TagType tagType in Enum.GetValues(typeof(TagType)))
				{
					if (_Reader.TagTypeSupported(tagType))
					{
						comboBoxTagType.Items.Add(tagType.ToString());
					}
				}
				comboBoxTagType.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			ShowConnection();
		}

		private void buttonDisconnect_Click(object sender, EventArgs e)
		{
			try
			{
				_Reader.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			// The flag is cleared even when Close fails, so the form returns to its disconnected
			// state.
			isconnected = false;
			ShowConnection();
		}

		private void buttonReadTags_Click(object sender, EventArgs e)
		{
			try
			{
				_Reader.ReadUniqueTagIds((TagType)Enum.Parse(typeof(TagType), comboBoxTagType.Text));
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Raised on the reader's worker thread; the tags are fetched on the UI thread.
		/// </summary>
		private void _Reader_TagIdReadEvent(object sender, EventArgs e)
		{
			// BeginInvoke returns without waiting, so the worker thread is not blocked and list
			// changes happen only on the UI thread.
			BeginInvoke(new MethodInvoker(FetchTags));
		}

		private void FetchTags()
		{
			// Reads until FetchNextTag throws InvalidOperationException or isconnected is cleared.
			while (isconnected)
			{
				RfidTag tag;
				try
				{
					tag = _Reader.FetchNextTag();
				}
				catch (InvalidOperationException)
				{
					return;
				}
				// A tag read again on the same antenna counts up its row.
				string antenna = _Reader.AntennaSelected().ToString();
				// _tags and the list view are appended together, so index i is the same tag in
				// both. The antenna is the reader's currently selected one: a tag read on antennas
				// 1 and 2 gets two rows.
				int i = _tags.FindIndex(t => t.TagID == tag.TagId && t.Antenna == antenna);
				if (i < 0)
				{
					localRFIDTag newTag = default(localRFIDTag);
					newTag.Antenna = antenna;
					newTag.TagID = tag.TagId;
					newTag.RFIDTagType = tag.Type.ToString();
					_tags.Add(newTag);
					listViewTags.Items.Add(new ListViewItem(new string[] { newTag.Antenna, newTag.TagID, newTag.RFIDTagType, "", "" }));
					i = _tags.Count - 1;
				}
				// localRFIDTag is a struct, so a copy is changed and written back; assigning a
				// field of _tags[i] directly would not compile.
				localRFIDTag seen = _tags[i];
				seen.ReadCount++;
				seen.Time = DateTime.Now.ToLongTimeString();
				_tags[i] = seen;
				// SubItems 3 and 4 are the Read count and Time columns added in
				// InitializeComponent.
				listViewTags.Items[i].SubItems[3].Text = seen.ReadCount.ToString();
				listViewTags.Items[i].SubItems[4].Text = seen.Time;
			}
		}

		private void buttonReadWrite_Click(object sender, EventArgs e)
		{
			if (listViewTags.SelectedIndices.Count == 0)
			{
				return;
			}
			_selectedTag = _tags[listViewTags.SelectedIndices[0]];
			try
			{
				using (WRForm wrForm = new WRForm())
				{
					wrForm.ShowDialog(this);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
			// WRForm clears isconnected when it loses the reader.
			ShowConnection();
		}

		private void buttonFWUpdate_Click(object sender, EventArgs e)
		{
			if (!isconnected)
			{
				return;
			}
			using (ReaderFWUpdate readerFWUpdate = new ReaderFWUpdate())
			{
				readerFWUpdate.ShowDialog(this);
			}
		}

		private void buttonSWUpdate_Click(object sender, EventArgs e)
		{
			using (SWUpdateConfig swUpdateConfig = new SWUpdateConfig())
			{
				swUpdateConfig.ShowDialog(this);
			}
		}

		private void ReaderControl2_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Goes through the disconnect handler so the reader is closed and a failed close is
			// reported.
			if (isconnected)
			{
				buttonDisconnect_Click(sender, e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The list view's DoubleClick uses the same handler as the Read/Write button.
		/// </summary>
		private void InitializeComponent()
		{
			groupBox1 = new GroupBox();
			label1 = new Label();
			label2 = new Label();
			label3 = new Label();
			label4 = new Label();
			comboBoxReaderType = new ComboBox();
			comboBoxInterface = new ComboBox();
			comboBoxPort = new ComboBox();
			textBoxTCPPort = new TextBox();
			buttonConnect = new Button();
			buttonDisconnect = new Button();
			labelStatus = new Label();
			labelSerialNumber = new Label();
			labelFirmware = new Label();
			groupBox2 = new GroupBox();
			label5 = new Label();
			comboBoxTagType = new ComboBox();
			buttonReadTags = new Button();
			buttonReadWrite = new Button();
			listViewTags = new ListView();
			buttonFWUpdate = new Button();
			buttonSWUpdate = new Button();
			groupBox1.SuspendLayout();
			groupBox2.SuspendLayout();
			SuspendLayout();
			groupBox1.Controls.Add(label1);
			groupBox1.Controls.Add(comboBoxReaderType);
			groupBox1.Controls.Add(label2);
			groupBox1.Controls.Add(comboBoxInterface);
			groupBox1.Controls.Add(label3);
			groupBox1.Controls.Add(comboBoxPort);
			groupBox1.Controls.Add(label4);
			groupBox1.Controls.Add(textBoxTCPPort);
			groupBox1.Controls.Add(buttonConnect);
			groupBox1.Controls.Add(buttonDisconnect);
			groupBox1.Controls.Add(labelStatus);
			groupBox1.Controls.Add(labelSerialNumber);
			groupBox1.Controls.Add(labelFirmware);
			groupBox1.Location = new Point(12, 12);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(560, 128);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			groupBox1.Text = "Reader";
			label1.AutoSize = true;
			label1.Location = new Point(12, 22);
			label1.Name = "label1";
			label1.Size = new Size(68, 13);
			label1.Text = "Reader type:";
			comboBoxReaderType.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxReaderType.Location = new Point(12, 38);
			comboBoxReaderType.Name = "comboBoxReaderType";
			comboBoxReaderType.Size = new Size(110, 21);
			comboBoxReaderType.TabIndex = 0;
			label2.AutoSize = true;
			label2.Location = new Point(134, 22);
			label2.Name = "label2";
			label2.Size = new Size(52, 13);
			label2.Text = "Interface:";
			comboBoxInterface.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxInterface.Location = new Point(134, 38);
			comboBoxInterface.Name = "comboBoxInterface";
			comboBoxInterface.Size = new Size(90, 21);
			comboBoxInterface.TabIndex = 1;
			comboBoxInterface.SelectedIndexChanged += comboBoxInterface_SelectedIndexChanged;
			label3.AutoSize = true;
			label3.Location = new Point(236, 22);
			label3.Name = "label3";
			label3.Size = new Size(61, 13);
			label3.Text = "IP address:";
			comboBoxPort.Location = new Point(236, 38);
			comboBoxPort.Name = "comboBoxPort";
			comboBoxPort.Size = new Size(170, 21);
			comboBoxPort.TabIndex = 2;
			label4.AutoSize = true;
			label4.Location = new Point(418, 22);
			label4.Name = "label4";
			label4.Size = new Size(52, 13);
			label4.Text = "TCP port:";
			textBoxTCPPort.Location = new Point(418, 38);
			textBoxTCPPort.Name = "textBoxTCPPort";
			textBoxTCPPort.Size = new Size(60, 20);
			textBoxTCPPort.TabIndex = 3;
			textBoxTCPPort.Text = "10001";
			buttonConnect.Location = new Point(12, 70);
			buttonConnect.Name = "buttonConnect";
			buttonConnect.Size = new Size(110, 27);
			buttonConnect.TabIndex = 4;
			buttonConnect.Text = "Connect";
			buttonConnect.UseVisualStyleBackColor = true;
			buttonConnect.Click += buttonConnect_Click;
			buttonDisconnect.Location = new Point(134, 70);
			buttonDisconnect.Name = "buttonDisconnect";
			buttonDisconnect.Size = new Size(110, 27);
			buttonDisconnect.TabIndex = 5;
			buttonDisconnect.Text = "Disconnect";
			buttonDisconnect.UseVisualStyleBackColor = true;
			buttonDisconnect.Click += buttonDisconnect_Click;
			labelStatus.Location = new Point(256, 70);
			labelStatus.Name = "labelStatus";
			labelStatus.Size = new Size(100, 27);
			labelStatus.Text = "Disconnected";
			labelStatus.TextAlign = ContentAlignment.MiddleLeft;
			labelSerialNumber.AutoSize = true;
			labelSerialNumber.Location = new Point(12, 104);
			labelSerialNumber.Name = "labelSerialNumber";
			labelSerialNumber.Size = new Size(76, 13);
			labelSerialNumber.Text = "Serial number: ";
			labelFirmware.AutoSize = true;
			labelFirmware.Location = new Point(256, 104);
			labelFirmware.Name = "labelFirmware";
			labelFirmware.Size = new Size(90, 13);
			labelFirmware.Text = "Firmware version: ";
			groupBox2.Controls.Add(label5);
			groupBox2.Controls.Add(comboBoxTagType);
			groupBox2.Controls.Add(buttonReadTags);
			groupBox2.Controls.Add(buttonReadWrite);
			groupBox2.Controls.Add(listViewTags);
			groupBox2.Location = new Point(12, 146);
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size(560, 260);
			groupBox2.TabIndex = 1;
			groupBox2.TabStop = false;
			groupBox2.Text = "Tags";
			label5.AutoSize = true;
			label5.Location = new Point(12, 24);
			label5.Name = "label5";
			label5.Size = new Size(54, 13);
			label5.Text = "Tag type:";
			comboBoxTagType.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxTagType.Location = new Point(72, 20);
			comboBoxTagType.Name = "comboBoxTagType";
			comboBoxTagType.Size = new Size(130, 21);
			comboBoxTagType.TabIndex = 0;
			buttonReadTags.Location = new Point(214, 18);
			buttonReadTags.Name = "buttonReadTags";
			buttonReadTags.Size = new Size(110, 25);
			buttonReadTags.TabIndex = 1;
			buttonReadTags.Text = "Read tags";
			buttonReadTags.UseVisualStyleBackColor = true;
			buttonReadTags.Click += buttonReadTags_Click;
			buttonReadWrite.Location = new Point(336, 18);
			buttonReadWrite.Name = "buttonReadWrite";
			buttonReadWrite.Size = new Size(110, 25);
			buttonReadWrite.TabIndex = 2;
			buttonReadWrite.Text = "Read/Write tag";
			buttonReadWrite.UseVisualStyleBackColor = true;
			buttonReadWrite.Click += buttonReadWrite_Click;
			listViewTags.Columns.Add("Antenna", 60);
			listViewTags.Columns.Add("Tag ID", 150);
			listViewTags.Columns.Add("Tag type", 120);
			listViewTags.Columns.Add("Read count", 80);
			listViewTags.Columns.Add("Time", 110);
			listViewTags.FullRowSelect = true;
			listViewTags.HideSelection = false;
			listViewTags.Location = new Point(12, 52);
			listViewTags.MultiSelect = false;
			listViewTags.Name = "listViewTags";
			listViewTags.Size = new Size(536, 196);
			listViewTags.TabIndex = 3;
			listViewTags.View = View.Details;
			listViewTags.DoubleClick += buttonReadWrite_Click;
			buttonFWUpdate.Location = new Point(12, 416);
			buttonFWUpdate.Name = "buttonFWUpdate";
			buttonFWUpdate.Size = new Size(130, 30);
			buttonFWUpdate.TabIndex = 2;
			buttonFWUpdate.Text = "Firmware update";
			buttonFWUpdate.UseVisualStyleBackColor = true;
			buttonFWUpdate.Click += buttonFWUpdate_Click;
			buttonSWUpdate.Location = new Point(154, 416);
			buttonSWUpdate.Name = "buttonSWUpdate";
			buttonSWUpdate.Size = new Size(130, 30);
			buttonSWUpdate.TabIndex = 3;
			buttonSWUpdate.Text = "Software update";
			buttonSWUpdate.UseVisualStyleBackColor = true;
			buttonSWUpdate.Click += buttonSWUpdate_Click;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(584, 458);
			Controls.Add(buttonSWUpdate);
			Controls.Add(buttonFWUpdate);
			Controls.Add(groupBox2);
			Controls.Add(groupBox1);
			Name = "ReaderControl2";
			Text = "ReaderControl2";
			FormClosing += ReaderControl2_FormClosing;
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			groupBox2.ResumeLayout(false);
			groupBox2.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
