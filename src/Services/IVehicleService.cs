using VehicleDynamics;

namespace TellaDor.Services
{
    /// <summary>
    /// Knows the vehicle the user drives.
    /// </summary>
    public interface IVehicleService
    {
        /// <summary>
        /// The vehicle the user drives, or null.
        /// </summary>
        Vehicle MainVehicle { get; }

        /// <summary>
        /// Calls the handler when a main vehicle is ready.
        /// </summary>
        void SubscribeVehicleReady(System.Action handler);
    }
}
