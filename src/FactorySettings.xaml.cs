/*
 * Shows and edits a sensor's factory settings over CAN. Commands describes each setting as an
 * index triple, the text box that shows it, its display base and whether Write All sends it.
 * PopulateData sends one read request per setting to ID 0x67F. MainWindow's read loop passes the
 * replies to ShowReply, which fills the matching fields. Write All checks the fields and sends
 * each writable setting after a fixed frame; it sends two closing frames only if every send
 * succeeded, then reads everything back. All frames go through sendMessage, which waits 5 ms
 * before each write.
 */
namespace PCAN
{
    using LiveCharts;
    using LiveCharts.Wpf;
    using Peak.Can.Basic;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using static PCAN.MainWindow;
    /// <summary>
    /// Interaction logic for FactorySettings.xaml
    /// </summary>
    public partial class FactorySettings : Window
    {
        /// <summary>
        /// A fixed set of setting descriptors, compared by reference (ShowReply tests against
        /// Commands.BaudRate). No two share the same HighByte, LowByte and SubIndex triple, so a
        /// reply matches at most one setting.
        /// </summary>
        public class Commands
        {
            public static readonly Commands SerialNumber = new Commands("Serial Number",0x01, 0x20, 0x00, "SerialNumberText", false, true);
            public static readonly Commands Velocity = new Commands("Velocity",0x03, 0x20, 0x00, "VelocityText", false, true);
            public static readonly Commands J1939Name = new Commands("J1939 Name",0x10, 0x30, 0x01, "JNameText", true, true);
            public static readonly Commands J1939IDName = new Commands("J1939 ID Name", 0x10, 0x30, 0x03, "JNameIDText", true, false);
            public static readonly Commands PGN = new Commands("PGN", 0x01, 0x30, 0x01, "PGNText", true, true);
            public static readonly Commands PositionOffset = new Commands("Position Offset", 0x07, 0x20, 0x00, "PositionOffsetText", false, true);
            public static readonly Commands Address = new Commands("Address", 0x20, 0x22, 0x00, "AddressText", true,true);
            public static readonly Commands BaudRate = new Commands("Baud Rate", 0x30, 0x22, 0x00, "BaudRateText", false, true);
            public static readonly Commands StartWidth = new Commands("Start Width",  0x08, 0x20, 0x00, "StartWidthText", false, true);
            public static readonly Commands BlankWidth = new Commands("Blank Width", 0x11, 0x20, 0x00, "BlankWidthText", false, true);
            public static readonly Commands InterrogationVoltage = new Commands("Interrogation Voltage", 0x00, 0x23, 0x00, "InterrogationVoltageText", false, true);
            public static readonly Commands FeedbackProportionalGain = new Commands("Feedback Proportional Gain", 0x01, 0x23, 0x00, "FeedbackProportionalText", false, true);
            public static readonly Commands FeedbackInterrogationGain = new Commands("Feedback Interrogation Gain", 0x02, 0x23, 0x00, "FeedbackInterrogationText", false, true);
            public static readonly Commands BurstCount = new Commands("Burst Count", 0x03, 0x23, 0x00, "BurstCountText", false, true);
            public static readonly Commands DutyCycle = new Commands("Duty Cycle", 0x04, 0x23, 0x00, "DutyCycleText", false, true);
            public static readonly Commands Firmware = new Commands("Firmware", 0x18, 0x10, 0x03, "FirmwareText", false, false);
            public static readonly Commands MinPosition = new Commands("Min Position", 0x09, 0x20, 0x00, "MinPositionText", false, true);
            public static readonly Commands MaxPosition = new Commands("Max Position", 0x04, 0x20, 0x00, "MaxPositionText", false, true);
            public static readonly Commands CanTrasmissionRate = new Commands("Can Trasmission Rate", 0x00, 0x62, 0x00, "CanTransmissionRateText", false, true);

            // All defined commands
            public static IEnumerable<Commands> Values
            {
                // Yields the settings in declaration order, which sets the order of writes and
                // read requests; a setting left out here is never sent or read.
                get
                {
                    yield return SerialNumber;
                    yield return Velocity;
                    yield return J1939Name;
                    yield return J1939IDName;
                    yield return PGN;
                    yield return PositionOffset;
                    yield return Address;
                    yield return BaudRate;
                    yield return StartWidth;
                    yield return BlankWidth;
                    yield return InterrogationVoltage;
                    yield return FeedbackProportionalGain;
                    yield return FeedbackInterrogationGain;
                    yield return BurstCount;
                    yield return DutyCycle;
                    yield return Firmware;
                    yield return MinPosition;
                    yield return MaxPosition;
                    yield return CanTrasmissionRate;
                }
            }

            public string Name { get; private set; }
            public byte HighByte { get; private set; }
            public byte LowByte { get; private set; }
            public byte SubIndex { get; private set; }
            /// <summary>
            /// Must equal an element name that FindName can resolve; a name with no matching
            /// TextBox is skipped without notice on both write and read.
            /// </summary>
            public string TextFieldName { get; private set; }
            /// <summary>
            /// When true, the field is parsed and shown as hex with no prefix, so 26 appears as
            /// "1A"; otherwise it is decimal.
            /// </summary>
            public bool HexDisplay { get; private set; }
            /// <summary>
            /// False only for J1939 ID Name and Firmware, which are read but never written.
            /// </summary>
            public bool Write { get; private set; }

            public Commands(string name, byte highByte, byte lowByte, byte subIndex, string textFieldName,bool hexDisplay, bool write)
            {
                Name = name;
                HighByte = highByte;
                LowByte = lowByte;
                SubIndex = subIndex;
                TextFieldName = textFieldName;
                HexDisplay = hexDisplay;
                Write = write;
            }
        }
        public FactorySettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends every writable setting, then two closing frames, waits one second and requests all
        /// settings again. A field that is not a number, or a frame that the adapter does not
        /// send, stops the write before the closing frames.
        /// </summary>
        private async void Write_All_Click(object sender, RoutedEventArgs e)
        {
            // Runs before anything is sent, so a bad rate leaves the device untouched; "0", "-20"
            // and "120" pass, while "15" and "" fail.
            if (!IsTextANumberAndDivisibleByTen(this.CanTransmissionRateText.Text))
            {
                MessageBox.Show("The Field \"Can Transmission Rate\" must be divisible by 10.", "Error");
                return;
            }
            Cursor previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // Collects sendMessage results with OR; each result is 0 or -1, so a single failed
            // send leaves this nonzero.
            int written = 0;

            foreach (var commands in Commands.Values)
            {
                
                if (commands.Write)
                {
                    // This fixed frame comes before every setting write, and PopulateData also
                    // sends it before every read request.
                    written |= await sendMessage(0x67F, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x4D, 0x54, 0x53, 0x00 }, false);
                    // Handle Baud rate separately
                    if (commands.Name == "Baud Rate")
                    {
                        // Maps the combo index to a device code (index 1 gives 3) and sends it as
                        // four bytes in BitConverter's byte order, which is little-endian on x86
                        // and x64.
                        byte[] bytes = BitConverter.GetBytes(GetBaudRateWriteValue(BaudRateSensorCombo.SelectedIndex));
                        written |= await sendMessage(0x67F, 8, new byte[] { 0x22, commands.HighByte, commands.LowByte, commands.SubIndex, bytes[0], bytes[1], bytes[2], bytes[3] }, false);
                    }
                    else
                    {
                        // Find the corresponding TextField by name
                        var textBox = this.FindName(commands.TextFieldName);

                        // Ensure textBox is not null before accessing its Text property
                        if (textBox is TextBox textField)
                        {
                            int value;

                            // Parse the value based on whether it's hex or decimal
                            if (MainWindow.IsValidHex(textField.Text) && commands.HexDisplay)
                            {
                                value = Convert.ToInt32(textField.Text, 16);
                            }
                            else
                            {
                                // Everything else must be decimal; empty or non-numeric text stops
                                // the write.
                                if (!Int32.TryParse(textField.Text, out value))
                                {
                                    // Settings earlier in Values have already been sent when this
                                    // stops, and the closing frames are skipped.
                                    Mouse.OverrideCursor = previousCursor;
                                    MessageBox.Show("The Field \"" + commands.Name + "\" must be a number.", "Error");
                                    return;
                                }
                            }

                            // Convert the value to a 4-byte array
                            byte[] bytes = BitConverter.GetBytes(value);

                            // Send the bytes via CAN
                            written |= await sendMessage(0x67F, 8, new byte[] {
                                        0x22, commands.HighByte, commands.LowByte, commands.SubIndex,
                                        bytes[0], bytes[1], bytes[2], bytes[3]
                                    }, false);
                        }
                    }
                }
            }
            if (written != 0)
            {
                Mouse.OverrideCursor = previousCursor;
                MessageBox.Show("The adapter did not send every setting, so none was saved.", "Error");
                return;
            }

            // Reached only when every send succeeded; these two frames follow the whole batch.
            await sendMessage(0x67F, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x4D, 0x54, 0x53, 0x00 }, false);
            await sendMessage(0x67F, 8, new byte[] { 0x22, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 }, false);

            Thread.Sleep(1000);
            this.PopulateData();

            Mouse.OverrideCursor = previousCursor;
        }

        internal static async Task<int> sendMessage(uint id, byte length, byte[] data,  bool extended)
        {
            // Every caller awaits this, so frames go out at least 5 ms apart.
            await Task.Delay(5);

            TPCANMsg CANMsg = new TPCANMsg();

            /// Configures the PCAN-Message to send
            CANMsg.ID = id;
            // Extended selects a 29-bit identifier and standard an 11-bit one; every call in these
            // files passes false.
            CANMsg.MSGTYPE = extended ? (byte)TPCANMessageType.PCAN_MESSAGE_EXTENDED : (byte)TPCANMessageType.PCAN_MESSAGE_STANDARD;
            CANMsg.LEN = length;
            CANMsg.DATA = data;

            /// Sends the message
            if (CAN_Write(PCANBasic.USBBUS1, ref CANMsg) != TPCANStatus.PCAN_ERROR_OK)
            {
                // Any status other than PCAN_ERROR_OK becomes -1, which Write All ORs into its
                // result; the status itself is not kept.
                return -1;
            }
            return 0;
        }


        private void TextBox_Integer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any input chunk that contains a non-digit; this filter sets no length limit.
            Regex regex = new Regex("[^0-9]+"); 

            if (regex.IsMatch(e.Text))
            {
                e.Handled = true; 
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // For example, with "ABCD" and nothing selected, 4 - 0 = 4 blocks a fifth digit; with
            // one digit selected, 4 - 1 = 3, so the typed digit replaces it.
            Regex regex = new Regex("[^A-F0-9]+"); 

  
            // Takes hex digits up to 4 characters, counting the selection that the input replaces;
            // lowercase a to f is rejected.
            if (regex.IsMatch(e.Text) || ((TextBox)sender).Text.Length - ((TextBox)sender).SelectionLength >= 4)
            {
                e.Handled = true; 
            }
        }

        private void Address_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // For example, "1F" with nothing selected blocks a third digit.
            Regex regex = new Regex("[^A-F0-9]+"); 

            // Same hex filter, up to 2 characters.
            if (regex.IsMatch(e.Text) || ((TextBox)sender).Text.Length - ((TextBox)sender).SelectionLength >= 2)
            {
                e.Handled = true; 
            }
        }

        /// <summary>
        /// Sends a read request (first byte 0x40) for every setting; ShowReply shows the replies.
        /// </summary>
        private async void PopulateData()
        {
            // Only sends requests; ShowReply fills the fields whenever replies arrive, so the grid
            // can become visible before any value is shown.
            foreach (var command in Commands.Values)
            {
                await sendMessage(0x67F, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x4D, 0x54, 0x53, 0x00 }, false);
                await sendMessage(0x67F, 8, new byte[] { 0x40, command.HighByte, command.LowByte, command.SubIndex, 0x00, 0x00, 0x00, 0x00 }, false);
            }
            this.MainGrid.Visibility = Visibility.Visible;
            
        }

        /// <summary>
        /// Turns a combo index into the device's baud code. Any other index, including -1 when
        /// nothing is selected, returns code 2.
        /// </summary>
        private static int GetBaudRateWriteValue(int index)
        {
            switch (index)
            {
                case 0: return 2;   // 125 Kbps = 2
                case 1: return 3;   // 250 Kbps = 3
                case 2: return 4;   // 500 Kbps = 4
                case 3: return 6;   // 1000 Kbps = 6
                default: return 2;  // Default to 125 Kbps
            }
        }
        private bool IsTextANumberAndDivisibleByTen(string text)
        {
            // Try to parse the text into an integer
            if (int.TryParse(text, out int number))
            {
                // Check if the number is divisible by 10
                return number % 10 == 0;
            }

            // If parsing fails, it's not a valid number
            return false;
        }

        /// <summary>
        /// MainWindow's read loop hands each frame here. An upload reply (0x4_) of node 0x7F puts
        /// the 32-bit little-endian value of bytes 4 to 7 into the field of the setting that bytes
        /// 1 to 3 name, in the form that Write All reads back.
        /// </summary>
        public void ShowReply(TPCANMsg readMessage)
        {
            // Accepts only frames with ID 0x5FF and a first byte from 0x40 to 0x4F; any other ID
            // or first byte is ignored.
            if (readMessage.ID != 0x5FF || (readMessage.DATA[0] & 0xF0) != 0x40)
            {
                return;
            }
            // Reads bytes 4 to 7 as a 32-bit value, so 1A 00 00 00 gives 26.
            int value = BitConverter.ToInt32(readMessage.DATA, 4);
            foreach (var command in Commands.Values)
            {
                if (readMessage.DATA[1] != command.HighByte || readMessage.DATA[2] != command.LowByte || readMessage.DATA[3] != command.SubIndex)
                {
                    continue;
                }
                if (command == Commands.BaudRate)
                {
                    // Selects the index whose code equals the value, so value 4 selects index 2.
                    // If no index matches, the selection stays as it was; if several match, the
                    // last one wins.
                    for (int index = 0; index < BaudRateSensorCombo.Items.Count; index++)
                    {
                        if (GetBaudRateWriteValue(index) == value)
                        {
                            BaudRateSensorCombo.SelectedIndex = index;
                        }
                    }
                }
                else if (this.FindName(command.TextFieldName) is TextBox textField)
                {
                    // Writes the form that Write All parses back: "1A" in a hex field or "26" in a
                    // decimal field for the value 26.
                    textField.Text = command.HexDisplay ? value.ToString("X") : value.ToString();
                }
            }
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads every setting without writing anything.
            this.PopulateData();
        }

        /// <summary>
        /// Hands off to the active protocol: CanOpen sends one frame, ESeries does nothing, and no
        /// protocol means no action. The cast needs Owner to be the MainWindow.
        /// </summary>
        private async void MemoryConfigButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)this.Owner).activeProtocol?.DefaultMemoryConfig();
        }
    }
}
