/*
 * Decodes position frames for the ESeries protocol using the same layout as CanOpen, but takes the
 * node ID from MainWindow.readAddress instead of a text box. Start and stop send the same two
 * frames on ID 0 that CanOpen sends. An address change saves under the old address before
 * switching. DefaultMemoryConfig, ReadAll and WriteAll do nothing here.
 */
namespace PCAN
{
    using System;
    using System.Linq;
    using System.Windows;
    using static PCAN.MainWindow;
    internal class ESeries : Protocol
    {
        private MainWindow _window;
        public override string Name { get => "ESeries"; }
        public ESeries(MainWindow window)
        {
            _window = window;
            this.Connect();
        }

        public override void Connect()
        {
            _window.NoMagnetText.Visibility = Visibility.Hidden;
            _window.LLText.Visibility = Visibility.Hidden;
            _window.HLText.Visibility = Visibility.Hidden;
            _window.ErrorText.Visibility = Visibility.Hidden; 
        }

        /// <summary>
        /// Matches ID 0x180 plus readAddress, so readAddress 5 accepts only 0x185. Bytes 0 to 3
        /// give the position in tenths as an unsigned value, and bytes 4 and 5 give the signed
        /// velocity shown in MagnetVelocityText. Any other frame returns -1.
        /// </summary>
        public override double DecodeDataPacket(TPCANMsg readMessage)
        {
            uint nodeId;
            try
            {
                nodeId = _window.readAddress;
            }
            catch
            {
                return -1;
            }

            if (readMessage.ID == 0x180 + nodeId)
            {
                Int32 sensorMeasurement = readMessage.DATA[0] | (readMessage.DATA[1] << 8) |
                                          (readMessage.DATA[2] << 16) | (readMessage.DATA[3] << 24);

                int velocity = readMessage.DATA[4];
                if (readMessage.DATA[5] == 0xFF)
                { 
                    velocity *= -1;
                }

                _window.MagnetVelocityText.Text = velocity.ToString();

                return (uint)sensorMeasurement / 10.0;

            }

            return -1;

        }

        public override void DefaultMemoryConfig()
        {
        }

        public override bool IsValidUpdateRate()
        {
            return false;
        }

        public override async void OnWriteAddress(uint newAddress)
        {
            await _window.SendPassword();
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 }, false);

            // Caps the new address at 0x67F, as CanOpen.OnWriteAddress does.
            _window.currentAddress = Math.Min(newAddress, 0x67F);
        }

        public override void ReadAll()
        {
        }

        public override async void StartData()
        {
            await _window.sendMessage(0, 2, new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, false);
        }

        public override async void StopData()
        {
            await _window.sendMessage(0, 2, new byte[] { 0x80, 0x00, 0x00, 0x00, 0x0D, 0x00, 0x00, 0x00 }, false);
        }

        public override void WriteAll()
        {
        }
    }
}
