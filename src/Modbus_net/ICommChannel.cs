namespace Modbus_net
{
    /// <summary>
    /// Interface to a communication channel.
    /// </summary>
    public interface ICommChannel
    {
        /// <summary>
        /// Opens a channel.
        /// </summary>
        void Open();
        /// <summary>
        /// Re-Opens the last opened channel.
        /// </summary>
        void Reopen();
        /// <summary>
        /// Close a channel.
        /// </summary>
        void Close();
        /// <summary>
        /// Flush the communication channel, if necessary.
        /// </summary>
        void Flush();

        /// <summary>
        /// Returns true, if the communication channel is open.
        /// </summary>
        bool IsOpen { get;}
        /// <summary>
        /// Set/get the amount of time to wait for a connection.
        /// </summary>
        uint ConnectTimeout { get; set; }
        /// <summary>
        /// Set/get the amount of time to wait for a write to occur aftero the channel has been established.
        /// If no write occurs then also no read will occur.
        /// </summary>
        uint WriteTimeout { get; set; }
        /// <summary>
        /// Set/get the amount of time to wait for a response to arrive before the data shouldbe resend.
        /// </summary>
        uint ReadTimeout { get; set; }

        /// <summary>
        /// True, if the communication channel used the character time instead of the read timeout.
        /// </summary>
        bool UseCharacterTimeout { get;}
        /// <summary>
        /// True, if a read-timeout will cause a reconnect.
        /// </summary>
        bool UseAutoReconnect { get; }

        /// <summary>
        /// The name identifies the channel, for example a port name or an endpoint, in log output.
        /// </summary>
        string ChannelName { get; }

        /// <summary>
        /// Calculates the amount of time until a series of qunatities of bytes will be transmitted.
        /// </summary>
        /// <param name="nrOfCharacters">the number of bytes</param>
        /// <returns>returns the time</returns>
        uint CharacterTime(uint nrOfCharacters);
        /// <summary>
        /// Writes data.
        /// </summary>
        /// <param name="data">the bytearray</param>
        /// <param name="start">start index in the bytearray</param>
        /// <param name="length">number of relevant bytes</param>
        void Write(byte[] data, int start, int length);
        /// <summary>
        /// reads data. 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="start"></param>
        /// <param name="maxSize"></param>
        /// <returns>the number of bytes read</returns>
        ushort Read(ref byte[] data, int start, int maxSize);
    }
}
