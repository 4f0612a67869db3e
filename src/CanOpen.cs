/*
 * Decodes position frames from a CANopen sensor and sends the start, stop, memory-config and
 * address-save commands through MainWindow. A frame counts only when its ID equals 0x180 plus the
 * node ID typed in the window's NodeIdTextBox. A matching frame yields the position and updates
 * the velocity text. Any other frame yields -1. Connect runs from the constructor and hides four
 * status texts. Each command is sent from an async void method, so callers cannot await it.
 */
using System;
using System.Linq;
using System.Windows;
using static PCAN.MainWindow;

namespace PCAN
{
    internal class CanOpen : Protocol
    {
        private MainWindow _window;
        public override string Name { get => "CAN Open"; }
        public CanOpen(MainWindow window)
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
        /// Returns the position in tenths: bytes 0 to 3 are read little-endian as an unsigned value
        /// and divided by 10, so E8 03 00 00 gives 1000 and returns 100.0. A node ID of "0x1A" or
        /// "1A" parses to 26, so only ID 0x19A matches. Empty text, a bare "0x", non-hex text or an
        /// overflowing node ID returns -1, the same value as a non-matching frame.
        /// </summary>
        public override double DecodeDataPacket(TPCANMsg readMessage)
        {
            try
            {
                string nodeIdHex = _window.NodeIdTextBox.Text?.Trim();

                if (string.IsNullOrWhiteSpace(nodeIdHex))
                {
                    throw new FormatException("Node ID is empty.");
                }

                if (nodeIdHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    if (nodeIdHex.Length <= 2)
                    {
                        throw new FormatException("Invalid hex format.");
                    }
                    nodeIdHex = nodeIdHex.Substring(2); // Remove "0x" safely
                }

                int nodeId = Convert.ToInt32(nodeIdHex, 16); // May throw FormatException or OverflowException

                if (readMessage.ID == 0x180 + nodeId)
                {
                    int sensorMeasurement = readMessage.DATA[0] | (readMessage.DATA[1] << 8) |
                                            (readMessage.DATA[2] << 16) | (readMessage.DATA[3] << 24);

                    // Byte 4 is the speed magnitude, and byte 5 equal to 0xFF marks it negative;
                    // for example 05 FF shows -5 and 05 00 shows 5.
                    int velocity = readMessage.DATA[4];
                    if (readMessage.DATA[5] == 0xFF)
                    {
                        velocity *= -1;
                    }

                    _window.MagnetVelocityText.Text = velocity.ToString();

                    return (uint)sensorMeasurement / 10.0;
                }
                else
                {
                    return -1;
                }
            }
            // Handle any potential exception
            catch (FormatException)
            {
                return -1;
            }
            catch (OverflowException)
            {
                return -1;
            }
            catch (ArgumentOutOfRangeException)
            {
                return -1;
            }

        }

        public override async void DefaultMemoryConfig()
        {
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x01, 0x11, 0x01, 0x00, 0x00, 0x00, 0x00 }, false);
        }

        public override void ReadAll()
        {
            Console.WriteLine("Reading all data from CAN...");
        }

        public override void WriteAll()
        {
            Console.WriteLine("Writing all data to CAN...");
        }

        public override bool IsValidUpdateRate()
        {
            return false;
        }

        public override async void StartData()
        {
            await _window.sendMessage(0, 2, new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, false);
        }

        public override async void StopData()
        {
            await _window.sendMessage(0, 2, new byte[] { 0x80, 0x00, 0x00, 0x00, 0x0D, 0x00, 0x00, 0x00 }, false);
        }

        /// <summary>
        /// Sends the password and a save frame to the current address before switching. It then
        /// adopts the new address capped at 0x67F, so 0x700 becomes 0x67F while 0x601 is kept.
        /// </summary>
        public override async void OnWriteAddress(uint newAddress)
        {
            await _window.SendPassword();
            await _window.sendMessage(_window.currentAddress, 8, new byte[] { 0x22, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 }, false);

            _window.currentAddress = Math.Min(newAddress, 0x67F);
        }
    }
}
