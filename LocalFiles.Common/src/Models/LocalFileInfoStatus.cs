/*
 * Sync states of a local file; Synchronized, valued zero, is the enum's default.
 */
namespace LocalFiles.Common.Models
{
    public enum LocalFileInfoStatus
    {
        Synchronized = 0,
        Modified = 1,
        WaitingForDownload = 2,
        Conflicted = 3
    }
}
