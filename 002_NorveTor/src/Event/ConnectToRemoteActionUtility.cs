/*
 * Adds the remote UNC path to the ActionUtility base for a connect-to-remote dialog request.
 */
namespace NorveTor.Event
{
    public class ConnectToRemoteActionUtility : ActionUtility
    {
        public string RemoteUNC { get; set; }
    }
}
