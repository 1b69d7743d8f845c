/*
 * Runs the example scene through simulation steps to check how DeformableTerrainManager tracks,
 * streams, clones, saves and resets terrain heights, and how the shovel and the hopper count soil
 * particles. Each test gets its own scene: NewScene clears every object, and then Start is sent to
 * all of them before the manager is read. Digging writes native heights directly, and DoStep is
 * what lets the manager see them, so most tests dig and step before they assert. The scene
 * registers its two terrains under ids 1 and 2.
 */
using agx;
using AGXUnity;
using AGXUnity.Collide;
using AGXUnity.Model;
using agxCollide;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TellaDor.Services;
using UnityEngine;
using Xunit;

public class SceneTests
{
    private readonly ExampleScene scene;
    private readonly DeformableTerrainManager manager;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from a freshly built and
    /// started scene.
    /// </summary>
    public SceneTests()
    {
        scene = NewScene();
        // Start is sent before the manager is read, so the tests use the manager as it is after
        // startup.
        ExampleScene.SendToAll("Start");
        manager = scene.Manager;
    }

    /// <summary>
    /// Takes every object out of the scene and builds the example scene, not yet started.
    /// </summary>
    private static ExampleScene NewScene()
    {
        // Destroying the object of every transform keeps objects left by an earlier test out of
        // global lookups such as FindObjectsOfType.
        foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            UnityEngine.Object.DestroyImmediate(transform.gameObject);
        }
        return new ExampleScene();
    }

    /// <summary>
    /// The host's digging: the first count vertices of an 8-wide block get the world height.
    /// </summary>
    private static void Dig(DeformableTerrain terrain, int count, double height)
    {
        // With count 31, i runs from 0 to 30 and writes (i % 8, i / 8), which covers rows 0 to 3,
        // the last row only up to x = 6. For example, i = 9 writes (1, 1).
        for (int i = 0; i < count; i++)
        {
            terrain.Native.setHeight(new Vec2i(i % 8, i / 8), height);
        }
    }

    [Fact]
    public void InitializeRegistersEachTerrainUnderItsIdAndKeepsItsHeights()
    {
        Assert.Same(scene.Terrain1, manager.DeformableTerrains[1]);
        Assert.Same(scene.Terrain2.GetComponent<UnityEngine.Terrain>(), manager.Terrains[2]);

        Dig(scene.Terrain1, 31, 4.0);
        Simulation.Instance.DoStep();

        // InitialHeights keeps the starting heights, all 0.5, even after digging. The live heights
        // are expected to include 0.4 for the world height 4.0.
        Assert.All(manager.InitialHeights[1].Cast<float>(), height => Assert.Equal(0.5f, height));
        Assert.Contains(0.4f, manager.GetTerrainHeights(1).Cast<float>());
    }

    [Fact]
    public void StepsReportMoreThanThirtyDugVerticesAndThenThatDiggingStopped()
    {
        List<List<TerrainVertex>> modified = new List<List<TerrainVertex>>();
        List<int> stopped = new List<int>();
        // Only the modified and stopped callbacks are recorded. The middle callback is ignored.
        manager.SubscribeToTerrainUpdates((terrainId, vertices) => modified.Add(vertices.ToList()), terrainId => { }, stopped.Add);

        // Three steps follow: 31 vertices at 4.0, then 30 at 3.0, then no digging. The expected
        // result is a single batch from the first step and one stopped report for terrain 1.
        Dig(scene.Terrain1, 31, 4.0);
        Simulation.Instance.DoStep();
        Dig(scene.Terrain1, 30, 3.0);
        Simulation.Instance.DoStep();
        Simulation.Instance.DoStep();

        List<TerrainVertex> vertices = Assert.Single(modified);
        // The batch is in native coordinates (i % 8, i / 8) at 0.4. Sorting by y * 8 + x orders it
        // row by row, like the expected sequence.
        Assert.Equal(Enumerable.Range(0, 31).Select(i => new TerrainVertex(i % 8, i / 8, 0.4f)), vertices.OrderBy(vertex => vertex.y * 8 + vertex.x));
        Assert.Equal(new[] { 1 }, stopped);
    }

    [Fact]
    public void StreamedVerticesApplyMirroredAndCloningCopiesAStepsDigging()
    {
        Dig(scene.Terrain1, 31, 4.0);
        // Cloning is requested before the step. After the step, terrain 2 is expected to hold
        // terrain 1's dug heights.
        manager.CloneTerrainStatus(1, 2);
        Simulation.Instance.DoStep();
        Assert.Equal(manager.GetTerrainHeights(1), manager.GetTerrainHeights(2));

        float[,] expected = manager.GetTerrainHeights(2);
        // Only (1, 2) is in range. It lands at row 32 - 2 = 30, column 32 - 1 = 31 of the [y, x]
        // heightmap. (33, 0) and (0, -1) are expected to change nothing.
        expected[30, 31] = 0.3f;
        List<TerrainVertex> vertices = new List<TerrainVertex> { new TerrainVertex(1, 2, 0.3f), new TerrainVertex(33, 0, 0.9f), new TerrainVertex(0, -1, 0.9f) };
        manager.SetModifiedVertices(2, DeformableTerrainManager.CompressModifiedVertices(vertices));

        Assert.Equal(expected, manager.GetTerrainHeights(2));
    }

    [Fact]
    public void VerticesSinceConnectionAreAppliedAndUndone()
    {
        Dig(scene.Terrain1, 31, 4.0);
        Simulation.Instance.DoStep();
        float[,] dug = manager.GetTerrainHeights(1);

        List<TerrainVertex> modified = manager.ModifiedVerticesSinceConnection(1);
        // Vertices since connection come back mirrored: native (i % 8, i / 8) becomes (32 - i / 8,
        // 32 - i % 8), so i = 1 gives (32, 31). Sorting both lists by x * 33 + y puts them in the
        // same order.
        Assert.Equal(Enumerable.Range(0, 31).Select(i => new TerrainVertex(32 - i / 8, 32 - i % 8, 0.4f)).OrderBy(vertex => vertex.x * 33 + vertex.y), modified.OrderBy(vertex => vertex.x * 33 + vertex.y));

        // After a reset nothing counts as modified. Applying the saved list is expected to restore
        // the dug heights exactly.
        manager.ResetTerrainHeights(1);
        Assert.Empty(manager.ModifiedVerticesSinceConnection(1));
        manager.SetTerrainHeights(1, modified);
        Assert.Equal(dug, manager.GetTerrainHeights(1));
    }

    [Fact]
    public void SavedTerrainStatesLoadBackAndMissingFilesChangeNothing()
    {
        // Both temporary files are deleted later, to check loading from paths that no longer
        // exist.
        string binaryPath = Path.GetTempFileName();
        string compressedPath = Path.GetTempFileName();
        Dig(scene.Terrain1, 31, 4.0);
        Simulation.Instance.DoStep();
        float[,] dug = manager.GetTerrainHeights(1);
        manager.SaveTerrainStateBinary(binaryPath);
        manager.SaveTerrainStateCompress(compressedPath);

        manager.ResetTerrainHeights(1);
        manager.LoadTerrainStateBinary(binaryPath);
        Assert.Equal(dug, manager.GetTerrainHeights(1));

        manager.ResetTerrainHeights(1);
        manager.LoadTerrainStateDecompress(compressedPath);
        Assert.Equal(dug, manager.GetTerrainHeights(1));

        // With both files gone, loading is expected to leave the reset heights equal to the
        // initial ones.
        manager.ResetTerrainHeights(1);
        File.Delete(binaryPath);
        File.Delete(compressedPath);
        manager.LoadTerrainStateBinary(binaryPath);
        manager.LoadTerrainStateDecompress(compressedPath);
        Assert.Equal(manager.InitialHeights[1], manager.GetTerrainHeights(1));
    }

    [Fact]
    public void ResetIsRefusedUnderTheVehicleAndDoneElsewhere()
    {
        List<int> resets = new List<int>();
        manager.OnTerrainReset += resets.Add;
        Dig(scene.Terrain2, 31, 4.0);
        Simulation.Instance.DoStep();
        float[,] dug = manager.GetTerrainHeights(2);
        // Console output is captured to find the refusal message. It is restored before the
        // asserts, so a failing assert does not leave the console redirected.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);

        // With the vehicle where the scene places it, resetting terrain 2 is expected to be
        // refused. The heights stay dug, the localized message is printed and no reset event is
        // raised.
        manager.ResetDeformableTerrainHeights(2);
        Console.SetOut(console);
        Assert.Equal(dug, manager.GetTerrainHeights(2));
        Assert.Contains(new LocalizationService().Get("Locution_2443"), output.ToString());
        Assert.Empty(resets);

        // Once the vehicle's model is moved to (100, 6, 16), the same reset is expected to go
        // through. Resetting all terrains then raises the event with -1.
        scene.Vehicle.Model3D.transform.position = new Vector3(100, 6, 16);
        manager.ResetDeformableTerrainHeights(2);
        Assert.Equal(manager.InitialHeights[2], manager.GetTerrainHeights(2));
        manager.ResetAllDeformableTerrainHeights();
        Assert.Equal(new[] { 2, -1 }, resets);

        // The installer's main vehicle is cleared before Start in a fresh scene. Both resets are
        // then expected to go through and append 2 and -1 again.
        ExampleScene withoutVehicle = NewScene();
        UnityEngine.Object.FindObjectsOfType<SceneInstaller>().Single().mainVehicle = null;
        ExampleScene.SendToAll("Start");
        withoutVehicle.Manager.OnTerrainReset += resets.Add;
        withoutVehicle.Manager.ResetDeformableTerrainHeights(2);
        withoutVehicle.Manager.ResetAllDeformableTerrainHeights();
        Assert.Equal(new[] { 2, -1, 2, -1 }, resets);
    }

    [Fact]
    public void ShovelLoadCountsTheParticlesTheShovelCarriesOnEachTerrain()
    {
        // Terrain 1 gets one particle and terrain 2 gets two, each taken from that terrain's own
        // granular system and put into the shovel's inner-body aggregate.
        foreach ((DeformableTerrain terrain, int count) in new[] { (scene.Terrain1, 1), (scene.Terrain2, 2) })
        {
            for (int i = 0; i < count; i++)
            {
                terrain.Native.getToolCollection(scene.ShovelLoad.shovel.Native).getSoilParticleAggregate().getInnerBodyParticles().Add(terrain.Native.getSoilSimulationInterface().getGranularBodySystem().createParticle());
            }
        }

        // A single Update is expected to count the particles per terrain into p1, p2 and
        // particlesInShovel.
        ExampleScene.SendToAll("Update");

        Assert.Equal(1, scene.ShovelLoad.p1);
        Assert.Equal(2, scene.ShovelLoad.p2);
        Assert.Equal(new float[] { 1, 2 }, scene.ShovelLoad.particlesInShovel);
    }

    [Fact]
    public void HopperCountsAndRemovesOnlyTheParticlesThatTouchItsGeometry()
    {
        // Two particles touch nothing, three are given hopper contacts, and one touches only
        // another shape's geometry.
        GranularBodySystem particles = scene.Terrain1.Native.getSoilSimulationInterface().getGranularBodySystem();
        particles.createParticle();
        particles.createParticle();
        ParticlePtr[] touching = { particles.createParticle(), particles.createParticle(), particles.createParticle() };
        ParticlePtr elsewhere = particles.createParticle();
        Space space = Simulation.Instance.Native.getSpace();
        Geometry hopper = scene.Hopper.GetComponent<Shape>().NativeGeometry;
        List<int> counts = new List<int>();
        scene.Hopper.OnMassVariation += counts.Add;

        // Two hopper contacts come before the first step, none before the second, and the third
        // before the last. The test expects mass-variation events carrying 1, 2 and 3.
        space.addParticleGeometryContact(touching[0], hopper);
        space.addParticleGeometryContact(touching[1], hopper);
        space.addParticleGeometryContact(elsewhere, new GameObject("Wall").AddComponent<Shape>().GetInitialized<Shape>().NativeGeometry);
        Simulation.Instance.DoStep();
        Simulation.Instance.DoStep();
        space.addParticleGeometryContact(touching[2], hopper);
        Simulation.Instance.DoStep();

        Assert.Equal(new[] { 1, 2, 3 }, counts);
        // Each particle that touched the hopper is expected to be gone, while the one touching the
        // wall is still the same object.
        Assert.All(touching, particle => Assert.Null(particles.getParticle(particle.getId())));
        Assert.Same(elsewhere, particles.getParticle(elsewhere.getId()));
    }
}
