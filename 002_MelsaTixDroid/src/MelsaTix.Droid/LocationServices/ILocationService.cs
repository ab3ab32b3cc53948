/*
 * Declares a location service's settable server configuration and database.
 */
using DraviLin.DataStore;

namespace MelsaTix.Droid.LocationServices
{
    public interface ILocationServiceInterface
    {
         ServerConfigData ServerConfig { get; set; }
         MelsaTixDatabase Database { get; set; }
    }
}
