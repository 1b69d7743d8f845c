// Stand-in for the AGXUnity plug-in (Simulation, StepCallbacks, Model.DeformableTerrain,
// Model.DeformableTerrainShovel, Collide.Shape). AGX Dynamics can't be had here: the host's step only
// runs the callbacks and keeps the terrains' heights in step with their TerrainData.
using System;
using UnityEngine;

namespace AGXUnity
{
    /// <summary>
    /// The simulation of the process.
    /// </summary>
    public class Simulation
    {
        /// <summary>
        /// The one simulation of the process.
        /// </summary>
        public static Simulation Instance { get; } = new Simulation();

        /// <summary>
        /// The callbacks of a step.
        /// </summary>
        public StepCallbacks StepCallbacks { get; } = new StepCallbacks();

        /// <summary>
        /// The native simulation.
        /// </summary>
        public agxSDK.Simulation Native { get; } = new agxSDK.Simulation();

        /// <summary>
        /// The host's step: PostStepForward, then SimulationPost, then the step's modified vertices
        /// and particle-geometry contacts are cleared.
        /// </summary>
        public void DoStep()
        {
            StepCallbacks.PostStepForward?.Invoke();
            StepCallbacks.SimulationPost?.Invoke();
            foreach (agxTerrain.Terrain terrain in Native.terrains)
            {
                terrain.getModifiedVertices().Clear();
            }
            Native.getSpace().getParticleGeometryContacts().Clear();
        }
    }

    /// <summary>
    /// The callbacks of a simulation step.
    /// </summary>
    public class StepCallbacks
    {
        /// <summary>
        /// Called after the step forward.
        /// </summary>
        public Action PostStepForward;

        /// <summary>
        /// Called at the end of the step.
        /// </summary>
        public Action SimulationPost;
    }
}

namespace AGXUnity.Model
{
    /// <summary>
    /// The deformable terrain of the Terrain beside it.
    /// </summary>
    public class DeformableTerrain : MonoBehaviour
    {
        private agxTerrain.Terrain native;
        private float[,] firstHeights;

        /// <summary>
        /// The TerrainData of the Terrain beside it.
        /// </summary>
        public TerrainData TerrainData => GetComponent<Terrain>().terrainData;

        /// <summary>
        /// The native terrain, made on first use from the Terrain's heights.
        /// </summary>
        public agxTerrain.Terrain Native
        {
            get
            {
                if (native == null)
                {
                    firstHeights = TerrainData.GetHeights(0, 0, TerrainData.heightmapResolution, TerrainData.heightmapResolution);
                    native = new agxTerrain.Terrain(ToNativeHeights(firstHeights));
                    Simulation.Instance.Native.terrains.Add(native);
                    Simulation.Instance.StepCallbacks.PostStepForward += WriteModifiedHeights;
                }
                return native;
            }
        }

        /// <summary>
        /// Puts the native heights and the TerrainData back to their first state.
        /// </summary>
        public void ResetHeights()
        {
            Native.heights = ToNativeHeights(firstHeights);
            TerrainData.SetHeights(0, 0, firstHeights);
        }

        private double[,] ToNativeHeights(float[,] heights)
        {
            int resolution = heights.GetLength(0);
            double[,] nativeHeights = new double[resolution, resolution];
            for (int x = 0; x < resolution; x++)
            {
                for (int y = 0; y < resolution; y++)
                {
                    nativeHeights[x, y] = heights[resolution - 1 - y, resolution - 1 - x] * TerrainData.heightmapScale.y;
                }
            }
            return nativeHeights;
        }

        private void WriteModifiedHeights()
        {
            int resolution = TerrainData.heightmapResolution;
            foreach (agx.Vec2i index in native.getModifiedVertices())
            {
                float height = (float)(native.getHeight(index) / TerrainData.heightmapScale.y);
                TerrainData.SetHeightsDelayLOD(resolution - 1 - index.x, resolution - 1 - index.y, new float[,] { { height } });
            }
        }
    }

    /// <summary>
    /// A shovel that digs deformable terrains.
    /// </summary>
    public class DeformableTerrainShovel : MonoBehaviour
    {
        /// <summary>
        /// The native shovel.
        /// </summary>
        public agxTerrain.Shovel Native { get; } = new agxTerrain.Shovel();
    }
}

namespace AGXUnity.Collide
{
    /// <summary>
    /// A collision shape.
    /// </summary>
    public class Shape : MonoBehaviour
    {
        /// <summary>
        /// The native geometry, made by GetInitialized.
        /// </summary>
        public agxCollide.Geometry NativeGeometry { get; private set; }

        /// <summary>
        /// Makes the native geometry once and adds it to the simulation's space.
        /// </summary>
        public T GetInitialized<T>() where T : Shape
        {
            if (NativeGeometry == null)
            {
                NativeGeometry = new agxCollide.Geometry();
                Simulation.Instance.Native.getSpace().add(NativeGeometry);
            }
            return this as T;
        }
    }
}
