using VehicleDynamics;

namespace TellaDor.Services
{
    /// <summary>
    /// Knows the vehicle the user drives and tells its subscribers when one is set.
    /// </summary>
    public class VehicleService : IVehicleService
    {
        private event System.Action onVehicleReady;

        /// <summary>
        /// The vehicle the user drives, or null.
        /// </summary>
        public Vehicle MainVehicle { get; private set; }

        /// <summary>
        /// Calls the handler now when a main vehicle is set, and later each time one is set.
        /// </summary>
        public void SubscribeVehicleReady(System.Action handler)
        {
            onVehicleReady += handler;
            if (MainVehicle != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Sets the main vehicle and tells the subscribers.
        /// </summary>
        public void SetMainVehicle(Vehicle vehicle)
        {
            MainVehicle = vehicle;
            onVehicleReady?.Invoke();
        }
    }
}
