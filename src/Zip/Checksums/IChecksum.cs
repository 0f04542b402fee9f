namespace GameUpdater.Zip.Checksums
    {
    /// <summary>
    /// Computes a data checksum of a data stream. 
    /// </summary>
    public interface IChecksum
        {
        /// <summary>
        /// Returns the data checksum computed so far.
        /// </summary>
        long Value { get; }

        /// <summary>
        /// Resets the data checksum as if no update was ever called.
        /// </summary>
        void Reset();

        /// <summary>
        /// Updates the checksum with the int bval.
        /// </summary>
        ///
        /// <param name = "value">
        /// the byte is taken as the lower 8 bits of value
        /// </param>
        void Update(int value);

        /// <summary>
        /// Updates the checksum with the bytes taken from the array.
        /// </summary>
        ///
        /// <param name="buffer"> 
        /// buffer an array of bytes
        /// </param>
        void Update(byte[] buffer);

        /// <summary>
        /// Adds the byte array to the data checksum.
        /// </summary>
        /// <param name="buffer">
        /// The buffer which contains the data
        /// </param>
        /// <param name="offset">
        /// The offset in the buffer where the data starts
        /// </param>
        /// <param name="count">
        /// the number of bytes of data to use for the update
        /// </param>
        void Update(byte[] buffer, int offset, int count);
        }
    }
