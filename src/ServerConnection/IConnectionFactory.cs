using System.IO;

namespace CyleNia.ServerConnection
{
    /// <summary>Opens a new link to the server for each TalkWithServer.</summary>
    public interface IConnectionFactory
    {
        /// <summary>Blocks until the link is open; throws when it can't be opened.</summary>
        Stream CreateConnection();
    }
}
