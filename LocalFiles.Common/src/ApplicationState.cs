/*
 * Names the application's run states; numbering starts at one, so zero matches no member.
 */
namespace LocalFiles.Common;

public enum ApplicationState
{
    Idle = 1,
    Processing,
    Error,
    Exit
}
