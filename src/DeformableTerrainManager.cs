using AGXUnity;
using AGXUnity.Model;
using UnityEngine;
using Zenject;
using VehicleDynamics;
using System.Linq;
using System.Collections.Generic;
using agxTerrain;
using System.IO;
using TellaDor.Services;
using System.Threading.Tasks;
using agx;
using System.IO.Compression;
using MackySoft.XPool.Collections;
using System.Collections.Concurrent;
using System;
using Terrain = UnityEngine.Terrain;

/// <summary>
/// Manages the initialization and interactions with deformable terrains in the scene
/// </summary>
public class DeformableTerrainManager : MonoBehaviour
{
    [Inject]
    private readonly IVehicleService vehicleService;

    [Inject]
    private readonly IGUIService guiService;

    [Inject]
    private readonly ILocalizationService localizationService;

    /// <summary>
    /// Changes of this many vertices or fewer are ignored in a step, so small diggings are never
    /// reported by GetModifiedVertices and never trigger OnTerrainModified.
    /// </summary>
    private const int modifiedVerticesThreshold = 30; // If the modified vertices count is smaller than this threshold, we assume no vertices have been modified to avoid a huge list

    public Dictionary<int, DeformableTerrain> DeformableTerrains { get; set; } = new Dictionary<int, DeformableTerrain>();
    public Dictionary<int, float[,]> InitialHeights { get; set; } = new Dictionary<int, float[,]>();
    public Dictionary<int, Terrain> Terrains { get; set; } = new Dictionary<int, Terrain>();

    public event System.Action<int, List<TerrainVertex>> OnTerrainModified;
    public event System.Action<int> OnTerrainModificationsStopped;
    public event System.Action<int> OnTerrainReset;

    private Dictionary<int, bool> modifyingTerrain = new Dictionary<int, bool>();

    private List<BoxCollider> uvColliders = new List<BoxCollider>();
    private float resetRaycastMaxDistance = 10f;
    private int resetRaycastHeight;
    private LayerMask terrainMask;

    private bool _getModVertexParallel;
    private bool _setModVertexParallel;
    private bool _modVertexSinceConnectionParallel = true;

	/// <summary>
	/// Initializes deformable terrains. At simulation start we retrieve all the necessary references from the ones in the scene.
	/// </summary>
	public void Initialize()
    {
        DeformableTerrainDescriptor[] deformableTerrainDescriptors = GameObject.FindObjectsOfType<DeformableTerrainDescriptor>();
        foreach (var terrainDescriptor in deformableTerrainDescriptors)
        {
            // Add a reference to the regular Terrain component
            if (terrainDescriptor.TryGetComponent<Terrain>(out Terrain terrain))
            {
                // Add throws on a repeated TerrainId, so each descriptor in the scene needs a
                // distinct id.
                Terrains.Add(terrainDescriptor.TerrainId, terrain);

                TerrainData terrainData = terrain.terrainData;
                // Heights are captured once here as the reference state;
                // ModifiedVerticesSinceConnection and ResetTerrainHeights compare with or restore
                // this copy.
                float[,] heights = terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);
                InitialHeights.Add(terrainDescriptor.TerrainId, heights);

                // Add a reference to the AGXDeformableTerrain component
                if (terrainDescriptor.TryGetComponent<DeformableTerrain>(out DeformableTerrain deformableTerrain))
                {
                    DeformableTerrains.Add(terrainDescriptor.TerrainId, deformableTerrain);
                }

                // Only terrains that have a Terrain component get a flag; OnSimulationPost reads
                // this flag for every DeformableTerrains key.
                modifyingTerrain[terrainDescriptor.TerrainId] = false;
            }
        }

        vehicleService.SubscribeVehicleReady(OnVehicleReady);

        terrainMask = LayerMask.GetMask("P_Ground");
    }

    /// <summary>
    /// Retrieves the <see cref="BoxCollider"/>s that represent the UV from the current vehicle model.
    /// These collider need to have the "P_UserVehicle" layer.
    /// </summary>
    private void OnVehicleReady()
    {
        if (vehicleService.MainVehicle != null)
        {
            // Only colliders on the "P_UserVehicle" layer are used for the standing check;
            // uvColliders stays empty until a main vehicle is ready.
            uvColliders = vehicleService.MainVehicle.Model3D.GetComponentsInChildren<BoxCollider>().Where(boxCollider => boxCollider.gameObject.layer == LayerMask.NameToLayer("P_UserVehicle")).ToList();
        }
    }

    /// <summary>
    /// Returns a list of the modified <see cref="TerrainVertex"/>s between the current state of the terrain and the initial state.
    /// Those modified <see cref="TerrainVertex"/> will be streamed so that the destination player's terrain can be modified accordingly.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list with the all the <see cref="TerrainVertex"/>s modified with respect to the initial state.</returns>
    public List<TerrainVertex> ModifiedVerticesSinceConnection(int terrainId)
    {
        if (!_modVertexSinceConnectionParallel)
            return ModifiedVerticesSinceConnection_Pool(terrainId);
        else
            return ModifiedVerticesSinceConnection_Parallel(terrainId);
    }

    /// <summary>
    /// Returns a list of the modified <see cref="TerrainVertex"/>s between the current state of the terrain and the initial state.
    /// This method use parallelism. This method is more CPU-consuming if there is a large amount of modified vertices.
    /// Alternatively, we could make use of the Tessellation methods of AGX but we would need to convert the terrain, which causes slow-motions.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list with the all the <see cref="TerrainVertex"/>s modified with respect to the initial state.</returns>
    private List<TerrainVertex> ModifiedVerticesSinceConnection_Parallel(int terrainId)
    {
        float[,] currentHeights = GetTerrainHeights(terrainId);
        float[,] initialHeights = InitialHeights[terrainId];

        ConcurrentBag<TerrainVertex> modifiedVerticesBag = new ConcurrentBag<TerrainVertex>();

        Parallel.For(0, currentHeights.GetLength(0), (x) =>
        {
            for (int y = 0; y < currentHeights.GetLength(1); y++)
            {
                // Exact float comparison: any height difference from the recorded start, however
                // small, counts as modified.
                if (currentHeights[x, y] != initialHeights[x, y])
                {
                    modifiedVerticesBag.Add(new TerrainVertex(x, y, currentHeights[x, y]));
                }
            }
        });

        // Order of the returned list is not defined because it comes from a ConcurrentBag.
        return modifiedVerticesBag.ToList();
    }

    /// <summary>
    /// Returns a list of the modified <see cref="TerrainVertex"/>s between the current state of the terrain and the initial state.
    /// This method does not use parallelism. This method is less CPU-consuming up to a large amount of modified vertices.
    /// Alternatively, we could make use of the Tessellation methods of AGX but we would need to convert the terrain, which causes slow-motions.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list with the all the <see cref="TerrainVertex"/>s modified with respect to the initial state.</returns>
    private List<TerrainVertex> ModifiedVerticesSinceConnection_Pool(int terrainId)
    {
        float[,] currentHeights = GetTerrainHeights(terrainId);
        float[,] initialHeights = InitialHeights[terrainId];

        // The rented list belongs to the caller, who decides whether to return it to the pool.
        List<TerrainVertex> modifiedVertices = ListPool<TerrainVertex>.Shared.Rent();
        modifiedVertices.Clear();

        for (int x = 0; x < currentHeights.GetLength(0); x++)
        {
            for (int y = 0; y < currentHeights.GetLength(1); y++)
            {
                if (currentHeights[x, y] != initialHeights[x, y])
                {
                    modifiedVertices.Add(new TerrainVertex(x, y, currentHeights[x, y]));
                }
            }
        }

        return modifiedVertices;
    }

    /// <summary>
    /// Returns the heights of a terrain in the scene using its terrainId.
    /// </summary>
    /// <param name="terrainId">The id of the terrain.</param>
    /// <returns>A float[,] containing the heights of the vertices of a terrain.</returns>
    public float[,] GetTerrainHeights(int terrainId)
    {
        TerrainData terrainData = Terrains[terrainId].terrainData;
        return terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);
    }

    /// <summary>
    /// Modifies some vertices of a terrain in the scene by using the provided terrainId and a list of <see cref="TerrainVertex"/>.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <param name="modifiedVertices">A list with the <see cref="TerrainVertex"/>s to modify.</param>
    public void SetTerrainHeights(int terrainId, List<TerrainVertex> modifiedVertices)
    {
        TerrainData terrainData = Terrains[terrainId].terrainData;
        float[,] terrainHeights = terrainData.GetHeights(0, 0, terrainData.heightmapResolution, terrainData.heightmapResolution);

        int rows = terrainHeights.GetLength(0);
        int columns = terrainHeights.GetLength(1);

        Parallel.ForEach(modifiedVertices, modifiedVertex =>
        {
            // Out-of-range vertices are skipped instead of throwing, so a vertex list from a
            // different-resolution terrain only applies its overlapping part.
            if (modifiedVertex.x < 0 || modifiedVertex.x >= rows || modifiedVertex.y < 0 || modifiedVertex.y >= columns)
            {
                return;
            }

            // Each vertex writes its own cell, so parallel writes to the shared array do not
            // collide unless the list holds duplicate indices, in which case the last writer wins.
            terrainHeights[modifiedVertex.x, modifiedVertex.y] = modifiedVertex.height;
        });

        // The whole heightmap is written back at once, replacing everything read at the start.
        terrainData.SetHeights(0, 0, terrainHeights);
    }

    /// <summary>
    /// Resets the heights of the vertices in a <see cref="DeformableTerrain"/> using the provided terrainId.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    public void ResetDeformableTerrainHeights(int terrainId)
    {
        // Reset is refused while the vehicle stands on this terrain, since lowering or raising
        // ground under it would move it; the user gets a popup instead.
        if (!IsVehicleOverDeformableTerrain(terrainId))
        {
            DeformableTerrains[terrainId].ResetHeights();
            OnTerrainReset?.Invoke(terrainId);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2442"), localizationService.Get("Locution_2443"), 3f);
        }
    }

    /// <summary>
    /// Resets all <see cref="DeformableTerrain"/>s in the scene.
    /// </summary>
    public void ResetAllDeformableTerrainHeights()
    {
        if (!IsVehicleOverAnyDeformableTerrain())
        {
            foreach (DeformableTerrain deformableTerrain in DeformableTerrains.Values)
            {
                deformableTerrain.ResetHeights();
            }
            // -1 tells reset handlers that every terrain was reset rather than one id.
            OnTerrainReset?.Invoke(-1);
        }
        else
        {
            guiService.ShowMessageInPopupForSeconds(localizationService.Get("Locution_2444"), localizationService.Get("Locution_2445"), 3f);
        }
    }

    /// <summary>
    /// Resets all the heights of the initial state of a terrain using the provided terrainId.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    public void ResetTerrainHeights(int terrainId)
    {
        Terrains[terrainId].terrainData.SetHeights(0, 0, InitialHeights[terrainId]);
    }

    /// <summary>
    /// Subscribes to step post-collision callback of the simulation to listen to modifications of <see cref="DeformableTerrain"/>s in the scene.
    /// </summary>
    /// <param name="modifiedVerticesHandler">The handler method to call when a modification event is detected in a deformable terrain.</param>
    public void SubscribeToTerrainUpdates(
        System.Action<int, List<TerrainVertex>> modifiedVerticesHandler,
        System.Action<int> resetHandler)
    {
        // Both overloads add the same OnSimulationPost, so subscribing twice makes it run twice
        // per step until unsubscribed twice.
        Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
        OnTerrainModified += modifiedVerticesHandler;
        OnTerrainReset += resetHandler;
    }

    /// <summary>
    /// Subscribes to step post-collision callback of the simulation to listen to modifications of <see cref="DeformableTerrain"/>s in the scene.
    /// </summary>
    /// <param name="modifiedVerticesHandler">The handler method to call when a modification event is detected in a deformable terrain.</param>
    public void SubscribeToTerrainUpdates(
        System.Action<int, List<TerrainVertex>> modifiedVerticesHandler,
        System.Action<int> resetHandler,
        System.Action<int> modificationsStoppedHandler)
    {
        Simulation.Instance.StepCallbacks.SimulationPost += OnSimulationPost;
        OnTerrainModified += modifiedVerticesHandler;
        OnTerrainModificationsStopped += modificationsStoppedHandler;
        OnTerrainReset += resetHandler;
    }

    /// <summary>
    /// Unsubscribes from step post-collision callback of the simulation to stop listening to modifications of <see cref="DeformableTerrain"/>s in the scene.
    /// </summary>
    /// <param name="modifiedVerticesHandler">The handler method currently called when a modification event is detected in a deformable terrain.</param>
    public void UnsubscribeFromTerrainUpdates(
        System.Action<int, List<TerrainVertex>> modifiedVerticesHandler,
        System.Action<int> resetHandler)
    {
        Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
        OnTerrainModified -= modifiedVerticesHandler;
        OnTerrainReset -= resetHandler;
    }

    /// <summary>
    /// Unsubscribes from step post-collision callback of the simulation to stop listening to modifications of <see cref="DeformableTerrain"/>s in the scene.
    /// </summary>
    /// <param name="modifiedVerticesHandler">The handler method currently called when a modification event is detected in a deformable terrain.</param>
    public void UnsubscribeFromTerrainUpdates(
        System.Action<int, List<TerrainVertex>> modifiedVerticesHandler,
        System.Action<int> resetHandler,
        System.Action<int> modificationsStoppedHandler)
    {
        Simulation.Instance.StepCallbacks.SimulationPost -= OnSimulationPost;
        OnTerrainModified -= modifiedVerticesHandler;
        OnTerrainModificationsStopped -= modificationsStoppedHandler;
        OnTerrainReset -= resetHandler;
    }

    /// <summary>
    /// Method called on every step post-collision of the simulation. It detects whether a terrain has been modified and
    /// calls the handler subscribed before (usually <see cref="AGXDeformableTerrainSynchronizer.SendModifiedVertices(int, System.Collections.Generic.List{TerrainVertex})"/>).
    /// </summary>
    private void OnSimulationPost()
    {
        foreach (int terrainIndex in DeformableTerrains.Keys)
        {
            List<TerrainVertex> modifiedVertices = GetModifiedVertices(terrainIndex);

            if (modifiedVertices.Count > 0)
            {
                OnTerrainModified?.Invoke(terrainIndex, modifiedVertices);
                modifyingTerrain[terrainIndex] = true;
            }
            // To stop the slow motions, when the terrain is not being modified anymore, we need to sent a decompress list with no modified vertices so that the condition for executing SetModifiedVertices is not met.
            else if (modifiedVertices.Count == 0 && modifyingTerrain[terrainIndex] == true)
            {
                OnTerrainModificationsStopped?.Invoke(terrainIndex);
                modifyingTerrain[terrainIndex] = false;
            }

            // Return the list to the pool System.
            if (_getModVertexParallel == false)
                ListPool<TerrainVertex>.Shared.Return(modifiedVertices);
        }
    }

    /// <summary>
    /// Retrieves the list of the modified <see cref="TerrainVertex"/>s during a simulation step in post-collision.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list of <see cref="TerrainVertex"/>s modified during simulation step in post-collision.</returns>
    public List<TerrainVertex> GetModifiedVertices(int terrainId)
    {
        if (!_getModVertexParallel)
            return GetModifiedVertices_Pool(terrainId);
        else
            return GetModifiedVertices_Parallel(terrainId);
    }

    /// <summary>
    /// Retrieves the list of the modified <see cref="TerrainVertex"/>s during a simulation step in post-collision.
    /// This method uses parallelism.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list of <see cref="TerrainVertex"/>s modified during simulation step in post-collision.</returns>
    public List<TerrainVertex> GetModifiedVertices_Parallel(int terrainId)
    {
        List<TerrainVertex> modifiedVertices = new List<TerrainVertex>();

        ModifiedVerticesVector modifiedVerticesVector = DeformableTerrains[terrainId].Native.getModifiedVertices();
        if (modifiedVerticesVector.Count > modifiedVerticesThreshold)
        {
            DeformableTerrain sourceTerrain = DeformableTerrains[terrainId];

            // Extract heightmap scale, used to normalize
            float scale = sourceTerrain.TerrainData.heightmapScale.y;

            ConcurrentBag<TerrainVertex> concurrentVertices = new ConcurrentBag<TerrainVertex>();

            // Parallel processing for heights update
            Parallel.ForEach(modifiedVerticesVector, index =>
            {
                // Convert from terrain scale to world height and then get normalized value using the scale
                float height = (float)sourceTerrain.Native.getHeight(index) / scale;

                // To avoid collection modification exceptions
                concurrentVertices.Add(new TerrainVertex((int)index.x, (int)index.y, height));
            });

            modifiedVertices = concurrentVertices.ToList();
        }

        return modifiedVertices;
    }

    /// <summary>
    /// Retrieves the list of the modified <see cref="TerrainVertex"/>s during a simulation step in post-collision.
    /// This method does NOT use parallelism.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <returns>A list of <see cref="TerrainVertex"/>s modified during simulation step in post-collision.</returns>
    public List<TerrainVertex> GetModifiedVertices_Pool(int terrainId)
    {
        List<TerrainVertex> modifiedVertices = ListPool<TerrainVertex>.Shared.Rent();
        modifiedVertices.Clear();

        ModifiedVerticesVector modifiedVerticesVector = DeformableTerrains[terrainId].Native.getModifiedVertices();
        // Strictly greater: exactly modifiedVerticesThreshold changes still returns an empty list.
        if (modifiedVerticesVector.Count > modifiedVerticesThreshold)
        {
            DeformableTerrain sourceTerrain = DeformableTerrains[terrainId];

            // Extract heightmap scale, used to normalize
            float scale = sourceTerrain.TerrainData.heightmapScale.y;

            foreach (var index in modifiedVerticesVector)
            {
                // Convert from terrain scale to world height and then get normalized value using the scale
                float height = (float)sourceTerrain.Native.getHeight(index) / scale;

                // Indices are sent unmirrored; SetModifiedVertices mirrors them on arrival.
                modifiedVertices.Add(new TerrainVertex((int)index.x, (int)index.y, height));
            }
        }

        return modifiedVertices;
    }

    /// <summary>
    /// Modifies some vertices of a terrain in the scene by using the provided terrainId and an array of bytes containing compressed <see cref="TerrainVertex"/>s.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <param name="modifiedVertices">A list with the <see cref="TerrainVertex"/>s to modify.</param>
    public void SetModifiedVertices(int terrainId, byte[] modifiedVerticesCompressed)
    {
        if (_setModVertexParallel)
            SetModifiedVertices_Parallel(terrainId, modifiedVerticesCompressed);
        else
            SetModifiedVertices_Pool(terrainId, modifiedVerticesCompressed);
    }

    /// <summary>
    /// Modifies some vertices of a terrain in the scene by using the provided terrainId and an array of bytes containing compressed <see cref="TerrainVertex"/>s.
    /// This method uses parallelism.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <param name="modifiedVertices">A list with the <see cref="TerrainVertex"/>s to modify.</param>
    public void SetModifiedVertices_Parallel(int terrainId, byte[] modifiedVerticesCompressed)
    {
        Terrain terrain = Terrains[terrainId];

        // For some reason, some vertices indexes are inverted, so we need to invert them back again -> 128 - i - 1, 128 - j - 1
        int resolution = terrain.terrainData.heightmapResolution;

        // The decompressed output is capped at resolution*resolution*12 bytes, the size of one
        // entry per heightmap point; for a 129 resolution that is 199692 bytes, so a larger
        // payload is cut there instead of growing without bound.
        List<TerrainVertex> modifiedVertices = ConvertToVerticesList(DecompressByteArray(modifiedVerticesCompressed, MaxVerticesByteLength(resolution)));

        ConcurrentBag<TerrainVertex> heightUpdates = new ConcurrentBag<TerrainVertex>();

        // Prepare the values in parallel (modifiedVertices x,y veces)
        Parallel.ForEach(modifiedVertices, terrainVertex =>
        {
            if (terrainVertex.x < 0 || terrainVertex.x >= resolution || terrainVertex.y < 0 || terrainVertex.y >= resolution)
            {
                return;
            }

            // Incoming indices are mirrored on both axes before applying: with a resolution of
            // 129, x = 0 becomes row 128 and x = 128 becomes row 0. Bounds are checked before
            // mirroring, so the mirrored index is always inside the heightmap.
            int row = resolution - terrainVertex.x - 1;
            int column = resolution - terrainVertex.y - 1;

            heightUpdates.Add(new TerrainVertex(row, column, terrainVertex.height));
        });

        // Sequential application of heights to terrain
        // (This is the part white was paralleled in the original code. However, simpy applying the values of the vertices works well for our purposes)
        foreach (TerrainVertex terrainVertex in heightUpdates)
        {
            // Applying the height values to the terrain
            float[,] heights = new float[,] { { terrainVertex.height } }; // terrainVertex.height / terrain.terrainData.heightmapScale.y was applied in VegetationTerrainSynchronizer
            // Each height is written as a 1x1 block with delayed LOD, so only received points
            // change and the rest of the heightmap keeps its current values.
            terrain.terrainData.SetHeightsDelayLOD(terrainVertex.x, terrainVertex.y, heights);
        }
    }

    /// <summary>
    /// Modifies some vertices of a terrain in the scene by using the provided terrainId and an array of bytes containing compressed <see cref="TerrainVertex"/>s.
    /// This method does NOT use parallelism.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <param name="modifiedVertices">A list with the <see cref="TerrainVertex"/>s to modify.</param>
    public void SetModifiedVertices_Pool(int terrainId, byte[] modifiedVerticesCompressed)
    {
        Terrain terrain = Terrains[terrainId];

        // For some reason, some vertices indexes are inverted, so we need to invert them back again -> 128 - i - 1, 128 - j - 1
        int resolution = terrain.terrainData.heightmapResolution;

        // Same cap as in the parallel path: output past one entry per heightmap point is not read.
        List<TerrainVertex> modifiedVertices = ConvertToVerticesList(DecompressByteArray(modifiedVerticesCompressed, MaxVerticesByteLength(resolution)));

        List<TerrainVertex> heightUpdates = ListPool<TerrainVertex>.Shared.Rent();
        heightUpdates.Clear();

        foreach (var terrainVertex in modifiedVertices)
        {
            if (terrainVertex.x < 0 || terrainVertex.x >= resolution || terrainVertex.y < 0 || terrainVertex.y >= resolution)
            {
                continue;
            }

            // Mirrored the same way as the parallel path; both paths must agree or a peer's
            // terrain is applied flipped.
            int row = resolution - terrainVertex.x - 1;
            int column = resolution - terrainVertex.y - 1;

            heightUpdates.Add(new TerrainVertex(row, column, terrainVertex.height));
        }

        // Sequential application of heights to terrain
        // (This is the part white was paralleled in the original code. However, simpy applying the values of the vertices works well for our purposes)
        foreach (TerrainVertex terrainVertex in heightUpdates)
        {
            // Applying the height values to the terrain
            float[,] heights = new float[,] { { terrainVertex.height } }; // terrainVertex.height / terrain.terrainData.heightmapScale.y was applied in VegetationTerrainSynchronizer
            terrain.terrainData.SetHeightsDelayLOD(terrainVertex.x, terrainVertex.y, heights);
        }

        // Only heightUpdates goes back to the pool here; the list from ConvertToVerticesList is
        // not returned by this method.
        ListPool<TerrainVertex>.Shared.Return(heightUpdates);
    }

    /// <summary>
    /// Compresses a list of modified vertices into a gzipped byte array for more efficient transmission
    /// </summary>
    /// <param name="modifiedVertices">The list of modified vertices to compress</param>
    /// <returns>A byte array containing the compressed vertex data</returns>
    public static byte[] CompressModifiedVertices(List<TerrainVertex> modifiedVertices)
    {
        byte[] byteArray = ConvertToByteArray(modifiedVertices);
        return CompressByteArray(byteArray);
    }

    /// <summary>
    /// Decompresses a gzipped byte array and converts it back to a list of terrain vertices
    /// </summary>
    /// <param name="compressedData">The compressed byte array containing vertex data</param>
    /// <returns>A list of decompressed terrain vertices</returns>
    public static List<TerrainVertex> DecompressModifiedVertices(byte[] compressedData)
    {
        byte[] decompressedArray = DecompressByteArray(compressedData);
        return ConvertToVerticesList(decompressedArray);
    }


    private static bool _convByteParallel = true;
    /// <summary>
    /// Converts a list of terrain vertices into a byte array for efficient transmission
    /// </summary>
    /// <param name="modifiedVertices">The list of modified vertices to convert</param>
    /// <returns>A byte array containing the serialized vertex data</returns>
    public static byte[] ConvertToByteArray(List<TerrainVertex> modifiedVertices)
    {
        if (!_convByteParallel)
            return ConvertToByteArray_Pool(modifiedVertices);
        else
            return ConvertToByteArray_Parallel(modifiedVertices);
    }

    /// <summary>
    /// Converts a list of terrain vertices into a byte array for efficient transmission
    /// This method uses parallelism.
    /// </summary>
    /// <param name="modifiedVertices">The list of modified vertices to convert</param>
    /// <returns>A byte array containing the serialized vertex data</returns>
    public static byte[] ConvertToByteArray_Parallel(List<TerrainVertex> modifiedVertices)
    {
        // Define the size of each value in bytes
        int intSize = sizeof(int);
        int floatSize = sizeof(float);

        // Each vertex consists of two integers (x, y) and one float (z)
        int vertexSize = (intSize * 2) + floatSize;

        // Total size of the byte array
        int totalSize = modifiedVertices.Count * vertexSize;

        // Create the byte[] with the correct size
        byte[] byteArray = new byte[totalSize];

        // Iterate through the modifiedVertices list and convert each value to bytes
        Parallel.For(0, modifiedVertices.Count, (i) =>
        {
            TerrainVertex vertex = modifiedVertices[i];

            // Calculate the starting position in the byte[]
            int startIndex = i * vertexSize;

            // Convert and copy the values of the vertex to the byte[]
            byte[] xBytes = BitConverter.GetBytes(vertex.x);
            byte[] yBytes = BitConverter.GetBytes(vertex.y);
            byte[] zBytes = BitConverter.GetBytes(vertex.height);

            Buffer.BlockCopy(xBytes, 0, byteArray, startIndex, intSize);
            Buffer.BlockCopy(yBytes, 0, byteArray, startIndex + intSize, intSize);
            Buffer.BlockCopy(zBytes, 0, byteArray, startIndex + intSize * 2, floatSize);
        });

        return byteArray;
    }

    /// <summary>
    /// Converts a list of terrain vertices into a byte array for efficient transmission
    /// This method does NOT use parallelism.
    /// </summary>
    /// <param name="modifiedVertices">The list of modified vertices to convert</param>
    /// <returns>A byte array containing the serialized vertex data</returns>
    public static byte[] ConvertToByteArray_Pool(List<TerrainVertex> modifiedVertices)
    {
        // Define the size of each value in bytes
        int intSize = sizeof(int);
        int floatSize = sizeof(float);

        // Each vertex consists of two integers (x, y) and one float (z)
        int vertexSize = (intSize * 2) + floatSize;

        // Total size of the byte array
        int totalSize = modifiedVertices.Count * vertexSize;

        // Create the byte[] with the correct size
        byte[] byteArray = ArrayPool<byte>.Shared.Rent(totalSize);

        // Iterate through the modifiedVertices list and convert each value to bytes
        int startIndex = 0;

        foreach (TerrainVertex vertex in modifiedVertices)
        {
            // Convert the values of the vertex to bytes
            byte[] xBytes = BitConverter.GetBytes(vertex.x);
            byte[] yBytes = BitConverter.GetBytes(vertex.y);
            byte[] zBytes = BitConverter.GetBytes(vertex.height);

            // Copy the bytes into the byteArray
            Buffer.BlockCopy(xBytes, 0, byteArray, startIndex, intSize);
            Buffer.BlockCopy(yBytes, 0, byteArray, startIndex + intSize, intSize);
            Buffer.BlockCopy(zBytes, 0, byteArray, startIndex + intSize * 2, floatSize);

            // Move the start index for the next vertex
            startIndex += vertexSize;
        }

        // A rented array can be longer than the data, so it is cut to the vertices' size.
        Array.Resize(ref byteArray, totalSize);
        return byteArray;
    }

    /// <summary>
    /// Compresses a byte array using GZip compression to reduce size
    /// </summary>
    /// <param name="byteArray">The byte array to compress</param>
    /// <returns>A compressed byte array using GZip</returns>
    public static byte[] CompressByteArray(byte[] byteArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream gzipStream = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzipStream.Write(byteArray, 0, byteArray.Length);
                // Closing the GZip stream writes the final block; reading output before this would
                // give truncated data.
                gzipStream.Close(); // Ensure the stream is closed to finish the compression
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Decompresses a GZip-compressed byte array back to its original form
    /// </summary>
    /// <param name="compressedData">The compressed byte array to decompress</param>
    /// <returns>The decompressed byte array</returns>
    public static byte[] DecompressByteArray(byte[] compressedData)
    {
        using (MemoryStream input = new MemoryStream(compressedData))
        {
            using (GZipStream gzipStream = new GZipStream(input, CompressionMode.Decompress))
            {
                using (MemoryStream output = new MemoryStream())
                {
                    gzipStream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Decompresses a GZip-compressed byte array, reading at most maxLength bytes of output
    /// </summary>
    private static byte[] DecompressByteArray(byte[] compressedData, long maxLength)
    {
        using (MemoryStream input = new MemoryStream(compressedData))
        using (GZipStream gzipStream = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            byte[] buffer = new byte[81920];
            int read;
            // The read size shrinks to what is left under maxLength, so output never exceeds
            // maxLength even when the last chunk would; a payload cut mid-entry leaves a trailing
            // 1 to 11 bytes that ConvertToVerticesList drops by integer division.
            while (output.Length < maxLength &&
                   (read = gzipStream.Read(buffer, 0, (int)Math.Min(buffer.Length, maxLength - output.Length))) > 0)
            {
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Returns the largest number of bytes that the vertices of a terrain with the given resolution can take
    /// </summary>
    private static long MaxVerticesByteLength(int resolution)
    {
        int vertexSize = (sizeof(int) * 2) + sizeof(float);
        // Computed in long so resolution squared times 12 cannot overflow int for large
        // heightmaps.
        return (long)resolution * resolution * vertexSize;
    }

    private static bool _convVertexParallel = true;
    /// <summary>
    /// Converts a byte array containing vertex data back into a list of terrain vertices
    /// </summary>
    /// <param name="byteArray">The byte array containing serialized vertex data</param>
    /// <returns>A list of terrain vertices</returns>
    public static List<TerrainVertex> ConvertToVerticesList(byte[] byteArray)
    {
        if (!_convVertexParallel)
            return ConvertToVerticesList_Pool(byteArray);
        else
            return ConvertToVerticesList_Parallel(byteArray);
    }


    /// <summary>
    /// Converts a byte array containing vertex data back into a list of terrain vertices
    /// This method uses parallelism.
    /// </summary>
    /// <param name="byteArray">The byte array containing serialized vertex data</param>
    /// <returns>A list of terrain vertices</returns>
    public static List<TerrainVertex> ConvertToVerticesList_Parallel(byte[] byteArray)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int vertexSize = (intSize * 2) + floatSize;
        // A trailing partial entry is ignored by integer division, e.g. 25 bytes yield 2 vertices.
        int numOfVertices = byteArray.Length / vertexSize;

        ConcurrentBag<TerrainVertex> modifiedVertices = new ConcurrentBag<TerrainVertex>();

        // Parallel for loop to process each vertex
        Parallel.For(0, numOfVertices, i =>
        {
            int x = BitConverter.ToInt32(byteArray, i * vertexSize);
            int y = BitConverter.ToInt32(byteArray, i * vertexSize + intSize);
            float height = BitConverter.ToSingle(byteArray, i * vertexSize + intSize * 2);

            // Add the constructed TerrainVertex to the list
            modifiedVertices.Add(new TerrainVertex(x, y, height));
        });

        return modifiedVertices.ToList();
    }

    /// <summary>
    /// Converts a byte array containing vertex data back into a list of terrain vertices
    /// This method does NOT use parallelism.
    /// </summary>
    /// <param name="byteArray">The byte array containing serialized vertex data</param>
    /// <returns>A list of terrain vertices</returns>
    public static List<TerrainVertex> ConvertToVerticesList_Pool(byte[] byteArray)
    {
        int intSize = sizeof(int);
        int floatSize = sizeof(float);
        int vertexSize = (intSize * 2) + floatSize;
        int numOfVertices = byteArray.Length / vertexSize;

        List<TerrainVertex> modifiedVertices = ListPool<TerrainVertex>.Shared.Rent();
        modifiedVertices.Clear();

        for (int i = 0; i < numOfVertices; i++)
        {
            int x = BitConverter.ToInt32(byteArray, i * vertexSize);
            int y = BitConverter.ToInt32(byteArray, i * vertexSize + intSize);
            float height = BitConverter.ToSingle(byteArray, i * vertexSize + intSize * 2);

            // Add the constructed TerrainVertex to the list
            modifiedVertices.Add(new TerrainVertex(x, y, height));
        }

        return modifiedVertices;
    }

    /// <summary>
    /// Determines if the main vehicle is currently over a deformable terrain.
    /// </summary>
    /// <param name="terrainId">The id of the terrain being checked.</param>
    /// <returns>True if the main vehicle is over a deformable terrain, false otherwise.</returns>
    private bool IsVehicleOverDeformableTerrain(int terrainId)
    {
        TerrainCollider terrainCollider = DeformableTerrains[terrainId].GetComponentInChildren<DeformableTerrainDescriptor>().TerrainCollider;
        foreach(var boxCollider in uvColliders)
        {
            Vector3[] corners = GetBoxColliderBaseCorners(boxCollider);
            foreach (var corner in corners)
            {
                // HIGH RAYCAST
                Vector3 highRaycastOrigin = corner + Vector3.up * resetRaycastHeight;

                if(Physics.Raycast(highRaycastOrigin, Vector3.down, out RaycastHit hit, resetRaycastMaxDistance, terrainMask))
                {
                    if(hit.collider == terrainCollider)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Determines if the main vehicle is currently over any deformable terrain.
    /// </summary>
    /// <returns>True if the main vehicle is over any deformable terrain, false otherwise.</returns>
    private bool IsVehicleOverAnyDeformableTerrain()
    {
        foreach(int terrainId in DeformableTerrains.Keys)
        {
            if (IsVehicleOverDeformableTerrain(terrainId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the 4 corners of a BoxCollider.
    /// </summary>
    /// <param name="collider"></param>
    /// <returns>The 4 corners of a box collider.</returns>
    private Vector3[] GetBoxColliderBaseCorners(BoxCollider collider)
    {
        Vector3[] corners = new Vector3[4];

        Vector3 center = collider.center;
        Vector3 size = collider.size * 0.5f;

        // The four corners lie on the box's center height, spread by half the size on x and z.
        corners[0] = collider.transform.TransformPoint(center + new Vector3(-size.x, 0, -size.z));
        corners[1] = collider.transform.TransformPoint(center + new Vector3(size.x, 0, -size.z));
        corners[2] = collider.transform.TransformPoint(center + new Vector3(-size.x, 0, size.z));
        corners[3] = collider.transform.TransformPoint(center + new Vector3(size.x, 0, size.z));

        return corners;
    }

    /// <summary>
    /// Modifies some vertices of a terrain in the scene by using the provided terrainId and a float[,] array containing the final heights of the modified vertices.
    /// Note: the function sets all the heights together regardless of the state before.
    /// </summary>
    /// <param name="terrainId">The id of the terrain in this peer.</param>
    /// <param name="heights">A float[,] array containing the final heights of the terrain.</param>
    public void SetTerrainHeights(int terrainId, float[,] heights)
    {
        Terrains[terrainId].terrainData.SetHeights(0, 0, heights);
    }

    /// <summary>
    /// Clones the status of a terrain into another.
    /// </summary>
    /// <param name="terrainId">The source id of the terrain in this peer.</param>
    /// <param name="terrainId">The destination id of the terrain in this peer.</param>
    public void CloneTerrainStatus(int sourceTerrainId, int targetTerrainId)
    {
        // Copies only the changes found in this step, so nothing is copied when the count is at or
        // below the threshold.
        byte[] modifiedVerticesCompressed = CompressModifiedVertices(GetModifiedVertices(sourceTerrainId));
        SetModifiedVertices(targetTerrainId, modifiedVerticesCompressed);
    }

    /// <summary>
    /// Test method: saves the current state of a terrain as a binary file.
    /// </summary>
    /// <param name="path">The destination path where the file will be created.</param>
    public void SaveTerrainStateBinary(string path)
    {
        // Saves terrain id 1 only; LoadTerrainStateBinary and SetTerrainHeights write it back to
        // the same id, unmirrored.
        List<TerrainVertex> modifiedVertices = ModifiedVerticesSinceConnection(1);

        using (BinaryWriter binaryStream = new BinaryWriter(File.Open(path, FileMode.Create)))
        {
            foreach(TerrainVertex modifiedVertex in modifiedVertices)
            {
                binaryStream.Write(modifiedVertex.x);
                binaryStream.Write(modifiedVertex.y);
                binaryStream.Write(modifiedVertex.height);
            }
        }
    }

    /// <summary>
    /// Test method: load the previously saved state of a terrain from a binary file into the main terrain (the terrain in the prefab of the map).
    /// </summary>
    /// <param name="path">The source path of the file an existing file will be loaded from.</param>
    public void LoadTerrainStateBinary(string path)
    {
        if (!File.Exists(path)) { return; }

        var modifiedVertices = new List<TerrainVertex>();

        using (BinaryReader binaryStream = new BinaryReader(File.Open(path, FileMode.Open)))
        {
            // Reads 12-byte entries until the end; a trailing partial entry makes ReadInt32 or
            // ReadSingle throw.
            while(binaryStream.BaseStream.Position < binaryStream.BaseStream.Length)
            {
                int x = binaryStream.ReadInt32();
                int y = binaryStream.ReadInt32();
                float height = binaryStream.ReadSingle();
                modifiedVertices.Add(new TerrainVertex(x, y, height));
            }
        }

        SetTerrainHeights(1, modifiedVertices);
    }

    /// <summary>
    /// Test method: saves the current state of a terrain as a compressed byte[] file.
    /// </summary>
    /// <param name="path">The destination path where the file will be created.</param>
    public void SaveTerrainStateCompress(string path)
    {
        byte[] modifiedVerticesCompressed = CompressModifiedVertices(ModifiedVerticesSinceConnection(1));
        File.WriteAllBytes(path, modifiedVerticesCompressed);
    }

    /// <summary>
    /// Test method: load the previously saved state of a terrain from a compress byte[] file into the main terrain (the terrain in the prefab of the map).
    /// </summary>
    /// <param name="path">The source path of the file an existing file will be loaded from.</param>
    public void LoadTerrainStateDecompress(string path)
    {
        if (!File.Exists(path)) { return; }

        var modifiedVertices = DecompressModifiedVertices(File.ReadAllBytes(path));
        SetTerrainHeights(1, modifiedVertices);
    }
}
