using TellaDor.Services;
using UnityEngine;
using VehicleDynamics;
using Zenject;

/// <summary>
/// Starts the scene: binds the services, injects and initializes the <see cref="DeformableTerrainManager"/> and sets the main vehicle.
/// </summary>
public class SceneInstaller : MonoBehaviour
{
    /// <summary>
    /// The manager of the scene's deformable terrains, set in the scene.
    /// </summary>
    public DeformableTerrainManager deformableTerrainManager;

    /// <summary>
    /// The vehicle the user drives, set in the scene.
    /// </summary>
    public Vehicle mainVehicle;

    void Start()
    {
        DiContainer container = new DiContainer();
        VehicleService vehicleService = new VehicleService();
        container.BindInstance<IVehicleService>(vehicleService);
        container.BindInstance<IGUIService>(new GUIService());
        container.BindInstance<ILocalizationService>(new LocalizationService());

        container.Inject(deformableTerrainManager);
        deformableTerrainManager.Initialize();

        vehicleService.SetMainVehicle(mainVehicle);
    }
}
