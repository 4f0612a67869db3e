namespace PCAN
{
    using Peak.Can.Basic;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for MainWindow.xaml: connects to the sensor through the first PCAN-USB
    /// channel, reads its frames and starts each job.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A CAN frame, laid out as PCANBasic.dll's TPCANMsg.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TPCANMsg
        {
            public uint ID;
            public byte MSGTYPE;
            public byte LEN;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] DATA;
        }

        [DllImport("PCANBasic.dll", EntryPoint = "CAN_Initialize")]
        private static extern TPCANStatus CAN_Initialize(ushort channel, TPCANBaudrate bitRate, byte hardwareType, uint ioPort, ushort interrupt);

        [DllImport("PCANBasic.dll", EntryPoint = "CAN_Uninitialize")]
        private static extern TPCANStatus CAN_Uninitialize(ushort channel);

        /// <summary>
        /// Takes the next waiting frame; the timestamp pointer may be IntPtr.Zero.
        /// </summary>
        [DllImport("PCANBasic.dll", EntryPoint = "CAN_Read")]
        public static extern TPCANStatus CAN_Read(ushort channel, out TPCANMsg message, IntPtr timestamp);

        [DllImport("PCANBasic.dll", EntryPoint = "CAN_Write")]
        public static extern TPCANStatus CAN_Write(ushort channel, ref TPCANMsg message);

        /// <summary>
        /// Empties the channel's receive and transmit queues.
        /// </summary>
        [DllImport("PCANBasic.dll", EntryPoint = "CAN_Reset")]
        public static extern TPCANStatus Reset(ushort channel);

        /// <summary>
        /// The bit rates of BitRateCombo, in its order.
        /// </summary>
        private static readonly TPCANBaudrate[] BitRates =
        {
            TPCANBaudrate.PCAN_BAUD_125K, TPCANBaudrate.PCAN_BAUD_250K, TPCANBaudrate.PCAN_BAUD_500K, TPCANBaudrate.PCAN_BAUD_1M
        };

        /// <summary>
        /// The read loop; it ticks on the UI thread, since the decoders write to the controls.
        /// </summary>
        public static DispatcherTimer Timer { get; private set; }

        public Protocol activeProtocol;

        /// <summary>
        /// The sensor's SDO request ID; readAddress is its node.
        /// </summary>
        public uint currentAddress = 0x67F;

        public uint readAddress
        {
            get { return currentAddress - 0x600; }
        }

        /// <summary>
        /// The data log that J1939 appends to while Log data is checked.
        /// </summary>
        public string _currentFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PCAN-log.csv");

        /// <summary>
        /// The open FactorySettings window, which the read loop hands each frame to.
        /// </summary>
        private FactorySettings factorySettings;

        public MainWindow()
        {
            InitializeComponent();
            Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            Timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// True for a non-empty string of hex digits.
        /// </summary>
        public static bool IsValidHex(string text)
        {
            return Regex.IsMatch(text, "^[0-9A-Fa-f]+$");
        }

        /// <summary>
        /// Sends one frame on PCANBasic.USBBUS1, as FactorySettings does.
        /// </summary>
        public Task<int> sendMessage(uint id, byte length, byte[] data, bool extended)
        {
            return FactorySettings.sendMessage(id, length, data, extended);
        }

        /// <summary>
        /// The frame that the sensor wants before each write.
        /// </summary>
        public Task<int> SendPassword()
        {
            return sendMessage(currentAddress, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x4D, 0x54, 0x53, 0x00 }, false);
        }

        /// <summary>
        /// Creates the data log with its header line when there is none yet.
        /// </summary>
        public void CheckOrCreateFile()
        {
            if (!File.Exists(_currentFilePath))
            {
                File.WriteAllText(_currentFilePath, "time,position,velocity,error,warning,temperature" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Releases the channel, so that connecting again with another choice works, then
        /// initializes it at the chosen bit rate and starts the read loop.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            CAN_Uninitialize(PCANBasic.USBBUS1);
            TPCANStatus status = CAN_Initialize(PCANBasic.USBBUS1, BitRates[BitRateCombo.SelectedIndex], 0, 0, 0);
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                StatusText.Text = "Connecting failed: " + status;
                return;
            }

            switch (ProtocolCombo.SelectedIndex)
            {
                case 0: activeProtocol = new J1939(this); break;
                case 1: activeProtocol = new J91(this); break;
                case 2: activeProtocol = new CanOpen(this); break;
                default: activeProtocol = new ESeries(this); break;
            }
            StatusText.Text = activeProtocol.Name + " connected";
            Timer.Start();
        }

        /// <summary>
        /// Reads every waiting frame and shows each position found.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            while (CAN_Read(PCANBasic.USBBUS1, out TPCANMsg message, IntPtr.Zero) == TPCANStatus.PCAN_ERROR_OK)
            {
                factorySettings?.ShowReply(message);
                double position = activeProtocol.DecodeDataPacket(message);
                if (position != -1)
                {
                    PositionText.Text = position.ToString();
                }
            }
        }

        private void StartDataButton_Click(object sender, RoutedEventArgs e)
        {
            activeProtocol?.StartData();
        }

        private void StopDataButton_Click(object sender, RoutedEventArgs e)
        {
            activeProtocol?.StopData();
        }

        /// <summary>
        /// Writes the new node ID into the sensor's Address setting; the protocol then saves it.
        /// </summary>
        private async void WriteAddressButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValidHex(NewAddressTextBox.Text))
            {
                MessageBox.Show("The new node ID must be a hex number.", "Error");
                return;
            }
            byte node = Convert.ToByte(NewAddressTextBox.Text, 16);
            FactorySettings.Commands address = FactorySettings.Commands.Address;
            await SendPassword();
            await sendMessage(currentAddress, 8, new byte[] { 0x22, address.HighByte, address.LowByte, address.SubIndex, node, 0x00, 0x00, 0x00 }, false);
            activeProtocol?.OnWriteAddress(0x600u + node);
        }

        /// <summary>
        /// The factory password is read from the environment variable FACTORY_PASSWORD; while it
        /// is unset every entry is refused.
        /// </summary>
        private void FactorySettingsButton_Click(object sender, RoutedEventArgs e)
        {
            FactoryPassword passwordWindow = new FactoryPassword { Owner = this };
            string factoryPassword = Environment.GetEnvironmentVariable("FACTORY_PASSWORD");
            if (passwordWindow.ShowDialog() == true && !string.IsNullOrEmpty(factoryPassword) && passwordWindow.EnteredPassword == factoryPassword)
            {
                factorySettings = new FactorySettings { Owner = this };
                factorySettings.ShowDialog();
                factorySettings = null;
            }
            else
            {
                MessageBox.Show("Wrong password.", "Error");
            }
        }

        /// <summary>
        /// The read loop stops while FetchGraphs reads the curves; FetchGraphs restarts it.
        /// </summary>
        private void FetchGraphsButton_Click(object sender, RoutedEventArgs e)
        {
            Timer.Stop();
            new FetchGraphs(this);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }
    }
}
