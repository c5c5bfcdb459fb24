/*
 * Looks up the application that opens a given file extension; null means none.
 */
namespace LocalFiles.Common.Interfaces;

public interface IDefaultApplication
{
    string? GetDefaultApplicationForExtension(string extension);
}
