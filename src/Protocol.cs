namespace PCAN
{
    /// <summary>
    /// A sensor protocol that MainWindow connects with: it decodes the sensor's frames and sends its
    /// commands.
    /// </summary>
    public abstract class Protocol
    {
        public abstract string Name { get; }

        public abstract void Connect();

        /// <summary>
        /// Returns the position that the frame carries, or -1 for a frame of another kind.
        /// </summary>
        public abstract double DecodeDataPacket(MainWindow.TPCANMsg readMessage);

        public abstract void DefaultMemoryConfig();

        public abstract void StartData();

        public abstract void StopData();

        public abstract void OnWriteAddress(uint newAddress);

        public virtual void ReadAll()
        {
        }

        public virtual void WriteAll()
        {
        }

        public virtual bool IsValidUpdateRate()
        {
            return true;
        }
    }
}
