using System;

namespace GameUpdater.Zip.Zip
    {
    /// <summary>
    /// Identifies the encryption algorithm used for an entry.
    /// </summary>
    /// <remarks>
    /// Not part of crypto namespace but included here because its only used for zip headers.
    /// </remarks>
    public enum EncryptionAlgorithm
        {
        /// <summary>
        /// No encryption
        /// </summary>
        None = 0,
        /// <summary>
        /// PkzipClassic or 'traditional' encryption.  Having this here is not strictly correct since its not part of AES
        /// </summary>
        PkzipClassic = 1,
        /// <summary>
        /// DES encryption
        /// </summary>
        // ReSharper disable once InconsistentNaming
        Des = 0x6601,
        /// <summary>
        /// RC2 encryption
        /// </summary>
        // ReSharper disable once InconsistentNaming
        RC2 = 0x6602,
        /// <summary>
        /// Triple DES encryption with 168 bit keys
        /// </summary>
        TripleDes168 = 0x6603, // uses 3 keys...
        /// <summary>
        /// Triple DES with 112 bit key material
        /// </summary>
        TripleDes112 = 0x6609, // ...or 2 keys
        /// <summary>
        /// Advanced Encryption Standard 128 bit encryption
        /// </summary>
        Aes128 = 0x660e,
        /// <summary>
        /// Advanced Encryption Standard 192 bit encryption
        /// </summary>
        Aes192 = 0x660f,
        /// <summary>
        /// Advanced Encryption Standard 256 bit encryption
        /// </summary>
        Aes256 = 0x6610,
        /// <summary>
        /// RC2 corrected encryption
        /// </summary>
        // ReSharper disable once InconsistentNaming
        RC2Corrected = 0x6702,
        /// <summary>
        /// Blowfish encryption
        /// </summary>
        Blowfish = 0x6720,
        /// <summary>
        /// Twofish encryption
        /// </summary>
        Twofish = 0x6721,
        /// <summary>
        /// RC4 encryption
        /// </summary>
        // ReSharper disable once InconsistentNaming
        RC4 = 0x6801,
        /// <summary>
        /// An unknown algorithm
        /// </summary>
        Unknown = 0xffff,
        }

    /// <summary>
    /// General purpose bit flags for the local file header. Indicate compression options
    /// </summary>
    [Flags]
    public enum GeneralBitFlags
        {
        /// <summary>
        /// Indicates entry is encrypted
        /// </summary>
        Encrypted = 0x0001,

        /// <summary>
        /// Indicates controlling the setting of bits 1 and 2 defined in PKZip specification.
        /// </summary>
        Method = 0x0006,

        /// <summary>
        /// Indicates that a data descriptor follows the file data.
        /// </summary>
        Descriptor = 0x0008,

        /// <summary>
        /// Indicates the use of enhanced deflation
        /// </summary>
        ReservedPKware4 = 0x0010,

        /// <summary>
        /// Used for Pkware compressed archives.  NOT IMPLEMENTED.
        /// </summary>
        Patched = 0x0020,

        /// <summary>
        /// Indicates strong encryption as defined in the PKZip specification.
        /// </summary>
        StrongEncryption = 0x0040,

        /// <summary>
        /// Reserved bit 7
        /// </summary>
        Unused7 = 0x0080,

        /// <summary>
        /// Reserved bit 8
        /// </summary>
        Unused8 = 0x0100,

        /// <summary>
        /// Reserved bit 9
        /// </summary>
        Unused9 = 0x0200,

        /// <summary>
        /// Reserved bit 10
        /// </summary>
        Unused10 = 0x0400,

        /// <summary>
        /// Indicates that name and comments are encoded in unicode UTF8.
        /// </summary>
        UnicodeText = 0x0800,

        /// <summary>
        /// Indicates the use of enhanced compression of deflated data.
        /// </summary>
        EnhancedCompress = 0x1000,

        /// <summary>
        /// Used to mask fields in the local header that are not reliable as they
        /// may be changed after compression.  This allows zip archives to be streamed
        /// more efficiently.
        /// </summary>
        HeaderMasked = 0x2000,

        /// <summary>
        /// Reserved bit 14.
        /// </summary>
        ReservedPkware14 = 0x4000,

        /// <summary>
        /// Reserved bit 15.
        /// </summary>
        ReservedPkware15 = 0x8000
        }

    /// <summary>
    /// Identifies the compression method used for an entry
    /// </summary>
    public enum CompressionMethod
        {
        /// <summary>
        /// The entry is stored (no compression)
        /// </summary>
        Stored = 0,

        /// <summary>
        /// The entry is Deflated
        /// </summary>
        Deflated = 8,

        /// <summary>
        /// Deflate64 compression.
        /// </summary>
        Deflate64 = 9,

        /// <summary>
        /// The entry was using BZIP2 compression
        /// </summary>
        BZip2 = 11,

        /// <summary>
        /// The entry is an AES encrypted wrapper
        /// </summary>
        WinZipAES = 99,
        }

    /// <summary>
    /// The kind of update to apply.
    /// </summary>
    public enum FileUpdateMode
        {
        /// <summary>
        /// Perform all updates on temporary files ensuring that the original file is saved.
        /// </summary>
        Safe,

        /// <summary>
        /// Update the archive directly, which is faster but less safe.
        /// </summary>
        Direct,
        }
    }
