// Stand-in for Unity's Vector3 and LayerMask. Unity can't be had here.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A point or direction in 3D.
    /// </summary>
    public struct Vector3
    {
        /// <summary>
        /// The components of the vector.
        /// </summary>
        public float x, y, z;

        /// <summary>
        /// Makes a vector of the given components.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// (0, 1, 0).
        /// </summary>
        public static Vector3 up => new Vector3(0, 1, 0);

        /// <summary>
        /// (0, -1, 0).
        /// </summary>
        public static Vector3 down => new Vector3(0, -1, 0);

        /// <summary>
        /// Adds two vectors.
        /// </summary>
        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        /// <summary>
        /// Multiplies a vector by a number.
        /// </summary>
        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    /// <summary>
    /// A set of layers as a bit mask. The stand-in has no project settings, so each new layer name
    /// gets the next free user layer from 8 up, the same number every time.
    /// </summary>
    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>();
        private int mask;

        /// <summary>
        /// The mask of the named layers.
        /// </summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                mask |= 1 << NameToLayer(layerName);
            }
            return mask;
        }

        /// <summary>
        /// The layer number of a layer name.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!layers.TryGetValue(layerName, out int layer))
            {
                layer = 8 + layers.Count;
                layers[layerName] = layer;
            }
            return layer;
        }

        /// <summary>
        /// A mask from its bits.
        /// </summary>
        public static implicit operator LayerMask(int mask)
        {
            return new LayerMask { mask = mask };
        }

        /// <summary>
        /// The bits of a mask.
        /// </summary>
        public static implicit operator int(LayerMask layerMask)
        {
            return layerMask.mask;
        }
    }
}
