using UnityEngine;

/// <summary>
/// Tells the <see cref="DeformableTerrainManager"/> the id of the terrain on its GameObject.
/// </summary>
public class DeformableTerrainDescriptor : MonoBehaviour
{
    /// <summary>
    /// The id of the terrain in this peer, set in the scene.
    /// </summary>
    public int TerrainId;

    /// <summary>
    /// The collider of the terrain on this GameObject.
    /// </summary>
    public TerrainCollider TerrainCollider => GetComponent<TerrainCollider>();
}
