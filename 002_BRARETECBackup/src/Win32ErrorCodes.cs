/*
 * The Win32 error codes the data service answers when it creates a backup location.
 */
namespace BRARETEC.Backup
{
    internal enum Win32ErrorCodes
    {
        NO_ERROR = 0,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_NAME = 123,
        ERROR_BAD_PATHNAME = 161,
        ERROR_FILENAME_EXCED_RANGE = 206,
        ERROR_DIRECTORY = 267
    }
}
