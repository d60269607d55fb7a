/*
 * Custom WebDAV server kinds with explicit values 0 to 2.
 */
namespace NorveTor.Models
{
    public enum WebDavCustomType
    {
        Unknown = 0,
        OwnCloud = 1,
        NextCloud = 2
    }
}
