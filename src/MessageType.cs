/*
 * Names message kinds with fixed integer values; Unknown is 0, so a default MessageType holds
 * Unknown.
 */
namespace KePubReaderControl
{
    public enum MessageType
    {
        Unknown                     = 0,
        GenericMessage              = 1,
        StringToRead                = 2,
        LoadingComplete             = 3,
        NewSelectionDetected        = 4,
        ReadingStopped              = 5
    }
}
