/*
 * Gives the user a window to read a range of blocks from one tag, write hex bytes from a start
 * block, and lock a single block, all through the shared ReaderControl2._Reader. The constructor
 * copies the selected tag and subscribes to the reader's block events, and WRForm_FormClosing
 * removes those subscriptions. ReadData_Click starts a read, _Reader_ReadBlockEvent appends each
 * block's hex, and _Reader_ReadBlockCompletedEvent re-enables the button. The TextChanged handlers
 * turn each number box into an int field, where -1 means unset and 0 to 255 is valid, and decide
 * whether each button is enabled. The write hex and text boxes mirror each other, and each handler
 * detaches the other's handler while it writes.
 */
using ZensaLix;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ReaderControl2
{
	public class WRForm : Form
	{
		/// <summary>
		/// First block to read. It starts at 0 to match the Startblock box's initial "0", and
		/// Startblock_TextChanged keeps it at -1 or 0 to 255.
		/// </summary>
		internal int _StartblockRead;

		/// <summary>
		/// Block count to read. It starts at 1 to match the NumberBlocks box's initial "1". When
		/// valid it is 1 to 255, otherwise -1.
		/// </summary>
		internal int _NumberBlocksRead = 1;

		internal int _StartBlockWrite;

		/// <summary>
		/// Starts at -1, so the lock button stays disabled until a block number is typed.
		/// </summary>
		internal int _LockBlockNumber = -1;

		/// <summary>
		/// The tag's RFIDTagType and TagID are used to build the RfidTag passed to the reader for
		/// every read, write and lock.
		/// </summary>
		internal localRFIDTag _WRFormtag;

		private IContainer components;

		private GroupBox groupBox1;

		private GroupBox groupBox2;

		private GroupBox groupBox3;

		private Button ReadData;

		private Label label2;

		private Label label1;

		private MaskedTextBox NumberBlocks;

		private MaskedTextBox Startblock;

		private TextBox textBox_ReadHex;

		private Label label3;

		private Label SuccessWrite;

		private Button WriteButton;

		private MaskedTextBox WriteStartBlock;

		private TextBox textBox_WriteHex;

		private Label label5;

		private Label label4;

		private Button LockButton;

		private Label label6;

		private Label label7;

		private Label TagID;

		private Label Antenna;

		private Label TagType;

		private Button bt_Close;

		private Label lb_Read_Success;

		private Label label9;

		private Label label8;

		private TextBox textBox_ReadASCII;

		private TextBox textBox_WriteASCII;

		private Label label10;

		private Label label11;

		private TextBox textBox_LockBlockNumber;

		public WRForm()
		{
			InitializeComponent();
			// Copies the selected tag's fields into this form, so the form keeps working on the
			// same tag while it is open.
			_WRFormtag = default(localRFIDTag);
			_WRFormtag.Antenna = ReaderControl2._selectedTag.Antenna;
			_WRFormtag.ReadCount = ReaderControl2._selectedTag.ReadCount;
			_WRFormtag.TagID = ReaderControl2._selectedTag.TagID;
			_WRFormtag.RFIDTagType = ReaderControl2._selectedTag.RFIDTagType;
			_WRFormtag.Time = ReaderControl2._selectedTag.Time;
			// The designer texts are "Success", so they are cleared here. Write and lock stay off
			// until their inputs pass the handlers' checks.
			SuccessWrite.Text = "";
			lb_Read_Success.Text = "";
			label7.Text = "";
			ReadData.Enabled = true;
			WriteButton.Enabled = false;
			LockButton.Enabled = false;
			// Appends to the designer prefixes, such as "Tag ID: ".
			TagID.Text += _WRFormtag.TagID;
			Antenna.Text += _WRFormtag.Antenna;
			TagType.Text += _WRFormtag.RFIDTagType;
			// Throws if the Antenna string is not an integer or the reader fails. The form then
			// fails while it is being constructed, before it subscribes to the reader.
			ReaderControl2._Reader.AntennaSelected(int.Parse(_WRFormtag.Antenna));
			// These subscriptions are removed in WRForm_FormClosing. Otherwise the reader would
			// keep calling handlers on a closed form.
			ReaderControl2._Reader.ReadBlockEvent += _Reader_ReadBlockEvent;
			ReaderControl2._Reader.ReadBlockCompletedEvent += _Reader_ReadBlockCompletedEvent;
		}

		/// <summary>
		/// Re-enables the read button that ReadData_Click disabled, so a new read cannot start
		/// until the reader reports the previous one finished.
		/// </summary>
		private void _Reader_ReadBlockCompletedEvent(object sender, EventArgs e)
		{
			ReadData.Enabled = true;
		}

		private void _Reader_ReadBlockEvent(object sender, EventArgs e)
		{
			// Each event brings one block's hex, which is appended, and the whole text is decoded
			// again. If the accumulated text has an odd length, its final character is left out of
			// the text view.
			textBox_ReadHex.Text += ReaderControl2._Reader.FetchNextBlock();
			byte[] bytes = new byte[textBox_ReadHex.Text.Length / 2];
			for (int i = 0; i < textBox_ReadHex.Text.Length / 2; i++)
			{
				bytes[i] = byte.Parse(textBox_ReadHex.Text.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
			}
			// Bytes that are not valid UTF-8 show up as replacement characters in the text view.
			textBox_ReadASCII.Text = Encoding.UTF8.GetString(bytes);
		}

		private void WRForm_Load(object sender, EventArgs e)
		{
		}

		private void Startblock_TextChanged(object sender, EventArgs e)
		{
			// A failed TryParse writes 0 into the field before it is reset to -1. An empty box
			// leaves the previous value in place. Accepted start blocks are 0 to 255, and -1 means
			// none.
			if (Startblock.Text != "" && !int.TryParse(Startblock.Text, out _StartblockRead))
			{
				Startblock.Text = "";
				_StartblockRead = -1;
			}
			if (_StartblockRead < 0)
			{
				_StartblockRead = -1;
				Startblock.Text = "";
			}
			// The "000" mask allows up to three digits, so a value such as 300 gets here. It is
			// then cleared and the read button is disabled.
			if (_StartblockRead > 255)
			{
				_StartblockRead = -1;
				Startblock.Text = "";
			}
			if (_StartblockRead >= 0 && _NumberBlocksRead > 0)
			{
				ReadData.Enabled = true;
				return;
			}
			ReadData.Enabled = false;
		}

		private void NumberBlocks_TextChanged(object sender, EventArgs e)
		{
			if (NumberBlocks.Text != "" && !int.TryParse(NumberBlocks.Text, out _NumberBlocksRead))
			{
				NumberBlocks.Text = "";
				_NumberBlocksRead = -1;
			}
			// At least one block must be read, so 0 is cleared here as well as negative values.
			// Accepted range is 1 to 255.
			if (_NumberBlocksRead < 1)
			{
				_NumberBlocksRead = -1;
				NumberBlocks.Text = "";
			}
			if (_NumberBlocksRead > 255)
			{
				_NumberBlocksRead = -1;
				NumberBlocks.Text = "";
			}
			// Both read fields are checked here and in Startblock_TextChanged, so editing either
			// box re-evaluates the button.
			if (_StartblockRead >= 0 && _NumberBlocksRead > 0)
			{
				ReadData.Enabled = true;
				return;
			}
			ReadData.Enabled = false;
		}

		private void ReadData_Click(object sender, EventArgs e)
		{
			// Turned back on by _Reader_ReadBlockCompletedEvent, or by editing either number box.
			ReadData.Enabled = false;
			// Enum.Parse throws if the stored type string does not name a TagType member.
			RfidTag rfidTag = new RfidTag((TagType)Enum.Parse(typeof(TagType), _WRFormtag.RFIDTagType));
			rfidTag.TagId = _WRFormtag.TagID;
			// Cleared first because _Reader_ReadBlockEvent appends to the hex text rather than
			// replacing it.
			textBox_ReadHex.Text = "";
			textBox_ReadASCII.Text = "";
			try
			{
				try
				{
					// "Success" only means the call returned. The block data itself arrives
					// through ReadBlockEvent.
					ReaderControl2._Reader.ReadDataFromTag(rfidTag, _StartblockRead, _NumberBlocksRead);
					lb_Read_Success.Text = "Success";
					lb_Read_Success.BackColor = Color.Green;
				}
				catch (InvalidOperationException)
				{
					lb_Read_Success.Text = "Failed";
					lb_Read_Success.BackColor = Color.Red;
				}
			}
			catch (ObjectDisposedException)
			{
				MessageBox.Show("Connection to Reader lost");
				// Clearing the shared connection flag and closing the form also runs
				// WRForm_FormClosing, which unsubscribes from the reader.
				ReaderControl2.isconnected = false;
				Close();
			}
		}

		private void WriteStartBlock_TextChanged(object sender, EventArgs e)
		{
			if (WriteStartBlock.Text != "" && !int.TryParse(WriteStartBlock.Text, out _StartBlockWrite))
			{
				WriteStartBlock.Text = "";
				_StartBlockWrite = -1;
			}
			if (_StartBlockWrite < 0)
			{
				_StartBlockWrite = -1;
				WriteStartBlock.Text = "";
			}
			if (_StartBlockWrite > 255)
			{
				_StartBlockWrite = -1;
				WriteStartBlock.Text = "";
			}
			// Writing also requires some hex data, so the button state depends on textBox_WriteHex
			// as well as the start block.
			if (_StartBlockWrite >= 0 && textBox_WriteHex.Text.Length > 0)
			{
				WriteButton.Enabled = true;
				return;
			}
			WriteButton.Enabled = false;
		}

		private void WriteButton_Click(object sender, EventArgs e)
		{
			// The previous result is hidden until this write reports a new outcome.
			SuccessWrite.Visible = false;
			RfidTag rfidTag = new RfidTag((TagType)Enum.Parse(typeof(TagType), _WRFormtag.RFIDTagType));
			rfidTag.TagId = _WRFormtag.TagID;
			// An odd trailing hex digit is dropped. For example, "ABC" sends one byte, 0xAB.
			byte[] bytes = new byte[textBox_WriteHex.Text.Length / 2];
			// The hex text has normally been cleaned by WriteData_TextChanged, which drops pairs
			// that are not hex.
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = byte.Parse(textBox_WriteHex.Text.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
			}
			try
			{
				ReaderControl2._Reader.WriteDataOnTag(rfidTag, _StartBlockWrite, bytes);
				SuccessWrite.Text = "Success";
				SuccessWrite.BackColor = Color.Green;
				SuccessWrite.Visible = true;
			}
			catch (ObjectDisposedException)
			{
				MessageBox.Show("Connection to Reader lost");
				ReaderControl2.isconnected = false;
				Close();
			}
			catch
			{
				SuccessWrite.Text = "Failed";
				SuccessWrite.BackColor = Color.Red;
				SuccessWrite.Visible = true;
			}
		}

		/// <summary>
		/// The lock box is a plain TextBox with no mask, so any text reaches this handler. For
		/// example, "abc" fails to parse, is cleared, and disables the button.
		/// </summary>
		private void LockBlockNumber_TextChanged(object sender, EventArgs e)
		{
			if (textBox_LockBlockNumber.Text != "" && !int.TryParse(textBox_LockBlockNumber.Text, out _LockBlockNumber))
			{
				textBox_LockBlockNumber.Text = "";
				_LockBlockNumber = -1;
			}
			if (_LockBlockNumber < 0)
			{
				textBox_LockBlockNumber.Text = "";
				_LockBlockNumber = -1;
			}
			if (_LockBlockNumber > 255)
			{
				textBox_LockBlockNumber.Text = "";
				_LockBlockNumber = -1;
			}
			if (_LockBlockNumber >= 0)
			{
				LockButton.Enabled = true;
				return;
			}
			LockButton.Enabled = false;
		}

		/// <summary>
		/// Locking is not tied to a previous read or write. It uses only _LockBlockNumber and the
		/// copied tag, with the same error handling as writing.
		/// </summary>
		private void LockButton_Click(object sender, EventArgs e)
		{
			RfidTag rfidTag = new RfidTag((TagType)Enum.Parse(typeof(TagType), _WRFormtag.RFIDTagType));
			rfidTag.TagId = _WRFormtag.TagID;
			try
			{
				ReaderControl2._Reader.LockTagBlock(_LockBlockNumber, rfidTag);
				label7.BackColor = Color.Green;
				label7.Text = "Success";
			}
			catch (ObjectDisposedException)
			{
				MessageBox.Show("Connection to Reader lost");
				ReaderControl2.isconnected = false;
				Close();
			}
			catch
			{
				label7.Text = "Failed";
				label7.BackColor = Color.Red;
			}
		}

		private void WriteData_TextChanged(object sender, EventArgs e)
		{
			// Only even-length text is processed. Odd lengths are left alone while the user is
			// still typing the second digit of a pair.
			if (textBox_WriteHex.Text.Length / 2 == (textBox_WriteHex.Text.Length + 1) / 2 && textBox_WriteHex.Text.Length > 0)
			{
				// The length test holds only for even counts. For example, a length of 4 gives 2
				// and 2, while a length of 3 gives 1 and 2.
				string hex = textBox_WriteHex.Text;
				// Walking backwards keeps the offsets of the pairs not yet checked valid after a
				// pair is removed. For example, "41ZZ42" becomes "4142".
				for (int i = hex.Length / 2 - 1; i >= 0; i--)
				{
					try
					{
						byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
					}
					catch
					{
						hex = hex.Remove(i * 2, 2);
					}
				}
				if (hex != textBox_WriteHex.Text)
				{
					// Assigning Text raises this handler again. On that pass nothing is removed,
					// so the recursion stops.
					textBox_WriteHex.Text = hex;
				}
				// Re-parsed from the box itself, which now contains only valid pairs.
				byte[] bytes = new byte[textBox_WriteHex.Text.Length / 2];
				for (int j = 0; j < textBox_WriteHex.Text.Length / 2; j++)
				{
					bytes[j] = byte.Parse(textBox_WriteHex.Text.Substring(j * 2, 2), System.Globalization.NumberStyles.HexNumber);
				}
				// Detached so that updating the text view does not re-encode into hex and
				// overwrite what the user typed.
				textBox_WriteASCII.TextChanged -= textBox_WriteASCII_TextChanged;
				textBox_WriteASCII.Text = Encoding.UTF8.GetString(bytes);
				textBox_WriteASCII.TextChanged += textBox_WriteASCII_TextChanged;
				// Mirrors WriteStartBlock_TextChanged: writing needs both hex data and a valid
				// start block.
				if (textBox_WriteHex.Text != "" && _StartBlockWrite >= 0)
				{
					WriteButton.Enabled = true;
					return;
				}
				WriteButton.Enabled = false;
			}
		}

		private void bt_Close_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Also runs when Close is called from the lost-connection catches.
		/// </summary>
		private void WRForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			ReaderControl2._Reader.ReadBlockEvent -= _Reader_ReadBlockEvent;
			ReaderControl2._Reader.ReadBlockCompletedEvent -= _Reader_ReadBlockCompletedEvent;
		}

		private void textBox_WriteASCII_TextChanged(object sender, EventArgs e)
		{
			if (textBox_WriteASCII.Text.Length > 0)
			{
				// Encoded with ASCII but decoded with UTF-8 in the hex handler. For example, "A"
				// becomes "41".
				byte[] bytes = Encoding.ASCII.GetBytes(textBox_WriteASCII.Text);
				// Detached so that rebuilding the hex does not re-run the hex validation and
				// trigger another update of the text view.
				textBox_WriteHex.TextChanged -= WriteData_TextChanged;
				textBox_WriteHex.Text = "";
				for (int i = 0; i < bytes.Length; i++)
				{
					// Each byte becomes two uppercase hex digits. For example, "Hi" becomes
					// "4869". Characters that are not ASCII are encoded as '?' (3F).
					textBox_WriteHex.Text += bytes[i].ToString("X2");
				}
				textBox_WriteHex.TextChanged += WriteData_TextChanged;
				if (_StartBlockWrite >= 0)
				{
					WriteButton.Enabled = true;
					return;
				}
			}
			else
			{
				textBox_WriteHex.TextChanged -= WriteData_TextChanged;
				textBox_WriteHex.Text = "";
				textBox_WriteHex.TextChanged += WriteData_TextChanged;
			}
		}

		/// <summary>
		/// When disposing, releases the components container, then lets the base Form dispose the
		/// controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the read, write and lock group boxes, the tag labels and the Close button, and
		/// wires every handler. The constructor calls it first because it fills the labels created
		/// here. Each number box is subscribed to TextChanged only after its initial text is set,
		/// so those handlers do not run during setup. The read boxes are disabled and read-only,
		/// and only _Reader_ReadBlockEvent fills them.
		/// </summary>
		private void InitializeComponent() 
		{
			groupBox1 = new GroupBox();
			label9 = new Label();
			label8 = new Label();
			textBox_ReadASCII = new TextBox();
			lb_Read_Success = new Label();
			NumberBlocks = new MaskedTextBox();
			Startblock = new MaskedTextBox();
			textBox_ReadHex = new TextBox();
			label3 = new Label();
			ReadData = new Button();
			label2 = new Label();
			label1 = new Label();
			groupBox2 = new GroupBox();
			textBox_WriteASCII = new TextBox();
			label10 = new Label();
			SuccessWrite = new Label();
			label11 = new Label();
			WriteButton = new Button();
			WriteStartBlock = new MaskedTextBox();
			textBox_WriteHex = new TextBox();
			label5 = new Label();
			label4 = new Label();
			groupBox3 = new GroupBox();
			textBox_LockBlockNumber = new TextBox();
			label7 = new Label();
			LockButton = new Button();
			label6 = new Label();
			TagID = new Label();
			Antenna = new Label();
			TagType = new Label();
			bt_Close = new Button();
			groupBox1.SuspendLayout();
			groupBox2.SuspendLayout();
			groupBox3.SuspendLayout();
			SuspendLayout();
			groupBox1.Controls.Add(label9);
			groupBox1.Controls.Add(label8);
			groupBox1.Controls.Add(textBox_ReadASCII);
			groupBox1.Controls.Add(lb_Read_Success);
			groupBox1.Controls.Add(NumberBlocks);
			groupBox1.Controls.Add(Startblock);
			groupBox1.Controls.Add(textBox_ReadHex);
			groupBox1.Controls.Add(label3);
			groupBox1.Controls.Add(ReadData);
			groupBox1.Controls.Add(label2);
			groupBox1.Controls.Add(label1);
			groupBox1.Location = new Point(12, 43);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(492, 138);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			groupBox1.Text = "Read Tag Data";
			label9.AutoSize = true;
			label9.Location = new Point(184, 115);
			label9.Name = "label9";
			label9.Size = new Size(70, 13);
			label9.TabIndex = 11;
			label9.Text = "ASCII coded:";
			label8.AutoSize = true;
			label8.Location = new Point(190, 86);
			label8.Name = "label8";
			label8.Size = new Size(62, 13);
			label8.TabIndex = 10;
			label8.Text = "Hex coded:";
			textBox_ReadASCII.BackColor = SystemColors.Window;
			textBox_ReadASCII.Enabled = false;
			textBox_ReadASCII.Location = new Point(254, 112);
			textBox_ReadASCII.Name = "textBox_ReadASCII";
			textBox_ReadASCII.ReadOnly = true;
			textBox_ReadASCII.Size = new Size(228, 20);
			textBox_ReadASCII.TabIndex = 9;
			lb_Read_Success.Location = new Point(366, 19);
			lb_Read_Success.Name = "lb_Read_Success";
			lb_Read_Success.Size = new Size(122, 30);
			lb_Read_Success.TabIndex = 8;
			lb_Read_Success.Text = "Success";
			lb_Read_Success.TextAlign = ContentAlignment.MiddleCenter;
			NumberBlocks.Location = new Point(26, 91);
			NumberBlocks.Mask = "000";
			NumberBlocks.Name = "NumberBlocks";
			NumberBlocks.PromptChar = ' ';
			NumberBlocks.Size = new Size(47, 20);
			NumberBlocks.TabIndex = 7;
			NumberBlocks.Text = "1";
			NumberBlocks.TextChanged += NumberBlocks_TextChanged;
			Startblock.Location = new Point(25, 42);
			Startblock.Mask = "000";
			Startblock.Name = "Startblock";
			Startblock.PromptChar = ' ';
			Startblock.Size = new Size(49, 20);
			Startblock.TabIndex = 6;
			Startblock.Text = "0";
			Startblock.TextChanged += Startblock_TextChanged;
			textBox_ReadHex.BackColor = SystemColors.Window;
			textBox_ReadHex.Enabled = false;
			textBox_ReadHex.Location = new Point(254, 83);
			textBox_ReadHex.Name = "textBox_ReadHex";
			textBox_ReadHex.ReadOnly = true;
			textBox_ReadHex.Size = new Size(228, 20);
			textBox_ReadHex.TabIndex = 4;
			label3.AutoSize = true;
			label3.Location = new Point(209, 63);
			label3.Name = "label3";
			label3.Size = new Size(62, 13);
			label3.TabIndex = 3;
			label3.Text = "Data Read:";
			ReadData.Location = new Point(212, 19);
			ReadData.Name = "ReadData";
			ReadData.Size = new Size(148, 27);
			ReadData.TabIndex = 2;
			ReadData.Text = "Read Tag Data";
			ReadData.UseVisualStyleBackColor = true;
			ReadData.Click += ReadData_Click;
			label2.AutoSize = true;
			label2.Location = new Point(22, 71);
			label2.Name = "label2";
			label2.Size = new Size(135, 13);
			label2.TabIndex = 1;
			label2.Text = "Number of Blocks to Read:";
			label1.AutoSize = true;
			label1.Location = new Point(22, 26);
			label1.Name = "label1";
			label1.Size = new Size(100, 13);
			label1.TabIndex = 0;
			label1.Text = "First Block to Read:";
			groupBox2.Controls.Add(textBox_WriteASCII);
			groupBox2.Controls.Add(label10);
			groupBox2.Controls.Add(SuccessWrite);
			groupBox2.Controls.Add(label11);
			groupBox2.Controls.Add(WriteButton);
			groupBox2.Controls.Add(WriteStartBlock);
			groupBox2.Controls.Add(textBox_WriteHex);
			groupBox2.Controls.Add(label5);
			groupBox2.Controls.Add(label4);
			groupBox2.Location = new Point(12, 196);
			groupBox2.Name = "groupBox2";
			groupBox2.Size = new Size(491, 170);
			groupBox2.TabIndex = 1;
			groupBox2.TabStop = false;
			groupBox2.Text = "Write Tag Data";
			textBox_WriteASCII.Location = new Point(98, 131);
			textBox_WriteASCII.Name = "textBox_WriteASCII";
			textBox_WriteASCII.Size = new Size(173, 20);
			textBox_WriteASCII.TabIndex = 14;
			textBox_WriteASCII.TextChanged += textBox_WriteASCII_TextChanged;
			label10.AutoSize = true;
			label10.Location = new Point(28, 134);
			label10.Name = "label10";
			label10.Size = new Size(70, 13);
			label10.TabIndex = 13;
			label10.Text = "ASCII coded:";
			SuccessWrite.Location = new Point(298, 96);
			SuccessWrite.Name = "SuccessWrite";
			SuccessWrite.Size = new Size(122, 30);
			SuccessWrite.TabIndex = 12;
			SuccessWrite.Text = "Success";
			SuccessWrite.TextAlign = ContentAlignment.MiddleCenter;
			label11.AutoSize = true;
			label11.Location = new Point(34, 105);
			label11.Name = "label11";
			label11.Size = new Size(62, 13);
			label11.TabIndex = 12;
			label11.Text = "Hex coded:";
			WriteButton.Location = new Point(256, 40);
			WriteButton.Name = "WriteButton";
			WriteButton.Size = new Size(148, 24);
			WriteButton.TabIndex = 11;
			WriteButton.Text = "Write Data to Tag";
			WriteButton.UseVisualStyleBackColor = true;
			WriteButton.Click += WriteButton_Click;
			WriteStartBlock.Location = new Point(26, 45);
			WriteStartBlock.Mask = "000";
			WriteStartBlock.Name = "WriteStartBlock";
			WriteStartBlock.PromptChar = ' ';
			WriteStartBlock.Size = new Size(49, 20);
			WriteStartBlock.TabIndex = 8;
			WriteStartBlock.Text = "0";
			WriteStartBlock.TextChanged += WriteStartBlock_TextChanged;
			textBox_WriteHex.Location = new Point(98, 102);
			textBox_WriteHex.Name = "textBox_WriteHex";
			textBox_WriteHex.Size = new Size(173, 20);
			textBox_WriteHex.TabIndex = 10;
			textBox_WriteHex.TextChanged += WriteData_TextChanged;
			label5.AutoSize = true;
			label5.Location = new Point(23, 75);
			label5.Name = "label5";
			label5.Size = new Size(73, 13);
			label5.TabIndex = 9;
			label5.Text = "Data to Write:";
			label4.AutoSize = true;
			label4.Location = new Point(23, 29);
			label4.Name = "label4";
			label4.Size = new Size(99, 13);
			label4.TabIndex = 8;
			label4.Text = "First Block to Write:";
			groupBox3.Controls.Add(textBox_LockBlockNumber);
			groupBox3.Controls.Add(label7);
			groupBox3.Controls.Add(LockButton);
			groupBox3.Controls.Add(label6);
			groupBox3.Location = new Point(13, 372);
			groupBox3.Name = "groupBox3";
			groupBox3.Size = new Size(390, 78);
			groupBox3.TabIndex = 2;
			groupBox3.TabStop = false;
			groupBox3.Text = "Lock Tag Block";
			textBox_LockBlockNumber.Location = new Point(30, 44);
			textBox_LockBlockNumber.Name = "textBox_LockBlockNumber";
			textBox_LockBlockNumber.Size = new Size(64, 20);
			textBox_LockBlockNumber.TabIndex = 14;
			textBox_LockBlockNumber.TextChanged += LockBlockNumber_TextChanged;
			label7.Location = new Point(252, 37);
			label7.Name = "label7";
			label7.Size = new Size(122, 30);
			label7.TabIndex = 13;
			label7.Text = "Success";
			label7.TextAlign = ContentAlignment.MiddleCenter;
			LockButton.Location = new Point(140, 41);
			LockButton.Name = "LockButton";
			LockButton.Size = new Size(104, 22);
			LockButton.TabIndex = 2;
			LockButton.Text = "Lock Tag Block";
			LockButton.UseVisualStyleBackColor = true;
			LockButton.Click += LockButton_Click;
			label6.AutoSize = true;
			label6.Location = new Point(22, 27);
			label6.Name = "label6";
			label6.Size = new Size(103, 13);
			label6.TabIndex = 0;
			label6.Text = "Block to be Locked:";
			TagID.AutoSize = true;
			TagID.Location = new Point(24, 14);
			TagID.Name = "TagID";
			TagID.Size = new Size(46, 13);
			TagID.TabIndex = 3;
			TagID.Text = "Tag ID: ";
			Antenna.AutoSize = true;
			Antenna.Location = new Point(221, 14);
			Antenna.Name = "Antenna";
			Antenna.Size = new Size(53, 13);
			Antenna.TabIndex = 4;
			Antenna.Text = "Antenna: ";
			TagType.AutoSize = true;
			TagType.Location = new Point(348, 14);
			TagType.Name = "TagType";
			TagType.Size = new Size(59, 13);
			TagType.TabIndex = 5;
			TagType.Text = "Tag Type: ";
			bt_Close.Location = new Point(408, 396);
			bt_Close.Margin = new Padding(2);
			bt_Close.Name = "bt_Close";
			bt_Close.Size = new Size(95, 37);
			bt_Close.TabIndex = 6;
			bt_Close.Text = "Close";
			bt_Close.UseVisualStyleBackColor = true;
			bt_Close.Click += bt_Close_Click;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(518, 466);
			Controls.Add(bt_Close);
			Controls.Add(TagType);
			Controls.Add(Antenna);
			Controls.Add(TagID);
			Controls.Add(groupBox3);
			Controls.Add(groupBox2);
			Controls.Add(groupBox1);
			Name = "WRForm";
			Text = "Write/Read Tag Data";
			Load += WRForm_Load;
			FormClosing += WRForm_FormClosing;
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			groupBox2.ResumeLayout(false);
			groupBox2.PerformLayout();
			groupBox3.ResumeLayout(false);
			groupBox3.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
