using UnityEngine;

namespace VehicleDynamics
{
    /// <summary>
    /// A vehicle of the scene.
    /// </summary>
    public class Vehicle : MonoBehaviour
    {
        /// <summary>
        /// The 3D model of the vehicle, whose box colliders are its body.
        /// </summary>
        public GameObject Model3D;
    }
}
