/*
 * Defines the one-byte codes that start each control message, and the outcomes reported for
 * requests. HighLevelClient writes a MessageIdentifier as the first payload byte, so each number
 * must match what the receiving side decodes. Existing values must not be renumbered.
 */
namespace MivoVel.Engine.Networking
{
    /// <summary>
    /// Defines a finite set of message identifiers.
    /// </summary>
    public enum MessageIdentifier : byte
    {
        Unknown                     = 0x00,
        CreateRequest               = 0x01,
        RequestProgress             = 0x02,
        CancelRequest               = 0x03,
        PauseRequest                = 0x04,
        ResumeRequest               = 0x05,
        RequestResponse             = 0x06,
        ContentManifestEntry        = 0x07,
        ConsumeContent              = 0x08,
        RequestManifest             = 0x09,
        ExtractContent              = 0x0A,
        ManifestReady               = 0x0B,
        Configure                   = 0x0C,
        RequestZipFilename          = 0x0D,
        ZipFilenameResponse         = 0x0E,
        ExternalConsume             = 0x0F
    }

    /// <summary>
    /// Byte-sized outcomes reported back for a request; AlreadyCreated is separate from Created.
    /// </summary>
    public enum RequestResponse : byte
    {
        Unknown         = 0x00,
        Created         = 0x01,
        Cancelled       = 0x02,
        Paused          = 0x03,
        Resumed         = 0x04,
        Completed       = 0x05,
        AlreadyCreated  = 0x06
    }
}
