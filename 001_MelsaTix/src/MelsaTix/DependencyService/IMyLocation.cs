using System;

namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Location fix passed by IMyLocation.
    /// </summary>
    public interface ILocationEventArgs
    {
        double lat { get; set; }
        double lng { get; set; }
        double speed { get; set; }
        DateTime timestamp { get; set; }
    }

    /// <summary>
    /// Device location.
    /// </summary>
    public interface IMyLocation
    {
        event EventHandler<ILocationEventArgs> locationObtained;

        void ObtainMyLocation();
    }
}
