/*
 * Fetches two curves from the device over CAN with a segmented SDO upload and plots them in two
 * LiveCharts line series. The constructor binds each series to a ChartValues collection, makes the
 * window its own DataContext and starts LoadGraphs. LoadGraphs resets the device, uploads the
 * return-signal curve (sub-index 3), resets again and uploads the frequency curve (sub-index 4).
 * It then resets the channel, restarts the main window's timer and shows the window modally.
 * SDODomainUpload sends the password and an initiate request, then loops SDODomainUploadSegment
 * with an alternating toggle bit before turning the raw bytes into chart points. All frames go out
 * through MainWindow.sendMessage, and replies come back through the static MainWindow.CAN_Read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Peak.Can.Basic;
using LiveCharts;
using LiveCharts.Wpf;

namespace PCAN
{
    public partial class FetchGraphs : Window
    {
        /// <summary>
        /// Owner window that supplies the password, the send routine and the device addresses used
        /// by every request here.
        /// </summary>
        private MainWindow mainWindow;
        private const uint SDO_UPLOAD_RESP_COBID = 0x580;
        private const uint SDO_DOWNLOAD = 0x20;
        private const uint I_PROGRAM = 0x1F50;
        private const uint S_PROGRAM = 0x01;
        private const uint I_ENTER_BOOTLOADER = 0x2200;

        // indexes of SDO payload
        private const byte CAN_SDO_CMD_IDX = 0;
        private const byte CAN_SDO_IND_IDX = 1;
        private const byte CAN_SDO_SUB_IDX = 3;
        private const byte CAN_SDO_DAT_IDX = 4;

        // toggle bit reset and set value
        private const uint CAN_DMN_TOGL_RESET = 0x00;
        private const uint CAN_DMN_TOGL_SET = 0x10;

        // download (client to server)
        private const uint CAN_SDO_CMD_REQ_DMN_SEG_DWNLD = 0x00;
        private const uint CAN_SDO_CMD_RSP_DMN_SEG_DWNLD = 0x20;
        private const uint CAN_SDO_CMD_REQ_DMN_UPLD = 0x41;
        private const uint CAN_SDO_CMD_RSP_DMN_UPLD = 0x40;
        private const uint CAN_SDO_CMD_REQ_DMN_DWNLD = 0x21;
        private const uint CAN_SDO_CMD_RSP_DMN_DWNLD = 0x60;
        private const byte CAN_SDO_CMD_RSP_DMN_SEG_UPLD = 0x00;
        private const uint CAN_SDO_CMD_REQ_DMN_SEG_UPLD = 0x60;

        // COB id as defined in DSP402
        private const uint CAN_SRV_COB_REQ_SDO = 0x600; // client to server: defined in FW
        private const uint CAN_SRV_COB_RSP_SDO = 0x580; // server to client: defined in DSP402

        private const byte CAN_DMN_MSK_SEG_LAST_MSG = 0x01;     // set in command byte if last segment
        private const byte CAN_DMN_MSK_SEG_NUM_BYTES = 0x0E;    // don't care data bytes mask

        // defined by DSP402
        private const byte CAN_SDO_CMD_ABORT = 0x80;

        public SeriesCollection ReturnSeries { get; set; }
        public SeriesCollection FreqSeries { get; set; }
        /// <summary>
        /// Both LineSeries hold this same instance as Values, so each point added during decoding
        /// appears on the chart.
        /// </summary>
        public ChartValues<double> YValuesReturn { get; set; } = new ChartValues<double>();
        public List<string> XLabelsReturn { get; set; } = new List<string>();
        public ChartValues<double> YValuesFreq { get; set; } = new ChartValues<double>();
        public List<string> XLabelsFreq { get; set; } = new List<string>();

        private const uint RETURN_SIGNAL_CURVE = 0x03;
        private const uint FREQUENCY_CURVE = 0x04;
        /// <summary>
        /// Raw upload buffers of 3200 bytes, filled segment by segment and then decoded into chart
        /// points.
        /// </summary>
        private byte[] returnSignal = new byte[3200];
        private byte[] frequency = new byte[3200];

        /// <summary>
        /// Raised by OnPropertyChanged after every point added during decoding.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public FetchGraphs(MainWindow mainWindow)
        {
            InitializeComponent();

            this.mainWindow = mainWindow;

            ReturnSeries = new SeriesCollection
            {
                new LineSeries
                {
                    Title = "Signal",
                    Values = YValuesReturn,
                    PointGeometry = null,
                    Fill = System.Windows.Media.Brushes.Transparent
                }
            };

            FreqSeries = new SeriesCollection
            {
                new LineSeries
                {
                    Title = "Frequency",
                    Values = YValuesFreq,
                    PointGeometry = null,
                    Fill = System.Windows.Media.Brushes.Transparent
                }
            };

            // Lets the window's bindings resolve against the series and label properties declared
            // above.
            DataContext = this;
            // Not awaited: the constructor returns at LoadGraphs' first await, and the remaining
            // steps run later on the UI thread.
            LoadGraphs();
        }

        public async void LoadGraphs()
        {
            var previousCursor = Mouse.OverrideCursor;
            // The wait cursor stays set through both uploads and while the dialog is open, and is
            // restored only after ShowDialog returns.
            Mouse.OverrideCursor = Cursors.Wait;
            await ResetDevice();
            // Reads object 0x3200, sub-index 3, into returnSignal; the upload length of 3200
            // matches the buffer size.
            await SDODomainUpload(0x00, 0x3200, (byte)RETURN_SIGNAL_CURVE, returnSignal, 3200, 10);
            // The device is reset again before the second upload, so each curve starts from a
            // fresh transfer.
            await ResetDevice();
            await SDODomainUpload(0x00, 0x3200, (byte)FREQUENCY_CURVE, frequency, 3200, 10);
            // Runs only after both curves have been decoded into the chart collections.
            MainWindow.Reset(PCANBasic.USBBUS1);
            MainWindow.Timer.Start();
            ShowDialog();
            Mouse.OverrideCursor = previousCursor;
        }

        /// <summary>
        /// Sends the password and then a frame in the layout CreateSDOPayload builds (command,
        /// little-endian index, sub-index, data). After a 3-second wait it stops the active
        /// protocol's data stream and resets the USB channel.
        /// </summary>
        private async Task ResetDevice()
        {
            await mainWindow.SendPassword();
            await mainWindow.sendMessage(mainWindow.currentAddress, 0x08, new byte[] { 0x22, 0x10, 0x22, 0x00, 0x00, 0x00, 0x00, 0x00 }, false);
            await Task.Delay(3000);
            mainWindow.activeProtocol?.StopData();
            MainWindow.Reset(PCANBasic.USBBUS1);
        }

        /// <summary>
        /// Sends one upload-segment request and copies the reply's data bytes into data at index.
        /// It returns ok plus the bytes still outstanding. For example, with 3200 bytes left it
        /// returns 3193. With 1 left it marks the request as the last segment and returns 0.
        /// </summary>
        public async Task<(bool ok, uint length)> SDODomainUploadSegment(byte id, byte toggle, uint index, byte sub, uint length, byte[] data, uint timeout)
        {
            byte[] payload = new byte[8];

            Array.Clear(payload, 0, payload.Length);

            // send upload segment request
            payload[0] = (byte)(CAN_SDO_CMD_REQ_DMN_SEG_UPLD | toggle);
            // More than 7 bytes remain, so this is not the last segment; the count drops by a full
            // 7.
            if (length > 7)
            {
                Array.Copy(data, index, payload, 1, 7);
                length -= 7;
            }
            else
            {
                payload[0] |= CAN_DMN_MSK_SEG_LAST_MSG;
                // The count of unused bytes goes into bits 1-3, so with 1 byte left (7-1)<<1 gives
                // 0x0C.
                payload[0] |= (byte)((7 - length) << 1);
                Array.Copy(data, index, payload, 1, length);
                length = 0;
            }

            // Request COB ID is 0x600 plus the device's read address.
            await mainWindow.sendMessage(CAN_SRV_COB_REQ_SDO + mainWindow.readAddress, 8, payload, false);

            // Failure is returned only when the read fails and fewer than 3190 bytes remain;
            // otherwise execution continues with whatever msgRx holds.
            if (MainWindow.CAN_Read(PCANBasic.USBBUS1, out MainWindow.TPCANMsg msgRx, IntPtr.Zero) != TPCANStatus.PCAN_ERROR_OK && length < 3200 - 10)
            {
                return (false, length);
            }

            // read message
            Array.Copy(msgRx.DATA, 0, payload, 0, msgRx.LEN);

            // check for data content: the top three bits of an upload segment response are 0, while
            // an abort (0x80) or another response carries no segment
            if ((msgRx.DATA[0] & 0xE0) == CAN_SDO_CMD_RSP_DMN_SEG_UPLD)
            {
                // parse received response
                Array.Copy(payload, 1, data, index, 7 - ((payload[0] & CAN_DMN_MSK_SEG_NUM_BYTES) >> 1));
            }

            // The remaining count is returned even when the reply was not an upload-segment
            // response and nothing was copied.
            return (true, length);  // success
        }

        /// <summary>
        /// Fills the 8-byte SDO layout: command at 0, index at 1-2, sub-index at 3, data at 4-7.
        /// BitConverter writes in host byte order, which is little-endian on Windows PCs. For
        /// example, command 0x41, index 0x3200, sub 3 and data 3200 give 41 00 32 03 80 0C 00 00.
        /// </summary>
        private void CreateSDOPayload(byte cmd, ushort index, byte sub, uint data, byte[] payload)
        {
            payload[0] = cmd;
            BitConverter.GetBytes(index).CopyTo(payload, 1);
            payload[3] = sub;
            BitConverter.GetBytes(data).CopyTo(payload, 4);
        }

        /// <summary>
        /// Sends the initiate request with the total length in the data bytes and reads a single
        /// reply. The reply is not inspected, so the result is true in every case.
        /// </summary>
        public async Task<bool> SDODomainInit(byte id, byte cmd, byte rsp, ushort index, byte sub, uint length, uint timeout)
        {
            var payload = new byte[8];

            // send upload initiate request
            CreateSDOPayload(cmd, index, sub, length, payload);
            await mainWindow.sendMessage(mainWindow.readAddress + CAN_SRV_COB_REQ_SDO, 8, payload, false);

            MainWindow.CAN_Read(PCANBasic.USBBUS1, out MainWindow.TPCANMsg msg, IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Uploads length bytes of index/sub into data and then decodes them into the matching
        /// chart series. The result is true only when the loop brought the remaining count to zero.
        /// </summary>
        public async Task<bool> SDODomainUpload(byte id, ushort index, byte sub, byte[] data, uint length, uint timeout)
        {
            uint idx = 0;
            uint len = length;
            uint toggle = CAN_DMN_TOGL_RESET;

            await mainWindow.SendPassword();

            if (await SDODomainInit(id, (byte)CAN_SDO_CMD_REQ_DMN_UPLD, (byte)CAN_SDO_CMD_RSP_DMN_UPLD, index, sub, len, timeout))
            {
                // initialize variables for segmented upload

                while (len > 0)
                {
                    // Segment offset idx and remaining len move together: after the first 7-byte
                    // segment of 3200, len is 3193 and idx is 7.
                    var (ok, clientLength) = await SDODomainUploadSegment(id, (byte)toggle, idx, sub, len, data, timeout);
                    if (ok)
                    {
                        len = clientLength;
                        idx = length - len;
                        // The toggle bit alternates 0x00, 0x10, 0x00 … on each accepted segment.
                        toggle ^= CAN_DMN_TOGL_SET;
                    }
                    else
                    {
                        // On failure the method returns before any points are decoded.
                        MessageBox.Show(this, "Firmware upload failed!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            // Decoding starts at byte 7 and reads 1595 two-byte values, so the last read covers
            // bytes 3195-3196 of the 3200-byte buffer.
            int dataIdx = 7;
            for (int i = 0; i < 1595; i++)
            {
                // Sub-index 3 is the return-signal curve and is read as signed 16-bit. Sub-index
                // 4, the frequency curve, is read as unsigned. Any other sub-index adds no points.
                if(sub == 0x03)
                {
                    var val = BitConverter.ToInt16(data, dataIdx);
                    YValuesReturn.Add(val);
                    XLabelsReturn.Add(i.ToString());
                    OnPropertyChanged("YValuesReturn");
                    OnPropertyChanged("XLabelsReturn");
                }
                else if (sub == 0x04) {
                    var val = BitConverter.ToUInt16(data, dataIdx);
                    this.YValuesFreq.Add(val);
                    this.XLabelsFreq.Add(i.ToString());
                    OnPropertyChanged("YValuesFreq");
                    OnPropertyChanged("XLabelsFreq");
                }
                dataIdx += 2;
            }

            return len == 0; // success
        }

        /// <summary>
        /// Notifies PropertyChanged listeners with the given property name.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
