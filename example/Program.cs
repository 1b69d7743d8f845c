using agx;
using AGXUnity;
using AGXUnity.Collide;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Does Unity's and AGX's part: builds the scene, sends Start, then runs a few frames of digging and
/// loading, simulation steps and Update.
/// </summary>
public static class Program
{
    /// <summary>
    /// Runs the example.
    /// </summary>
    public static void Main()
    {
        ExampleScene scene = new ExampleScene();
        ExampleScene.SendToAll("Start");

        // Subscribes as the network synchronizer of the full program does.
        scene.Manager.SubscribeToTerrainUpdates(
            (int terrainId, List<TerrainVertex> vertices) => Debug.Log($"terrain {terrainId} modified: {vertices.Count} vertices, the first ({vertices[0].x}, {vertices[0].y}) at {vertices[0].height}"),
            (int terrainId) => Debug.Log($"terrain {terrainId} reset"),
            (int terrainId) => Debug.Log($"terrain {terrainId} modifications stopped"));
        scene.Hopper.OnMassVariation += (int numOfParticles) => Debug.Log($"hopper: {numOfParticles} particles");

        for (int frame = 0; frame < 5; frame++)
        {
            Debug.Log($"frame {frame}");

            // The host's digging: 40 vertices of terrain 1 go deeper in each of the first three frames.
            if (frame < 3)
            {
                for (int i = 0; i < 40; i++)
                {
                    scene.Terrain1.Native.setHeight(new Vec2i(i % 8, i / 8), 4.5 - 0.5 * frame);
                }
            }

            // The host's loading: in each frame the shovel takes one particle of terrain 1 and two of
            // terrain 2, and in odd frames a new particle of terrain 1 touches the hopper.
            for (int i = 0; i < scene.ShovelLoad.terrain.Length; i++)
            {
                agxTerrain.Terrain terrain = scene.ShovelLoad.terrain[i].Native;
                for (int n = 0; n <= i; n++)
                {
                    terrain.getToolCollection(scene.ShovelLoad.shovel.Native).getSoilParticleAggregate().getInnerBodyParticles().Add(terrain.getSoilSimulationInterface().getGranularBodySystem().createParticle());
                }
            }
            if (frame % 2 == 1)
            {
                ParticlePtr particle = scene.Terrain1.Native.getSoilSimulationInterface().getGranularBodySystem().createParticle();
                Simulation.Instance.Native.getSpace().addParticleGeometryContact(particle, scene.Hopper.GetComponent<Shape>().NativeGeometry);
            }

            Simulation.Instance.DoStep();
            ExampleScene.SendToAll("Update");
        }

        // Terrain 1 is free, and the vehicle stands on terrain 2.
        scene.Manager.ResetDeformableTerrainHeights(1);
        scene.Manager.ResetDeformableTerrainHeights(2);
    }
}
