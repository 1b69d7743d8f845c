/*
 * Checks that compressing and then decompressing modified vertices, including one with a negative
 * x, gives back the same vertices. The assembly attribute makes every test in the assembly run one
 * at a time.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CompressionTests
{
    [Fact]
    public void CompressedVerticesComeBackWhole()
    {
        List<TerrainVertex> vertices = new List<TerrainVertex> { new TerrainVertex(0, 5, 0.25f), new TerrainVertex(32, 1, 0.5f), new TerrainVertex(-1, 7, 1f) };

        List<TerrainVertex> result = DeformableTerrainManager.DecompressModifiedVertices(DeformableTerrainManager.CompressModifiedVertices(vertices));

        // Each vertex has a different x, so sorting both lists by x compares them without
        // depending on the order decompression returns.
        Assert.Equal(vertices.OrderBy(vertex => vertex.x), result.OrderBy(vertex => vertex.x));
    }
}
