/*
 * Implements the J1939 variant of Protocol for one display window. Incoming frames are matched
 * against an extended ID assembled from the PGN and node-ID text boxes. A matching frame is
 * decoded into position, velocity, temperature and status flags. The flags colour four indicators,
 * and the values are optionally appended to a CSV log. The other overrides send fixed frames
 * through the window's sendMessage, and ReadAll and WriteAll only write to the console.
 */
using Peak.Can.Basic;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace PCAN
{
    class J1939 : Protocol
    {
        private MainWindow _window;

        public override string Name { get { return "J1939"; } }

        public J1939(MainWindow window)
        {
            _window = window;
            // Connect makes the four status indicators visible as soon as the protocol is created.
            this.Connect();
        }

        public override void Connect()
        {
            _window.NoMagnetText.Visibility = Visibility.Visible;
            _window.LLText.Visibility = Visibility.Visible;
            _window.HLText.Visibility = Visibility.Visible;
            _window.ErrorText.Visibility = Visibility.Visible;
            Console.WriteLine("Connecting to CAN...");
        }

        public override void ReadAll()
        {
            Console.WriteLine("Reading all data from CAN...");
        }

        public override void WriteAll()
        {
            Console.WriteLine("Writing all data to CAN...");
        }

        /// <summary>
        /// Returns the decoded position for a matching frame, or -1 when either text box is empty
        /// or the ID does not match.
        /// </summary>
        public override double DecodeDataPacket(MainWindow.TPCANMsg readMessage)
        {
            if (_window.PgnTextBox.Text.Equals("") || _window.NodeIdTextBox.Text.Equals(""))
            {
                return -1;
            }
            
            // Both boxes are parsed as hex, and a shift binds tighter than |. For example, PGN
            // FF00 and node 80 give 0x18FF0080. Text that is not hex makes Convert.ToInt32 throw.
            uint extendedId = (uint)(0x18000000 | Convert.ToInt32(_window.PgnTextBox.Text, 16) << 8 | Convert.ToInt32(_window.NodeIdTextBox.Text, 16));
            if (readMessage.ID == extendedId)
            {
                // Bytes 0-1 are a signed little-endian value in tenths: E8 03 is 1000, which gives
                // 100.0.
                double pos_meas = BitConverter.ToInt16(readMessage.DATA, 0) / 10.0;
                double velocity = BitConverter.ToInt16(readMessage.DATA, 2);
                _window.MagnetVelocityText.Text = velocity.ToString();
                
                DateTime currentTime = DateTime.Now;
                string timeString = currentTime.ToString("yyyy-MM-dd:HH:mm:ss");
                double temp = readMessage.DATA[4];
                int error = readMessage.DATA[5];
                int warning = readMessage.DATA[6];

                // Bit 0x10 of the error byte means no magnet. Warning bits 0-1 set the low-limit
                // flag, and bits 2-3 set the high-limit flag.
                bool noMagnetDetected = (error & 0x10) != 0;
                bool lowLimit = (warning & 0x02) != 0 || (warning & 1) != 0;
                bool highLimit = (warning & 0x08) != 0 || (warning & 0x04) != 0;

                // Each indicator gets the first colour when its flag is set and the second
                // otherwise. The error indicator is set by any nonzero error byte.
                _window.NoMagnetText.Background = (Brush)new BrushConverter().ConvertFromString((noMagnetDetected) ? "#D13438" : "#107C10");
                _window.ErrorText.Background = (Brush)new BrushConverter().ConvertFromString((error > 0) ? "#D13438" : "#107C10");
                _window.LLText.Background = (Brush)new BrushConverter().ConvertFromString((lowLimit) ? "#D13438" : "#107C10");
                _window.HLText.Background = (Brush)new BrushConverter().ConvertFromString((highLimit) ? "#D13438" : "#107C10");

                if (_window.LogDataCheckbox.IsChecked == true)
                {
                    // The error byte as two hex digits: error 0x10 logs as "10".
                    string hexString = error.ToString("X2");
                    // Makes sure the log file exists before it is opened in append mode.
                    _window.CheckOrCreateFile();
                    using (StreamWriter outputFile = new StreamWriter(_window._currentFilePath, true, Encoding.UTF8))
                    {
                        // CSV columns are time, position, velocity, error as two hex digits,
                        // warning in decimal, and temperature.
                        outputFile.WriteLine($"{timeString},{pos_meas},{velocity},{hexString},{warning},{temp}");
                    }
                }

                return pos_meas;
            }
            return -1;
        }

        public override async void DefaultMemoryConfig()
        {
            // Two fixed frames written to currentAddress, in the command/index/sub-index/data
            // layout.
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00 }, false);
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x01, 0x11, 0x01, 0x00, 0x00, 0x00, 0x00 }, false);
        }
        public override async void StartData()
        {
            await _window.sendMessage(417333223, 1, new byte[] { 0x7F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}, true);
        }

        public override async void StopData()
        {
            await _window.sendMessage(417333223, 8, new byte[] { 0xFF, 0xFF, 0xFF, 0xF0, 0xFF, 0xFF, 0xFF, 0xFF }, true);
        }
        public override async void OnWriteAddress(uint newAddress)
        {
            // Caps the address at 1663, so 2000 becomes 1663, before the password and the fixed
            // frame are sent to it.
            _window.currentAddress = Math.Min(newAddress, 1663);
            await _window.SendPassword();
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 }, false);
        }
    }
}
