/*
 * Implements the J91 variant of Protocol for one display window. A frame is accepted when its low
 * ID byte equals the hex node ID and ID bits 16-23 are all ones. Accepted frames drive the same
 * four status indicators as J1939, with no logging. The remaining overrides send fixed frames
 * through the window's sendMessage.
 */
using Peak.Can.Basic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PCAN
{
    class J91 : Protocol
    {
        private MainWindow _window;

        public override string Name { get { return "J91"; } }

        public J91(MainWindow window)
        {
            _window = window;
            this.Connect();
        }

        /// <summary>
        /// Returns the position from an accepted frame, or -1 when the node box is empty or the
        /// frame is not accepted.
        /// </summary>
        public override double DecodeDataPacket(MainWindow.TPCANMsg readMessage)
        {
            uint deviceId = (uint)(readMessage.ID & 0xFF);
            // Shift binds tighter than &, so this takes ID bits 16-23: an ID of 0x18FF0080 gives
            // type 255 and device 0x80.
            int messageType = (byte)(readMessage.ID >> 16 & 0xFF);

            if (_window.NodeIdTextBox.Text.Equals(""))
            {
                return -1;
            }

            int nodeId = Convert.ToInt32(_window.NodeIdTextBox.Text, 16);
            if (deviceId == nodeId && messageType == 255)
            {
                // The position is assembled as an unsigned 16-bit value in tenths: bytes 10 27
                // give 10000, which is 1000.0. Velocity is read as signed.
                double pos_meas = (readMessage.DATA[0] | (readMessage.DATA[1] << 8)) / 10.0;
                double velocity = BitConverter.ToInt16(readMessage.DATA, 2);
                DateTime currentTime = DateTime.Now;
                string timeString = currentTime.ToString("yyyy-MM-dd:hh:mm:ss");
                double temp = readMessage.DATA[4];
                int error = readMessage.DATA[5];
                int warning = readMessage.DATA[6];

                // Bit 0x10 of the error byte means no magnet. Warning bits 0-1 set the low-limit
                // flag, and bits 2-3 set the high-limit flag.
                bool noMagnetDetected = (error & 0x10) != 0;
                bool lowLimit = (warning & 0x02) != 0 || (warning & 1) != 0;
                bool highLimit = (warning & 0x08) != 0 || (warning & 0x04) != 0;

                // The first colour marks a set flag and the second a clear one. The error
                // indicator turns on for any nonzero error byte.
                _window.NoMagnetText.Background = (Brush)new BrushConverter().ConvertFromString((noMagnetDetected) ? "#D13438" : "#107C10");
                _window.ErrorText.Background = (Brush)new BrushConverter().ConvertFromString((error > 0) ? "#D13438" : "#107C10");
                _window.LLText.Background = (Brush)new BrushConverter().ConvertFromString((lowLimit) ? "#D13438" : "#107C10");
                _window.HLText.Background = (Brush)new BrushConverter().ConvertFromString((highLimit) ? "#D13438" : "#107C10");
                return pos_meas;
            }
            return -1;
        }

        /// <summary>
        /// Makes the no-magnet, limit and error indicators visible.
        /// </summary>
        public override void Connect()
        {
            _window.NoMagnetText.Visibility = Visibility.Visible;
            _window.LLText.Visibility = Visibility.Visible;
            _window.HLText.Visibility = Visibility.Visible;
            _window.ErrorText.Visibility = Visibility.Visible;
        }

        public override async void DefaultMemoryConfig()
        {
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00 }, false);
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x01, 0x11, 0x01, 0x00, 0x00, 0x00, 0x00 }, false);
        }

        public override async void StartData()
        {
            await _window.sendMessage(417333223, 1, new byte[] { 0x7F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, true);
        }

        public override async void StopData()
        {
            await _window.sendMessage(417333223, 8, new byte[] { 0xFF, 0xFF, 0xFF, 0xF0, 0xFF, 0xFF, 0xFF, 0xFF }, true);
        }
        public override async void OnWriteAddress(uint newAddress)
        {
            // Caps the address at 1663 before sending the password and the fixed frame to it.
            _window.currentAddress = Math.Min(newAddress, 1663);
            await _window.SendPassword();
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 }, false);
        }
    }
}
