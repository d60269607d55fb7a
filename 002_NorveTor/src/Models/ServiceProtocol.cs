/*
 * Two service protocols: RESTful is 0 and WebDav is 1.
 */
namespace NorveTor.Models
{
    public enum ServiceProtocol
    {
        RESTful,
        WebDav,
    }
}
