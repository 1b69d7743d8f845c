/// <summary>
/// A vertex of a terrain's heightmap: its indices and its normalized height.
/// </summary>
public struct TerrainVertex
{
    /// <summary>
    /// The first index of the vertex.
    /// </summary>
    public int x;

    /// <summary>
    /// The second index of the vertex.
    /// </summary>
    public int y;

    /// <summary>
    /// The normalized height of the vertex.
    /// </summary>
    public float height;

    /// <summary>
    /// Makes a vertex of the given indices and height.
    /// </summary>
    public TerrainVertex(int x, int y, float height)
    {
        this.x = x;
        this.y = y;
        this.height = height;
    }
}
