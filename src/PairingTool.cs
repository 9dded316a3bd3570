/*
 * Commissions up to four meters over a USB serial link. LoadConfigFile parses an XML file into
 * ReadMbusParams and ReadDisplayParams and enables the Commission button only when every field is
 * valid. btn_KeyFile_Click can add decrypted key files that supply a key for each meter serial.
 * btn_Commission_Click validates the serials and PIN, sets CommState to CLOCK_SYNC and starts a
 * System.Timers timer. sendCommissioning then sends one text command per state, and it runs again
 * on every 300 ms tick. CommissioningCallback advances CommState when a reply echoes the PIN,
 * CommissionRetryHandler forces FAILURE when retries run out, and WndProc keeps the device list
 * current as hardware comes and goes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Xml;

namespace Configurator
{
    public partial class PairingTool : Form
    {
        /// <summary>
        /// Holds the window-message number that WndProc compares against to detect hardware
        /// changes.
        /// </summary>
        public enum WindowsNotifications
        {
            /// <summary>
            /// The DeviceChange event notifies a change in the device or the computer's hardware configuration.
            /// </summary>
            DeviceChange = 0x0219,
        }
        
        /// <summary>
        /// The numeric value of each member is used as an index into MessageColors, so the order
        /// here must match that array: Incoming blue, Outgoing green, Normal black, Error red.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// Messages received from meter
            /// </summary>
            Incoming,
            /// <summary>
            /// Messages sent to meter
            /// </summary>
            Outgoing,
            /// <summary>
            /// Messages from the system
            /// </summary>
            Normal,
            /// <summary>
            /// Red
            /// </summary>
            Error
        }

        /// <summary>
        /// sendCommissioning sends Convert.ToInt16 of this enum as two hex digits, so the declared
        /// order is the code sent to the device: Mode_S is 00 and Mode_C_915 is 05. Reordering or
        /// inserting members changes what gets sent.
        /// </summary>
        public enum MbusMode
        {
            Mode_S,
            Mode_SL,
            Mode_T,
            Mode_R,
            Mode_C,
            Mode_C_915
        }

        /// <summary>
        /// Sent as its ordinal in two hex digits, so Format_A goes out as 00 and Format_B as 01.
        /// </summary>
        public enum MbusFF
        {
            Format_A,
            Format_B
        }

        /// <summary>
        /// Filled by LoadConfigFile and read by the pairing steps of sendCommissioning.
        /// </summary>
        public struct MbusParams
        {
            public MbusMode Mode;
            public MbusFF FrameFormat;
            /// <summary>
            /// Holds the four lowercase hex digits produced by GetMfrCode, already in the byte
            /// order the pairing command expects.
            /// </summary>
            public string Manufacturer;
            /// <summary>
            /// Holds either 32 hex digits used for every meter, or the literal "UNDEFINED", which
            /// makes btn_Commission_Click look up a separate key for each serial in the loaded key
            /// files.
            /// </summary>
            public string AesKey;
        }

        /// <summary>
        /// Sent as its ordinal in the CONFIG command. The member also decides scaling in
        /// LoadConfigFile: KRN multiplies tariffs by 100 instead of 10000 and the budget by 10
        /// instead of 100, and only GBP subtracts standing charges from the budget.
        /// </summary>
        public enum DisplayCurr
        {
            GBP,
            USD,
            EUR,
            KRN
        }

        /// <summary>
        /// Sent as its ordinal, so DANISH is 01 and GERMAN is 02. The config file's "English",
        /// "German" and "Danish" strings map by name, not by this order.
        /// </summary>
        public enum DisplayLang
        {
            ENGLISH,
            DANISH,
            GERMAN,
        }

        /// <summary>
        /// Sent as its ordinal: COST is 00 and VOLUME is 01.
        /// </summary>
        public enum DisplayTargType
        {
            COST,
            VOLUME
        }

        /// <summary>
        /// Every numeric field is already scaled to the integer the device receives.
        /// sendCommissioning formats the UInt16 fields as four hex digits and Occupants as two.
        /// </summary>
        public struct DisplayParams
        {
            public DisplayCurr Currency;
            public DisplayLang Language;
            public DisplayTargType TargetType;
            /// <summary>
            /// The monthly budget after scaling. For GBP, one twelfth of the standing charges has
            /// already been subtracted.
            /// </summary>
            public UInt16 CostBudget;
            /// <summary>
            /// Validated to 1 through 6 when loaded.
            /// </summary>
            public byte Occupants;
            public DisplayBudgetType BudgetType;
            public UInt16 CustomBudgetVolume;
            /// <summary>
            /// Tariff multiplied by 10000 (by 100 for KRN). The 65535 limit means a GBP tariff can
            /// be at most 6.5535.
            /// </summary>
            public UInt16 WaterTariff;
            public UInt16 WasteTariff;
            /// <summary>
            /// An unscaled integer from the file. It feeds the GBP budget subtraction, and the
            /// CONFIG step zeroes it in place for any other currency.
            /// </summary>
            public UInt16 WaterSc;
            public UInt16 WasteSc;
        }

        /// <summary>
        /// Sent as its ordinal, from LOW as 00 to CUSTOM as 03.
        /// </summary>
        public enum DisplayBudgetType
        {
            LOW,
            AVERAGE,
            HIGH,
            CUSTOM
        }

        /// <summary>
        /// The order is load-bearing. States advance by adding 1, each pairing state's meter index
        /// is 6 minus its value (PAIR4 is 3, giving index 3; PAIR1 is 6, giving index 0), SUCCESS
        /// equals the progress bar maximum of 7, FAILURE at 8 turns the bar red, and StateText is
        /// indexed by these values.
        /// </summary>
        public enum CommissionState
        {
            IDLE,
            CLOCK_SYNC,
            CONFIG,
            PAIR4,
            PAIR3,
            PAIR2,
            PAIR1,
            SUCCESS,
            FAILURE
        }

        /// <summary>
        /// This is the timer interval in milliseconds between sends.
        /// </summary>
        const int CommissionRetryTimeout = 300;
        /// <summary>
        /// Extra timer ticks allowed before failure. CommissionRetryHandler post-decrements and
        /// fails when the old value is 0, so a count of 10 fails on the eleventh tick, about 3.3 s
        /// after start. The count is set once per run and is not reset when the state advances.
        /// </summary>
        const int CommissionRetryCount = 10;

        /// <summary>
        /// Serials in entry order, built by btn_Commission_Click from the boxes that are filled in,
        /// without gaps. Its length, from 1 to 4, decides which pairing states actually transmit.
        /// </summary>
        public string[] Meters;
        /// <summary>
        /// Parallel to Meters, so Keys[i] is the key for Meters[i]. It is filled only when the
        /// config's AES key is "UNDEFINED".
        /// </summary>
        public string[] Keys;

        /// <summary>
        /// Indexed by CommissionState, so it needs nine entries in enum order. It names the failed
        /// step in the failure message.
        /// </summary>
        public string[] StateText = {"Idle", "Clock Sync", "Display Config", "Meter 4 Pair", "Meter 3 Pair", 
                               "Meter 2 Pair", "Meter 1 Pair", "Success", "Failure"};

        /// <summary>
        /// The single serial interface used for device listing, connecting, sending and receiving.
        /// </summary>
        UsbCommunicationInterface comm = new UsbCommunicationInterface();
        /// <summary>
        /// Empty means not connected. The connect button, Commission and WndProc all branch on this
        /// rather than on the port itself.
        /// </summary>
        string connectedDeviceName = String.Empty;
        /// <summary>
        /// Counted down by CommissionRetryHandler. Only btn_Commission_Click sets it.
        /// </summary>
        private int CommissionRetriesRemaining = 0;
        /// <summary>
        /// Set by a matching header line and consumed by the next "Data: " line. The flag persists
        /// between callback invocations, so the header and the data can arrive in separate batches.
        /// </summary>
        private bool EpochReplyFound = false;

        /// <summary>
        /// Builds and shows a modal prompt with one text box. value supplies the initial text and
        /// receives the final text whichever button closed the dialog, so callers must check the
        /// returned result.
        /// </summary>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;
            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";

            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor |= AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            // Widens the dialog to fit the auto-sized label, never narrower than 300 pixels.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            // ShowDialog blocks until OK, Cancel, Enter or Escape closes the form. The text is
            // read before Dispose.
            DialogResult dialogResult = form.ShowDialog();
            value = textBox.Text;
            form.Dispose();
            return dialogResult;
        }

        /// <summary>
        /// Indexed by the numeric MessageType in SystemDisplayMessage.
        /// </summary>
        public Color[] MessageColors = {Color.Blue, Color.Green, Color.Black, Color.Red};
        
        /// <summary>
        /// Written by the UI thread when a run starts, by sendCommissioning when it skips absent
        /// meters, by the receive callback on success, and by the timer thread on failure.
        /// </summary>
        public CommissionState CommState = CommissionState.IDLE;
        /// <summary>
        /// Records which state was active when retries ran out, so the FAILURE branch can name it.
        /// </summary>
        public CommissionState FailState = CommissionState.IDLE;
        /// <summary>
        /// The receive thread advances CommState and the timer thread fails it, so both change it
        /// under this lock.
        /// </summary>
        private readonly object CommStateLock = new object();

        /// <summary>
        /// The Elapsed event runs on a thread-pool thread, which is why the display helpers marshal
        /// through Invoke.
        /// </summary>
        private System.Timers.Timer CommissionRetryTimer = new System.Timers.Timer();

        public MbusParams ReadMbusParams = new MbusParams();
        public DisplayParams ReadDisplayParams = new DisplayParams();

        /// <summary>
        /// Accumulates decrypted key-file contents across every load. GetMeterKey and the
        /// serial-box colouring search it.
        /// </summary>
        private List<Kamstrup.KsModules.KsKemFileDecrypter.KemFileContent> KemFileContent = new List<Kamstrup.KsModules.KsKemFileDecrypter.KemFileContent>();
        /// <summary>
        /// Full paths of files that decrypted successfully. btn_KeyFile_Click uses it to skip
        /// reloading the same file.
        /// </summary>
        private List<string> LoadedFileNames = new List<string>();

        /// <summary>
        /// Wires the retry handler once for the form's lifetime and fills the device list. The
        /// connect controls are enabled only when at least one device is listed.
        /// </summary>
        public PairingTool()
        {
            InitializeComponent();
            CommissionRetryTimer.Elapsed += new ElapsedEventHandler(CommissionRetryHandler);
            comm.SetDeviceNames(this.cbo_Devices);
            if (this.cbo_Devices.Items.Count > 0)
            {
                this.btn_Connect.Enabled = true;
                this.cbo_Devices.Enabled = true;
            }
        }

        /// <summary>
        /// Gets 4-character ASCII manufacturer code as hex string
        /// </summary>
        /// <param name="code">3-character ASCII manufacturer code</param>
        /// <returns>String of hex numbers</returns>
        private string GetMfrCode(string code)
        {
            // Packs three letters into a 15-bit value, five bits each, with A or a as 1 through Z
            // or z as 26. The first letter sits at bit 10, the second at bit 5 and the third at
            // bit 0. The low byte is emitted before the high byte. For example, "ABC" gives 1024 +
            // 64 + 3 = 0x0443, which is emitted as "4304". Any other length returns an empty
            // string.
            string mfr_bytes = String.Empty;
            Byte temp;
            Byte shifter = 10;
            int mfr_code = 0;

            if (code.Length == 3)
            {
                Byte[] mfr_letters = Encoding.ASCII.GetBytes(code);
                foreach (Byte letter in mfr_letters)
                {
                    temp = letter;
                    // Subtracting 'a' - 1 (96) maps 'a' to 1, so lower and upper case pack to the
                    // same value. Bytes that are not letters are shifted in unchanged, so callers
                    // check the input first.
                    if ((letter >= 'a') && (letter <= 'z'))
                        temp -= 'a' - 1;
                    if ((letter >= 'A') && (letter <= 'Z'))
                        temp -= 'A' - 1;
                    mfr_code |= (temp << shifter);
                    shifter -= 5;
                }
                // The low byte comes first: little-endian, lowercase hex.
                mfr_bytes += String.Format("{0:x2}", mfr_code & 0xFF);
                mfr_bytes += String.Format("{0:x2}", (mfr_code >> 8) & 0xFF);
            }

            return mfr_bytes;
        }

        private void btn_Connect_Click(object sender, EventArgs e)
        {
            if (connectedDeviceName == "")
            {
                // Opens the selected device and sends the single-character commands "T" and "O",
                // then flushes any pending input before the button switches to Disconnect.
                this.comm.Open((uint)this.cbo_Devices.SelectedIndex);
                connectedDeviceName = this.cbo_Devices.Text;
                this.comm.TransmitString("T");
                this.comm.TransmitString("O");
                this.comm.Flush();
                this.btn_Connect.Text = Configurator.Messages.Disconnect;
                this.cbo_Devices.Enabled = false;
            }
            else
            {
                // Disconnect path: the device list is refreshed before the port closes, and the
                // combo box is re-enabled so another device can be chosen.
                this.btn_Connect.Text = Configurator.Messages.Connect;
                connectedDeviceName = "";
                this.cbo_Devices.Enabled = true;
                this.comm.SetDeviceNames(this.cbo_Devices);
                this.comm.Close();
            }
        }

        private void btn_CfgFile_Click(object sender, EventArgs e)
        {
            // A cancelled dialog leaves FileName empty, so nothing is loaded.
            OpenFileDialog myDialog = new OpenFileDialog();
            myDialog.Filter = "XML Files|*.xml";
            myDialog.Title = Configurator.Messages.OpenCfgFile;
            // Opens in the "Configuration Files" folder under the application's startup path.
            myDialog.InitialDirectory = System.Windows.Forms.Application.StartupPath + @"\Configuration Files\";

            myDialog.ShowDialog();

            if (myDialog.FileName != "")
            {
                LoadConfigFile(myDialog.FileName);
            }
        }

        private void btn_Config_Edit_Click(object sender, EventArgs e)
        {
            // Settings is given the current path. A Settings whose DialogResult is already Abort
            // after construction is never shown. After OK the same file is reloaded, so the
            // parameter structs and the Commission button reflect the edits.
            Settings mySettings = new Settings(this.txt_CfgFile.Text);

            if (this.txt_CfgFile.Text != "")
            {
                if (mySettings.DialogResult != DialogResult.Abort)
                {
                    mySettings.ShowDialog();
                    if (mySettings.DialogResult == DialogResult.OK)
                    {
                        LoadConfigFile(this.txt_CfgFile.Text);
                    }
                }
            }
            else
            {
                // Editing needs a config file to be loaded first.
                MessageBox.Show(Configurator.Messages.NoCfgFile);
            }
        }

        private void LoadConfigFile(String filename)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlNode n;
            Boolean b_success = true;

            // Clears the log so that only this load's messages remain.
            this.rtb_Output.Clear();

            try
            {
                // Only XmlException is handled here. A parse error clears the path box, which also
                // makes Commission refuse to start.
                xmlDoc.Load(filename);
            }
            catch (XmlException x)
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlError, x.LineNumber, x.Message));
                this.txt_CfgFile.Text = "";
                return;
            }

            // The path is kept only after the XML parsed, even if field validation later fails.
            this.txt_CfgFile.Text = filename;

            // Each field is read independently. A missing or bad field logs an error and clears
            // b_success, but parsing continues, so one load reports every problem. Because XPath
            // selects text(), an empty element counts as missing.
            n = xmlDoc.SelectSingleNode("//Data/Meter_Parameters/M-Bus_Mode/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    case "Mode_S":
                        this.ReadMbusParams.Mode = MbusMode.Mode_S;
                        break;
                    case "Mode_SL":
                        this.ReadMbusParams.Mode = MbusMode.Mode_SL;
                        break;
                    case "Mode_T":
                        this.ReadMbusParams.Mode = MbusMode.Mode_T;
                        break;
                    case "Mode_R":
                        this.ReadMbusParams.Mode = MbusMode.Mode_R;
                        break;
                    case "Mode_C":
                        this.ReadMbusParams.Mode = MbusMode.Mode_C;
                        break;
                    case "Mode_C_915":
                        this.ReadMbusParams.Mode = MbusMode.Mode_C_915;
                        break;
                    // An unknown mode still sets Mode_T, but the load is marked failed, so
                    // Commission stays disabled.
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "M-Bus_Mode"));
                        b_success = false;
                        this.ReadMbusParams.Mode = MbusMode.Mode_T;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "M-Bus_Mode"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Meter_Parameters/M-Bus_Frame_Format/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    case "Format_A":
                        this.ReadMbusParams.FrameFormat = MbusFF.Format_A;
                        break;
                    case "Format_B":
                        this.ReadMbusParams.FrameFormat = MbusFF.Format_B;
                        break;
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "M-Bus_Frame_Format"));
                        b_success = false;
                        // An unknown frame format falls back to Format_A and marks the load
                        // failed.
                        this.ReadMbusParams.FrameFormat = MbusFF.Format_A;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "M-Bus_Frame_Format"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Meter_Parameters/M-Bus_Manufacturer_ID/text()");
            if (n != null)
            {
                // GetMfrCode packs letters only, and returns an empty string for any other length.
                if (System.Text.RegularExpressions.Regex.IsMatch(n.Value.Trim(), @"^[A-Za-z]{3}$"))
                {
                    this.ReadMbusParams.Manufacturer = GetMfrCode(n.Value.Trim());
                }
                else
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "M-Bus_Manufacturer_ID"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "M-Bus_Manufacturer_ID"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Meter_Parameters/M-Bus_AES_Key/text()");
            if (n != null)
            {
                // "UNDEFINED" switches to per-meter keys and enables the key-file controls. Any
                // other value disables them and must be exactly 32 hex digits, which is 16 key
                // bytes.
                if (n.Value.Trim() == "UNDEFINED")
                {
                    this.ReadMbusParams.AesKey = "UNDEFINED";
                    this.txt_KeyFile.Enabled = true;
                    this.btn_KeyFile.Enabled = true;
                }
                else 
                {
                    this.txt_KeyFile.Enabled = false;
                    this.btn_KeyFile.Enabled = false;
                    if (System.Text.RegularExpressions.Regex.IsMatch(n.Value.Trim(), @"^[0-9A-Fa-f]{32}$"))
                    {
                        this.ReadMbusParams.AesKey = n.Value.Trim();
                    }
                    else
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "M-Bus_AES_Key"));
                        b_success = false;
                    }
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "M-Bus_AES_Key"));
                b_success = false;
            }

            // Currency is read before the tariffs and the budget because their scaling depends on
            // it.
            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Currency/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    case "GBP":
                        this.ReadDisplayParams.Currency = DisplayCurr.GBP;
                        break;
                    case "USD":
                        this.ReadDisplayParams.Currency = DisplayCurr.USD;
                        break;
                    case "EUR":
                        this.ReadDisplayParams.Currency = DisplayCurr.EUR;
                        break;
                    case "KRN":
                        this.ReadDisplayParams.Currency = DisplayCurr.KRN;
                        break;
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Currency"));
                        b_success = false;
                        this.ReadDisplayParams.Currency = DisplayCurr.GBP;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Currency"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Language/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    // The language names in the file are case-sensitive and are matched by name,
                    // not by enum order.
                    case "English":
                        this.ReadDisplayParams.Language = DisplayLang.ENGLISH;
                        break;
                    case "German":
                        this.ReadDisplayParams.Language = DisplayLang.GERMAN;
                        break;
                    case "Danish":
                        this.ReadDisplayParams.Language = DisplayLang.DANISH;
                        break;
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Language"));
                        b_success = false;
                        this.ReadDisplayParams.Language = DisplayLang.ENGLISH;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Language"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Target_Type/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    case "Cost":
                        this.ReadDisplayParams.TargetType = DisplayTargType.COST;
                        break;
                    case "Volume":
                        this.ReadDisplayParams.TargetType = DisplayTargType.VOLUME;
                        break;
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Target_Type"));
                        b_success = false;
                        this.ReadDisplayParams.TargetType = DisplayTargType.VOLUME;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Target_Type"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Occupants/text()");
            if (n != null)
            {
                // Parsed with en-US rules. Anything outside 1 to 6, or anything that is not a
                // byte, is rejected.
                if (Byte.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out this.ReadDisplayParams.Occupants) == false ||
                    this.ReadDisplayParams.Occupants > 6 ||
                    this.ReadDisplayParams.Occupants < 1)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Occupants"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Occupants"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Budget_Type/text()");
            if (n != null)
            {
                switch (n.Value.Trim())
                {
                    case "LOW":
                        this.ReadDisplayParams.BudgetType = DisplayBudgetType.LOW;
                        break;
                    case "AVERAGE":
                        this.ReadDisplayParams.BudgetType = DisplayBudgetType.AVERAGE;
                        break;
                    case "HIGH":
                        this.ReadDisplayParams.BudgetType = DisplayBudgetType.HIGH;
                        break;
                    case "CUSTOM":
                        this.ReadDisplayParams.BudgetType = DisplayBudgetType.CUSTOM;
                        break;
                    default:
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Budget_Type"));
                        b_success = false;
                        this.ReadDisplayParams.BudgetType = DisplayBudgetType.AVERAGE;
                        break;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Budget_Type"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Custom_Budget_Value/text()");
            if (n != null)
            {
                // Stored unscaled. Anything that does not parse as 0 to 65535 is rejected.
                if (UInt16.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out this.ReadDisplayParams.CustomBudgetVolume) == false)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Custom_Budget_Value"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Custom_Budget_Value"));
                b_success = false;
            }

            // Shared by the two tariff fields and the monthly budget. Each block resets it before
            // parsing.
            Decimal temp;
            Boolean dec_success;

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Water_Tariff/text()");
            if (n != null)
            {
                temp = 0;
                dec_success = (Decimal.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out temp));
                if (dec_success)
                {
                    // translate cost values to integer pence
                    if (this.ReadDisplayParams.Currency != DisplayCurr.KRN)
                        temp *= 10000;
                    else
                        temp *= 100;
                    // The range is checked before the cast because converting an out-of-range
                    // decimal to UInt16 throws OverflowException.
                    if ((temp > UInt16.MaxValue) || (temp < 0))
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlTrunc, "Water_Tariff", temp.ToString()));
                        dec_success = false;
                    }
                    else
                    this.ReadDisplayParams.WaterTariff = (UInt16)temp;
                }
                // An out-of-range value reaches here too, so it logs both the truncation message
                // and the general field error.
                if (!dec_success)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Water_Tariff"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Water_Tariff"));
                b_success = false;
            }

            // Same parsing, scaling and range rule as Water_Tariff.
            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Waste_Tariff/text()");
            if (n != null)
            {
                temp = 0;
                dec_success = (Decimal.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out temp));
                if (dec_success)
                {
                    // translate cost values to integer pence
                    if (this.ReadDisplayParams.Currency != DisplayCurr.KRN)
                        temp *= 10000;
                    else
                        temp *= 100;
                    if ((temp > UInt16.MaxValue) || (temp < 0))
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlTrunc, "Waste_Tariff", temp.ToString()));
                        dec_success = false;
                    }
                    else
                    this.ReadDisplayParams.WasteTariff = (UInt16)temp;
                }
                if (!dec_success)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Waste_Tariff"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Waste_Tariff"));
                b_success = false;
            }

            // The standing charges are whole numbers stored without scaling. They must be read
            // before Display_Monthly_Budget, which subtracts them for GBP.
            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Water_SC/text()");
            if (n != null)
            {
                if (UInt16.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out this.ReadDisplayParams.WaterSc) == false)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Water_SC"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Water_SC"));
                b_success = false;
            }

            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Waste_SC/text()");
            if (n != null)
            {
                if (UInt16.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out this.ReadDisplayParams.WasteSc) == false)
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Waste_SC"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Waste_SC"));
                b_success = false;
            }

            // GBP multiplies by 100 and subtracts (WaterSc + WasteSc) * 100 / 12 with integer
            // division. For example, a budget of 50.00 with charges of 120 and 60 gives 5000 -
            // 1500 = 3500. KRN multiplies by 10 and the other currencies by 100. The result must
            // fit in 0 to 65535.
            n = xmlDoc.SelectSingleNode("//Data/Display_Parameters/Display_Monthly_Budget/text()");
            if (n != null)
            {
                temp = 0;
                dec_success = (Decimal.TryParse(n.Value.Trim(), System.Globalization.NumberStyles.Any, 
                    System.Globalization.CultureInfo.GetCultureInfo("en-US"), out temp));
                if (dec_success)
                {
                    if (this.ReadDisplayParams.Currency == DisplayCurr.GBP)
                    {
                        temp *= 100;
                        if ((temp > UInt16.MaxValue) || (temp < 0))
                        {
                            this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlTrunc, "Display_Monthly_Budget", temp.ToString()));
                            b_success = false;
                        }
                        else if (temp < (UInt16)((this.ReadDisplayParams.WaterSc + this.ReadDisplayParams.WasteSc) * 100 / 12))
                        {
                            this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.BudgetError);
                            b_success = false;
                        }
                        else
                        {
                            temp -= (UInt16)((this.ReadDisplayParams.WaterSc + this.ReadDisplayParams.WasteSc) * 100 / 12);
                        }
                    }
                    else if (this.ReadDisplayParams.Currency == DisplayCurr.KRN)
                    {
                        temp *= 10;
                    }
                    else
                    {
                        temp *= 100;
                    }
                    if ((temp > UInt16.MaxValue) || (temp < 0))
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlTrunc, "Display_Monthly_Budget", temp.ToString()));
                        b_success = false;
                    }
                    else
                    {
                        this.ReadDisplayParams.CostBudget = (UInt16)temp;
                    }
                }
                else
                {
                    this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.CfgFileError, "Display_Monthly_Budget"));
                    b_success = false;
                }
            }
            else
            {
                this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.XmlMissingNode, "Display_Monthly_Budget"));
                b_success = false;
            }

            // Commission and the progress bar are enabled only when every field passed.
            if (b_success)
            {
                this.SystemDisplayMessage(MessageType.Outgoing, Configurator.Messages.CfgSuccess);
                this.btn_Commission.Enabled = true;
                this.prg_ProgressBar.Enabled = true;
            }
            else
            {
                this.btn_Commission.Enabled = false;
                this.prg_ProgressBar.Enabled = false;
            }
        }

        private void btn_KeyFile_Click(object sender, EventArgs e)
        {
            // Several key files can be chosen at once, and one password is used for all of them.
            OpenFileDialog myDialog = new OpenFileDialog();
            myDialog.Filter = "KEM Files|*.kem";
            myDialog.Title = "Open Key File";  // This is the title of the pop-up window
            myDialog.Multiselect = true;
            string password = String.Empty;

            myDialog.ShowDialog();

            // Cancelling leaves FileNames empty, and nothing happens.
            if (myDialog.FileNames.Length != 0)
            {
                // The box is cleared, then lists only the files in this selection that were not
                // loaded before.
                txt_KeyFile.Text = "";
                Kamstrup.KsModules.KsKemFileDecrypter.KemFileDecrypter kemDecrypter = new Kamstrup.KsModules.KsKemFileDecrypter.KemFileDecrypter();
                Kamstrup.KsModules.KsKemFileDecrypter.KemFileDecrypter.LogCallBack progress = new Kamstrup.KsModules.KsKemFileDecrypter.KemFileDecrypter.LogCallBack(LogProgress);
                int key_count = 0, file_count = 0;

                // Cancelling the password prompt abandons the whole selection.
                if (Configurator.PairingTool.InputBox(Configurator.Messages.KemEncryptedTitle, Configurator.Messages.KemEncrypted, ref password) == DialogResult.OK)
                {
                    Boolean b_loadedBefore;

                    foreach (string filename in myDialog.FileNames)
                    {
                        // A path already in LoadedFileNames is skipped.
                        b_loadedBefore = false;
                        foreach (string prevname in LoadedFileNames)
                    {
                            if (prevname == filename)
                            {
                                b_loadedBefore = true;
                            }
                        }
                        if (!b_loadedBefore)
                        {
                        // Shows only the last segment of the path after splitting on backslashes.
                        // It is appended before decryption, so a file that fails still appears in
                        // the list.
                        this.txt_KeyFile.Text += filename.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Last() + ";";
                        try
                        {
                                // The path is recorded only after decryption succeeds, so a failed
                                // file can be retried later. A failure logs the file name and
                                // moves on to the next file.
                                KemFileContent.Add(kemDecrypter.GetKemFileContent(password, filename, progress));
                                LoadedFileNames.Add(filename);
                            file_count++;
                        }
                        catch
                        {
                            this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.KemError,
                                filename.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Last()));
                        }
                    }
                    }

                    // key_count totals the meters in every file loaded so far, not only in this
                    // selection.
                    foreach (Kamstrup.KsModules.KsKemFileDecrypter.KemFileContent kem in KemFileContent)
                    {
                        key_count += kem.Meters.Count;
                    }

                    // Reports only when this selection added at least one file. The plural wording
                    // is used when the count is above 1.
                    if (file_count > 0)
                    {
                        this.SystemDisplayMessage(MessageType.Outgoing,
                            String.Format(Configurator.Messages.KemSuccess, file_count, file_count > 1 ? Configurator.Messages.KemSuccessArg1Plur : Configurator.Messages.KemSuccessArg1Sing,
                            key_count, key_count > 1 ? Configurator.Messages.KemSuccessArg3Plur : Configurator.Messages.KemSuccessArg3Sing));
                    }
                }
            }
        }

        /// <summary>
        /// Progress callback handed to the key-file decrypter. It only writes to the console.
        /// </summary>
        private void LogProgress(string textToLog)
        {
            Console.WriteLine(textToLog);
        }

        private string GetMeterKey(string serial)
        {
            // Searches every loaded file with an exact string match on the serial. A later match
            // overwrites an earlier one, so with duplicate serials the last-loaded file wins. An
            // unknown serial returns an empty string.
            string key = string.Empty;
            foreach (Kamstrup.KsModules.KsKemFileDecrypter.KemFileContent kem in KemFileContent)
            {
                foreach (Kamstrup.KsModules.KsKemFileDecrypter.KemMeter meter in kem.Meters)
                {
                    if (meter.SerialNumber == serial)
                    {
                        key = meter.EncryptionKeys.DataEncryptionKey;
                    }
                }
            }

            return key;
        }

        private void btn_Commission_Click(object sender, EventArgs e)
        {
            // Resets the bar, its colour and the log for a fresh run.
            this.prg_ProgressBar.Value = 0;
            this.prg_ProgressBar.ForeColor = System.Drawing.Color.Green;
            this.rtb_Output.Clear();

            // Resetting to IDLE first means an early return below leaves the state machine idle,
            // and a timer tick that arrives then sends nothing.
            CommState = CommissionState.IDLE;
            // Takes only the leading run of boxes that hold exactly eight characters. With boxes
            // 1, 2 and 4 filled, Meters holds only the first two serials.
            if ((this.txt_Serial4.TextLength == 8) && (this.txt_Serial3.TextLength == 8) && (this.txt_Serial2.TextLength == 8) && (this.txt_Serial1.TextLength == 8))
            {
                Meters = new string[4] { this.txt_Serial1.Text, this.txt_Serial2.Text, this.txt_Serial3.Text, this.txt_Serial4.Text };
            }
            else if ((this.txt_Serial3.TextLength == 8) && (this.txt_Serial2.TextLength == 8) && (this.txt_Serial1.TextLength == 8))
            {
                Meters = new string[3] { this.txt_Serial1.Text, this.txt_Serial2.Text, this.txt_Serial3.Text };
            }
            else if ((this.txt_Serial2.TextLength == 8) && (this.txt_Serial1.TextLength == 8))
            {
                Meters = new string[2] { this.txt_Serial1.Text, this.txt_Serial2.Text };
            }
            else if (this.txt_Serial1.TextLength == 8)
            {
                Meters = new string[1] { this.txt_Serial1.Text };
            }
            else
            {
                Meters = new string[0];
            }

            if (connectedDeviceName == "")
            {
                this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.NotConnected);
                return;
            }
            else if ((this.txt_CfgFile.TextLength == 0) || (this.txt_Serial1.TextLength != 8) || !Int16.TryParse(this.txt_Pin.Text, out _))
            {
                // Serial 1, a PIN that Convert.ToInt16 takes and a loaded config file are all
                // required.
                this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.InputsMissing);
                return;
            }
            else if (this.ReadMbusParams.AesKey == "UNDEFINED")
            {
                // Looks up a key for each meter. Any serial without a key aborts before anything
                // is sent.
                Keys = new string[Meters.Length];

                int i = 0;
                string temp;

                foreach (string serialnum in Meters)
                {
                    temp = GetMeterKey(serialnum);
                    if (temp == string.Empty)
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.MeterMissing, serialnum));
                        return;
                    }
                    else
                    {
                        Keys[i] = temp;
                        i++;
                    }
                }
            }

            if (Meters.Length > 0)
            {
                foreach (string meter in Meters)
                {
                    if (meter.Length != 8)
                    {
                        this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.MeterError);
                        return;
                    }
                    // Rejects a run when any serial appears twice. Count scans the whole array for
                    // each entry, which is trivial for four items.
                    if (Meters.Count(p => p == meter) > 1)
                    {
                        this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.MeterDuplicate);
                        return;
                    }
                }

                // The state is set before the timer starts, and the first command is sent at once
                // instead of waiting 300 ms for the first tick.
                this.CommState = CommissionState.CLOCK_SYNC;
                this.CommissionRetryTimer.Interval = CommissionRetryTimeout;
                this.CommissionRetryTimer.Enabled = true;
                this.CommissionRetriesRemaining = CommissionRetryCount;
                sendCommissioning();
            }
        }

        /// <summary>
        /// Builds and sends the command for the current CommState. It is called from the UI thread
        /// at start and from the timer thread on each tick, so the same state is simply resent
        /// until the reply callback advances it. Every command starts with "p ", a packed
        /// manufacturer code and a fixed twelve hex digits, followed by a state-specific payload.
        /// </summary>
        private void sendCommissioning()
        {
            String tx_str = String.Empty;
            // Points replies at CommissioningCallback and discards buffered input, so stale lines
            // are not mistaken for the reply to this send.
            comm.RxCallback = new UsbCommunicationInterface.CallbackFunction(CommissioningCallback);
            comm.Flush();

            // The state number is the progress value. SUCCESS (7) fills the bar, and FAILURE (8)
            // exceeds the maximum, so SystemProgressUpdate turns it red.
            this.SystemProgressUpdate((int)this.CommState);

            // p [Decrypt_Mfr] [Decrypt_S/N] A0 [Meter_S/N] 0000 [Meter_Mfr] [Enc_Key] [Mode] [Frame_Format] [Meter_Number] CheckH CheckL
            tx_str = "p ";
            // Packed through GetMfrCode, the same way as the config's manufacturer code.
            tx_str += GetMfrCode("GEO");
            tx_str += "555555555555";

            switch (this.CommState)
            {
                case CommissionState.IDLE:
                    return;

                // Local time goes out as two hex digits per field, with the day and month counted
                // from zero and a two-digit year. For example, hour 14 is sent as "0e" and day 1
                // as "00". A PIN of 1234 is sent as "04d2".
                case CommissionState.CLOCK_SYNC:
                    tx_str += "AA";
                    tx_str += String.Format("{0:x2}", DateTime.Now.Minute);               // Minute
                    tx_str += String.Format("{0:x2}", DateTime.Now.Hour);                 // Hour
                    tx_str += String.Format("{0:x2}", (DateTime.Now.Day - 1));            // Day
                    tx_str += String.Format("{0:x2}", (DateTime.Now.Month - 1));          // Month
                    tx_str += String.Format("{0:x2}", (DateTime.Now.Year % 100));         // Year
                    tx_str += String.Format("{0:x4}", Convert.ToInt16(this.txt_Pin.Text)); // Pin
                    break;

                // For any currency other than GBP, the standing charges are zeroed in
                // ReadDisplayParams itself, so they stay zero until the file is reloaded.
                case CommissionState.CONFIG:
                    if (this.ReadDisplayParams.Currency != DisplayCurr.GBP)
                    {
                        this.ReadDisplayParams.WaterSc = 0;
                        this.ReadDisplayParams.WasteSc = 0;
                    }
                    tx_str += "A3";
                    tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadDisplayParams.TargetType));  // Target Type
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.CostBudget);                   // Cost Budget
                    tx_str += String.Format("{0:x2}", this.ReadDisplayParams.Occupants);                    // Occupants
                    tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadDisplayParams.BudgetType));  // Budget Type
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.CustomBudgetVolume);           // Custom Budget
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.WaterTariff);                  // Water Tariff
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.WasteTariff);                  // Waste Tariff
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.WaterSc);                      // Water SC
                    tx_str += String.Format("{0:x4}", this.ReadDisplayParams.WasteSc);                      // Waste SC
                    tx_str += "0000";                                                                       // Cold SC
                    tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadDisplayParams.Currency));    // Currency
                    tx_str += "00";                                                                         // [pad]
                    tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadDisplayParams.Language));    // Language
                    tx_str += String.Format("{0:x4}", Convert.ToInt16(this.txt_Pin.Text));                  // Pin
                    break;

                case CommissionState.PAIR4:
                case CommissionState.PAIR3:
                case CommissionState.PAIR2:
                case CommissionState.PAIR1:
                    // States whose meter does not exist are skipped without sending. With two
                    // meters, PAIR4 (2 < 4) and PAIR3 (2 < 3) advance silently, and PAIR2 (2 < 2
                    // is false) sends Meters[1]. The next tick sends whichever state comes next.
                    if (Meters.Length < 7 - (int)this.CommState)
                    {
                        // Don't send command if meter doesn't exist
                        this.CommState = this.CommState + 1;
                        return;
                    }
                    else
                    {
                        tx_str += "A0";
                        // The serial is emitted in two-character pairs in reverse order, so
                        // "12345678" becomes "78563412".
                        tx_str += Meters[6 - (int)this.CommState].Substring(6, 2);
                        tx_str += Meters[6 - (int)this.CommState].Substring(4, 2);
                        tx_str += Meters[6 - (int)this.CommState].Substring(2, 2);
                        tx_str += Meters[6 - (int)this.CommState].Substring(0, 2);
                        tx_str += "0000";
                        tx_str += this.ReadMbusParams.Manufacturer;
                        // The loop walks the 32 hex digits backwards in pairs, so the last key
                        // byte goes first. The per-meter key from Keys is used when the config key
                        // is "UNDEFINED".
                        if (this.ReadMbusParams.AesKey != "")
                        {
                            for (int c = 30; c >= 0; c -= 2)
                            {
                                if (this.ReadMbusParams.AesKey == "UNDEFINED")
                                {
                                    tx_str += Keys[6 - (int)this.CommState].Substring(c, 2);
                                }
                                else
                                {
                                    tx_str += this.ReadMbusParams.AesKey.Substring(c, 2);
                                }
                            }
                        }
                        tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadMbusParams.Mode));
                        tx_str += String.Format("{0:x2}", Convert.ToInt16(this.ReadMbusParams.FrameFormat));
                        // The meter number runs from 0 for the first serial to 3 for the fourth.
                        tx_str += String.Format("{0:x2}", 6 - (int)this.CommState);
                        tx_str += String.Format("{0:x4}", Convert.ToInt16(this.txt_Pin.Text));
                        tx_str += "000000";
                    }
                    break;

                // Reached when the reply to PAIR1 advances the state. The count in the message is
                // the number of meters in the run.
                case CommissionState.SUCCESS:
                    this.SystemDisplayMessage(MessageType.Outgoing, String.Format(Configurator.Messages.PairSuccess, this.Meters.Length, (this.Meters.Length > 1) ? Configurator.Messages.PairSuccessArg1Plur : Configurator.Messages.PairSuccessArg1Sing));
                    CommissionRetryTimer.Enabled = false;
                    return;

                case CommissionState.FAILURE:
                default:
                    // Running out of retries during CLOCK_SYNC means the first step never got an
                    // answer, so a no-response message is shown. Any later step is named through
                    // StateText.
                    if (this.FailState == CommissionState.CLOCK_SYNC)
                    {
                        this.SystemDisplayMessage(MessageType.Error, Configurator.Messages.PairNoResponse);
                    }
                    else
                    {
                        this.SystemDisplayMessage(MessageType.Error, String.Format(Configurator.Messages.PairFail, this.StateText[(uint)this.FailState]));
                    }
                    CommissionRetryTimer.Enabled = false;
                    return;
            }

            comm.TransmitString(tx_str);
        }

        private void CommissioningCallback(String[] rx)
        {
            // Scans received lines for a header line matching a fixed pattern, followed by a
            // "Data: " line. The first two data tokens are read as hex bytes, high then low, and
            // compared with the PIN: a PIN of 1234 needs "04 d2". A match advances the state by
            // one, and the next timer tick sends the next command.
            String[] temp;
            foreach (String rx_line in rx)
            {
                // Ignore the Timestamp RX line
                if (System.Text.RegularExpressions.Regex.IsMatch(rx_line, " Timestamp: "))
                {
                    continue;
                }
                // Epoch Time is received in a SND_UD
                else if (System.Text.RegularExpressions.Regex.IsMatch(rx_line, @"C: 08  M: af 1c  A:.*CI: a8"))
                {
                    this.EpochReplyFound = true;
                    continue;
                }

                if (System.Text.RegularExpressions.Regex.IsMatch(rx_line, "Data: "))
                {
                    // Drops the six characters of "Data: " and splits the rest on spaces into hex
                    // tokens.
                    temp = rx_line.Remove(0, 6).Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                    if (this.EpochReplyFound == true)
                    {
                        bool pin_code_valid;
                        try
                        {
                            // Too few tokens, tokens that are not hex, and a PIN that fails to
                            // parse all land in the catch and count as a mismatch.
                            pin_code_valid = ((Convert.ToInt16(temp[0], 16) << 8) + Convert.ToInt16(temp[1], 16) == Convert.ToInt16(this.txt_Pin.Text));
                        }
                        catch
                        {
                            pin_code_valid = false;
                        }

                        // On a match the rest of the batch is ignored. On a mismatch the flag is
                        // cleared, so a new header line is needed before the next data line
                        // counts.
                        if (pin_code_valid)
                        {
                            // logical next step if sync response is received. A reply that comes
                            // after SUCCESS or FAILURE leaves the state as it is.
                            lock (this.CommStateLock)
                            {
                                if (this.CommState < CommissionState.SUCCESS)
                                    this.CommState += 1;
                            }
                            return;
                        }
                        this.EpochReplyFound = false;
                    }
                }
            }
        }

        private void CommissionRetryHandler(object sender, EventArgs e)
        {
            // The timer is stopped during the handler so ticks do not overlap, then restarted,
            // which begins a new full 300 ms interval before the next tick.
            CommissionRetryTimer.Stop();
            lock (this.CommStateLock)
            {
                // Post-decrement: the comparison uses the old value. With 10 remaining, ten ticks
                // pass and the eleventh moves the state to FAILURE, recording the state it failed
                // in.
                if (this.CommissionRetriesRemaining-- == 0)
                {
                    this.FailState = this.CommState;
                    this.CommState = CommissionState.FAILURE;
                }
            }
            CommissionRetryTimer.Start();
            // Sends the current state, so the same state is resent if no reply came. It also
            // reports and stops the timer once the state is FAILURE or SUCCESS.
            sendCommissioning();
        }

        private delegate void SystemDisplayMessageDelegate(MessageType t, string s);
        /// <summary>
        /// May be called from the timer thread, so it re-invokes itself on the UI thread and blocks
        /// until that call finishes. Each message is appended in bold, in its type's colour,
        /// followed by a blank line, and the box scrolls to it.
        /// </summary>
        private void SystemDisplayMessage(MessageType t, string s)
        {
            if (this.rtb_Output.InvokeRequired)
            {
                this.rtb_Output.Invoke(new SystemDisplayMessageDelegate(SystemDisplayMessage), new object[] { t, s });
            }
            else
            {
                this.rtb_Output.SelectedText = string.Empty;
                this.rtb_Output.SelectionFont = new Font(this.rtb_Output.SelectionFont, FontStyle.Bold);
                // The colour comes from the numeric value of the MessageType.
                this.rtb_Output.SelectionColor = MessageColors[(int)t];
                this.rtb_Output.AppendText(s);
                this.rtb_Output.AppendText("\r\n\r\n");
                this.rtb_Output.ScrollToCaret();
            }
        }

        private delegate void SystemProgressUpdateDelegate(int val);
        /// <summary>
        /// Receives the CommState number. Anything above the bar maximum of 7 (FAILURE) shows an
        /// empty red bar, and other values show green progress.
        /// </summary>
        private void SystemProgressUpdate(int val)
        {
            if (this.prg_ProgressBar.InvokeRequired)
            {
                this.prg_ProgressBar.Invoke(new SystemProgressUpdateDelegate(SystemProgressUpdate), new object[] { val });
            }
            else if (val > this.prg_ProgressBar.Maximum)
            {
                this.prg_ProgressBar.ForeColor = System.Drawing.Color.Red;
                this.prg_ProgressBar.Value = 0;
            }
            else
            {
                this.prg_ProgressBar.ForeColor = System.Drawing.Color.Green;
                this.prg_ProgressBar.Value = val;
            }
        }

        private void txt_Serial1_TextChanged(object sender, EventArgs e)
        {
            // At eight characters the box turns green when no key files are loaded or the serial
            // has a key, and all non-empty boxes differ. Otherwise it turns pink. Any other length
            // resets it to white. Only the edited box is recoloured.
            if (this.txt_Serial1.TextLength == 8)
            {
                if (((this.KemFileContent.Count == 0) || (GetMeterKey(this.txt_Serial1.Text) != "")) && CheckNoDuplicates())
                {
                    this.txt_Serial1.BackColor = Color.LightGreen;
                }
                else
                {
                    this.txt_Serial1.BackColor = Color.LightPink;
                }
            }
            else
            {
                this.txt_Serial1.BackColor = Color.White;
            }
        }

        private void txt_Serial1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Carriage return (Enter) moves focus to the next serial box.
            if (e.KeyChar == (char)13)
            {
                this.txt_Serial2.Focus();
            }
        }

        private void txt_Serial1_Enter(object sender, EventArgs e)
        {
            // Focusing the first box clears all four, so the whole set is entered again from the
            // start.
            this.txt_Serial1.Clear();
            this.txt_Serial2.Clear();
            this.txt_Serial3.Clear();
            this.txt_Serial4.Clear();
        }

        /// <summary>
        /// Same colouring rule as the first box, applied to box 2.
        /// </summary>
        private void txt_Serial2_TextChanged(object sender, EventArgs e)
        {
            if (this.txt_Serial2.TextLength == 8)
            {
                if (((this.KemFileContent.Count == 0) || (GetMeterKey(this.txt_Serial2.Text) != "")) && CheckNoDuplicates())
                {
                    this.txt_Serial2.BackColor = Color.LightGreen;
                }
                else
                {
                    this.txt_Serial2.BackColor = Color.LightPink;
                }
            }
            else
            {
                this.txt_Serial2.BackColor = Color.White;
            }
        }

        private void txt_Serial2_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter moves focus from box 2 to box 3.
            if (e.KeyChar == (char)13)
            {
                this.txt_Serial3.Focus();
            }
        }

        /// <summary>
        /// Same colouring rule, applied to box 3.
        /// </summary>
        private void txt_Serial3_TextChanged(object sender, EventArgs e)
        {
            if (this.txt_Serial3.TextLength == 8)
            {
                if (((this.KemFileContent.Count == 0) || (GetMeterKey(this.txt_Serial3.Text) != "")) && CheckNoDuplicates())
                {
                    this.txt_Serial3.BackColor = Color.LightGreen;
                }
                else
                {
                    this.txt_Serial3.BackColor = Color.LightPink;
                }
            }
            else
            {
                this.txt_Serial3.BackColor = Color.White;
            }
        }

        private void txt_Serial3_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter moves focus from box 3 to box 4. Box 4 has no Enter handler.
            if (e.KeyChar == (char)13)
            {
                this.txt_Serial4.Focus();
            }
        }

        /// <summary>
        /// Same colouring rule, applied to box 4.
        /// </summary>
        private void txt_Serial4_TextChanged(object sender, EventArgs e)
        {
            if (this.txt_Serial4.TextLength == 8)
            {
                if (((this.KemFileContent.Count == 0) || (GetMeterKey(this.txt_Serial4.Text) != "")) && CheckNoDuplicates())
                {
                    this.txt_Serial4.BackColor = Color.LightGreen;
                }
                else
                {
                    this.txt_Serial4.BackColor = Color.LightPink;
                }
            }
            else
            {
                this.txt_Serial4.BackColor = Color.White;
            }
        }

        private void txt_Pin_Enter(object sender, EventArgs e)
        {
            // Focusing the PIN box clears it.
            this.txt_Pin.Clear();
        }

        private bool CheckNoDuplicates()
        {
            // Compares each non-empty box with every later box. An empty later box can never equal
            // a non-empty earlier one. For example, "A", "", "A", "" fails because box 1 equals
            // box 3.
            bool b_success = true;

            if (txt_Serial1.Text != "")
            { 
                if ((txt_Serial1.Text == txt_Serial2.Text) || (txt_Serial1.Text == txt_Serial3.Text) || (txt_Serial1.Text == txt_Serial4.Text))
                { b_success = false; }
            }
            if (txt_Serial2.Text != "")
            {
                if ((txt_Serial2.Text == txt_Serial3.Text) || (txt_Serial2.Text == txt_Serial4.Text))
                { b_success = false; }
            }
            if (txt_Serial3.Text != "")
            {
                if (txt_Serial3.Text == txt_Serial4.Text)
                { b_success = false; }
            }

            return b_success;
        }

        /// <summary>
        /// On every device-change message this runs before the base handler. The base handler is
        /// always called, so normal message processing is untouched.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // custom processor for windows messages
            if (m.Msg == (int)WindowsNotifications.DeviceChange)
            {
                // release serial port if current meter disconnected
                if (connectedDeviceName != "")
                {
                    // The current devices are listed into a combo box that is never shown, so the
                    // visible list and its selection stay unchanged while the check runs.
                    ComboBox temp_cbo = new ComboBox();
                    Boolean b_DeviceRemoved = true;
                    comm.SetDeviceNames(temp_cbo);
                    foreach (string temp_dev in temp_cbo.Items)
                    {
                        if (temp_dev == connectedDeviceName)
                        {
                            // The connected device is still listed, so its port stays open.
                            b_DeviceRemoved = false;
                        }
                    }
                    if (b_DeviceRemoved)
                    {
                        // release resources
                        this.btn_Connect.Text = "Connect";
                        // The connection state is reset before the port closes, matching the
                        // Disconnect button path.
                        connectedDeviceName = "";
                        this.cbo_Devices.Enabled = true;
                        comm.Close();
                    }
                }
                // The visible list is refreshed only while disconnected, so the connected device's
                // entry stays as it was.
                if (connectedDeviceName == "")
                {
                    comm.SetDeviceNames(this.cbo_Devices);
                }
                // The connect button follows whether any device is listed. The combo box is
                // re-enabled only while no device is connected.
                if (this.cbo_Devices.Items.Count > 0)
                {
                    this.btn_Connect.Enabled = true;
                    if (connectedDeviceName == "") this.cbo_Devices.Enabled = true;
                }
                else
                {
                    this.btn_Connect.Enabled = false;
                    this.cbo_Devices.Enabled = false;
                }
            }

            // hand off message to base implementation
            base.WndProc(ref m);
        }
    }
}
