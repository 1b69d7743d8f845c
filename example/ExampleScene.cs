using AGXUnity.Collide;
using AGXUnity.Model;
using UnityEngine;
using VehicleDynamics;

/// <summary>
/// The scene as a Unity scene file would hold it: two terrains side by side, the vehicle standing on
/// terrain 2, the deformable terrain manager and the installer that starts it, a shovel that digs
/// both terrains and a hopper that takes the particles of terrain 1.
/// </summary>
public class ExampleScene
{
    /// <summary>
    /// The terrains of ids 1 and 2.
    /// </summary>
    public DeformableTerrain Terrain1, Terrain2;

    /// <summary>
    /// The manager of the deformable terrains.
    /// </summary>
    public DeformableTerrainManager Manager;

    /// <summary>
    /// The vehicle the user drives.
    /// </summary>
    public Vehicle Vehicle;

    /// <summary>
    /// The script that prints the shovel's load.
    /// </summary>
    public MultipleShovelLoad ShovelLoad;

    /// <summary>
    /// The hopper's particle detector.
    /// </summary>
    public HopperParticlesDetector Hopper;

    /// <summary>
    /// Builds the scene.
    /// </summary>
    public ExampleScene()
    {
        Terrain1 = CreateTerrain(1, new Vector3(0, 0, 0));
        Terrain2 = CreateTerrain(2, new Vector3(40, 0, 0));

        Vehicle = new GameObject("Vehicle").AddComponent<Vehicle>();
        Vehicle.Model3D = new GameObject("Model3D") { layer = LayerMask.NameToLayer("P_UserVehicle") };
        Vehicle.Model3D.transform.SetParent(Vehicle.transform);
        Vehicle.Model3D.transform.position = new Vector3(56, 6, 16);
        Vehicle.Model3D.AddComponent<BoxCollider>().size = new Vector3(2, 1, 4);

        Manager = new GameObject("DeformableTerrainManager").AddComponent<DeformableTerrainManager>();
        SceneInstaller installer = new GameObject("SceneInstaller").AddComponent<SceneInstaller>();
        installer.deformableTerrainManager = Manager;
        installer.mainVehicle = Vehicle;

        GameObject shovel = new GameObject("Shovel");
        ShovelLoad = shovel.AddComponent<MultipleShovelLoad>();
        ShovelLoad.shovel = shovel.AddComponent<DeformableTerrainShovel>();
        ShovelLoad.terrain = new[] { Terrain1, Terrain2 };
        ShovelLoad.terrain1 = Terrain1;
        ShovelLoad.terrain2 = Terrain2;

        GameObject hopper = new GameObject("Hopper");
        hopper.AddComponent<Shape>();
        Hopper = hopper.AddComponent<HopperParticlesDetector>();
        Hopper.terrain = Terrain1;
    }

    /// <summary>
    /// Sends a message to every object of the scene, as Unity does for Start and Update.
    /// </summary>
    public static void SendToAll(string methodName)
    {
        foreach (Transform transform in Object.FindObjectsOfType<Transform>())
        {
            transform.gameObject.SendMessage(methodName);
        }
    }

    private static DeformableTerrain CreateTerrain(int terrainId, Vector3 position)
    {
        GameObject gameObject = new GameObject("Terrain" + terrainId) { layer = LayerMask.NameToLayer("P_Ground") };
        gameObject.transform.position = position;

        // A 33x33 heightmap over 32x32 m, flat at half its 10 m height.
        TerrainData terrainData = new TerrainData { heightmapResolution = 33, size = new Vector3(32, 10, 32) };
        float[,] heights = new float[33, 33];
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i / 33, i % 33] = 0.5f;
        }
        terrainData.SetHeights(0, 0, heights);

        gameObject.AddComponent<Terrain>().terrainData = terrainData;
        gameObject.AddComponent<TerrainCollider>();
        gameObject.AddComponent<DeformableTerrainDescriptor>().TerrainId = terrainId;
        return gameObject.AddComponent<DeformableTerrain>();
    }
}
