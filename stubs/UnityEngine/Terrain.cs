// Stand-in for Unity's terrains, colliders and ray casts (Terrain, TerrainData, Collider, BoxCollider,
// TerrainCollider, RaycastHit, Physics). Unity can't be had here: ray casts only meet terrains.
namespace UnityEngine
{
    /// <summary>
    /// A terrain of the scene.
    /// </summary>
    public class Terrain : Component
    {
        /// <summary>
        /// The heightmap and size of the terrain.
        /// </summary>
        public TerrainData terrainData { get; set; }
    }

    /// <summary>
    /// A heightmap of normalized heights, indexed [y, x].
    /// </summary>
    public class TerrainData
    {
        private float[,] heights = new float[0, 0];

        /// <summary>
        /// The number of samples on a side; setting it makes a flat heightmap of that size.
        /// </summary>
        public int heightmapResolution
        {
            get { return heights.GetLength(0); }
            set { heights = new float[value, value]; }
        }

        /// <summary>
        /// The size of the terrain in the world.
        /// </summary>
        public Vector3 size { get; set; }

        /// <summary>
        /// The world size of one heightmap cell, and the world height of a normalized height of 1.
        /// </summary>
        public Vector3 heightmapScale => new Vector3(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

        /// <summary>
        /// A copy of a block of heights.
        /// </summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] block = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    block[y, x] = heights[yBase + y, xBase + x];
                }
            }
            return block;
        }

        /// <summary>
        /// Writes a block of heights.
        /// </summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
            {
                for (int x = 0; x < heights.GetLength(1); x++)
                {
                    this.heights[yBase + y, xBase + x] = heights[y, x];
                }
            }
        }

        /// <summary>
        /// Writes a block of heights; the stand-in has no LOD to delay.
        /// </summary>
        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] heights)
        {
            SetHeights(xBase, yBase, heights);
        }
    }

    /// <summary>
    /// Base of the colliders.
    /// </summary>
    public class Collider : Component
    {
    }

    /// <summary>
    /// A box collider.
    /// </summary>
    public class BoxCollider : Collider
    {
        /// <summary>
        /// The center of the box, in the object's space.
        /// </summary>
        public Vector3 center { get; set; }

        /// <summary>
        /// The size of the box.
        /// </summary>
        public Vector3 size { get; set; }
    }

    /// <summary>
    /// The collider of the Terrain on its GameObject.
    /// </summary>
    public class TerrainCollider : Collider
    {
    }

    /// <summary>
    /// What a ray cast hit.
    /// </summary>
    public struct RaycastHit
    {
        /// <summary>
        /// The collider that was hit.
        /// </summary>
        public Collider collider { get; set; }
    }

    /// <summary>
    /// Ray casts against the scene's terrains.
    /// </summary>
    public static class Physics
    {
        /// <summary>
        /// Casts a downward ray against each TerrainCollider on a layer of the mask; it hits the
        /// nearest terrain whose surface under the origin lies no more than maxDistance below it.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            float nearest = maxDistance;
            foreach (TerrainCollider terrainCollider in Object.FindObjectsOfType<TerrainCollider>())
            {
                Vector3 position = terrainCollider.transform.position;
                TerrainData terrainData = terrainCollider.GetComponent<Terrain>().terrainData;
                if (direction.y >= 0 || (layerMask & (1 << terrainCollider.gameObject.layer)) == 0 ||
                    origin.x < position.x || origin.x > position.x + terrainData.size.x ||
                    origin.z < position.z || origin.z > position.z + terrainData.size.z)
                {
                    continue;
                }

                int x = (int)System.Math.Round((origin.x - position.x) / terrainData.heightmapScale.x);
                int y = (int)System.Math.Round((origin.z - position.z) / terrainData.heightmapScale.z);
                float distance = origin.y - (terrainData.GetHeights(x, y, 1, 1)[0, 0] * terrainData.size.y + position.y);
                if (distance >= 0 && distance <= nearest)
                {
                    nearest = distance;
                    hitInfo.collider = terrainCollider;
                }
            }
            return hitInfo.collider != null;
        }
    }
}
