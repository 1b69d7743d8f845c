// Stand-in for AGX Dynamics' native classes (agx, agxCollide, agxSDK, agxTerrain). AGX Dynamics can't
// be had here: the host's digging, collisions and particles are what its caller sets.
using System.Collections.Generic;

namespace agx
{
    /// <summary>
    /// A unique id.
    /// </summary>
    public class Uuid
    {
        private readonly System.Guid guid = System.Guid.NewGuid();

        /// <summary>
        /// Whether both ids are the same.
        /// </summary>
        public bool EqualWith(Uuid other)
        {
            return guid == other.guid;
        }
    }

    /// <summary>
    /// A pair of integers, such as a terrain vertex index.
    /// </summary>
    public struct Vec2i
    {
        /// <summary>
        /// The components.
        /// </summary>
        public int x, y;

        /// <summary>
        /// Makes a pair of the given components.
        /// </summary>
        public Vec2i(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// A particle of a granular body system.
    /// </summary>
    public class ParticlePtr
    {
        private readonly uint id;

        internal ParticlePtr(uint id)
        {
            this.id = id;
        }

        /// <summary>
        /// The id of the particle.
        /// </summary>
        public uint getId()
        {
            return id;
        }
    }

    /// <summary>
    /// The particles of a terrain.
    /// </summary>
    public class GranularBodySystem
    {
        private readonly Dictionary<uint, ParticlePtr> particles = new Dictionary<uint, ParticlePtr>();
        private uint nextId;

        /// <summary>
        /// Makes a particle with the next id, from 0.
        /// </summary>
        public ParticlePtr createParticle()
        {
            ParticlePtr particle = new ParticlePtr(nextId++);
            particles.Add(particle.getId(), particle);
            return particle;
        }

        /// <summary>
        /// The particle of that id, null when gone.
        /// </summary>
        public ParticlePtr getParticle(uint id)
        {
            particles.TryGetValue(id, out ParticlePtr particle);
            return particle;
        }

        /// <summary>
        /// Removes a particle.
        /// </summary>
        public void removeParticle(ParticlePtr particle)
        {
            particles.Remove(particle.getId());
        }
    }

    /// <summary>
    /// A contact between a particle and a geometry.
    /// </summary>
    public class ParticleGeometryContactPtr
    {
        private readonly uint geometryId;
        private uint particleId;

        internal ParticleGeometryContactPtr(uint particleId, uint geometryId)
        {
            this.particleId = particleId;
            this.geometryId = geometryId;
        }

        /// <summary>
        /// The id of the geometry in its space.
        /// </summary>
        public uint getGeometry()
        {
            return geometryId;
        }

        /// <summary>
        /// The id of the particle.
        /// </summary>
        public uint getParticleId()
        {
            return particleId;
        }

        /// <summary>
        /// Sets the id of the particle.
        /// </summary>
        public void setParticleId(uint particleId)
        {
            this.particleId = particleId;
        }
    }
}

namespace agxCollide
{
    /// <summary>
    /// A collision geometry.
    /// </summary>
    public class Geometry
    {
        private readonly agx.Uuid uuid = new agx.Uuid();

        /// <summary>
        /// The unique id of the geometry.
        /// </summary>
        public agx.Uuid getUuid()
        {
            return uuid;
        }
    }

    /// <summary>
    /// The geometries of a simulation and this step's contacts.
    /// </summary>
    public class Space
    {
        private readonly List<Geometry> geometries = new List<Geometry>();
        private readonly List<agx.ParticleGeometryContactPtr> particleGeometryContacts = new List<agx.ParticleGeometryContactPtr>();

        internal void add(Geometry geometry)
        {
            geometries.Add(geometry);
        }

        /// <summary>
        /// The host's collision pass: adds a contact between a particle and a geometry of the space.
        /// </summary>
        public void addParticleGeometryContact(agx.ParticlePtr particle, Geometry geometry)
        {
            particleGeometryContacts.Add(new agx.ParticleGeometryContactPtr(particle.getId(), (uint)geometries.IndexOf(geometry)));
        }

        /// <summary>
        /// This step's particle-geometry contacts.
        /// </summary>
        public List<agx.ParticleGeometryContactPtr> getParticleGeometryContacts()
        {
            return particleGeometryContacts;
        }

        /// <summary>
        /// The geometry of that id.
        /// </summary>
        public Geometry getGeometry(uint id)
        {
            return geometries[(int)id];
        }
    }
}

namespace agxSDK
{
    /// <summary>
    /// The native simulation.
    /// </summary>
    public class Simulation
    {
        internal readonly List<agxTerrain.Terrain> terrains = new List<agxTerrain.Terrain>();
        private readonly agxCollide.Space space = new agxCollide.Space();

        /// <summary>
        /// The collision space.
        /// </summary>
        public agxCollide.Space getSpace()
        {
            return space;
        }
    }
}

namespace agxTerrain
{
    /// <summary>
    /// A native deformable terrain: world heights indexed (x, y), and what the host dug and loaded this step.
    /// </summary>
    public class Terrain
    {
        internal double[,] heights;
        private readonly ModifiedVerticesVector modifiedVertices = new ModifiedVerticesVector();
        private readonly Dictionary<Shovel, TerrainToolCollection> toolCollections = new Dictionary<Shovel, TerrainToolCollection>();
        private readonly SoilSimulationInterface soilSimulationInterface = new SoilSimulationInterface();

        internal Terrain(double[,] heights)
        {
            this.heights = heights;
        }

        /// <summary>
        /// The host's digging: sets a vertex height and marks the vertex modified.
        /// </summary>
        public void setHeight(agx.Vec2i index, double height)
        {
            heights[index.x, index.y] = height;
            if (!modifiedVertices.Contains(index))
            {
                modifiedVertices.Add(index);
            }
        }

        /// <summary>
        /// The world height of a vertex.
        /// </summary>
        public double getHeight(agx.Vec2i index)
        {
            return heights[index.x, index.y];
        }

        /// <summary>
        /// The indices modified this step, each once.
        /// </summary>
        public ModifiedVerticesVector getModifiedVertices()
        {
            return modifiedVertices;
        }

        /// <summary>
        /// The tool collection of a shovel on this terrain, one per shovel.
        /// </summary>
        public TerrainToolCollection getToolCollection(Shovel shovel)
        {
            if (!toolCollections.TryGetValue(shovel, out TerrainToolCollection toolCollection))
            {
                toolCollection = new TerrainToolCollection();
                toolCollections.Add(shovel, toolCollection);
            }
            return toolCollection;
        }

        /// <summary>
        /// The soil simulation of the terrain.
        /// </summary>
        public SoilSimulationInterface getSoilSimulationInterface()
        {
            return soilSimulationInterface;
        }
    }

    /// <summary>
    /// Indices of modified vertices.
    /// </summary>
    public class ModifiedVerticesVector : List<agx.Vec2i>
    {
    }

    /// <summary>
    /// What a shovel does on a terrain.
    /// </summary>
    public class TerrainToolCollection
    {
        private readonly SoilParticleAggregate soilParticleAggregate = new SoilParticleAggregate();

        /// <summary>
        /// The soil the shovel carries.
        /// </summary>
        public SoilParticleAggregate getSoilParticleAggregate()
        {
            return soilParticleAggregate;
        }
    }

    /// <summary>
    /// The soil a shovel carries.
    /// </summary>
    public class SoilParticleAggregate
    {
        private readonly List<agx.ParticlePtr> innerBodyParticles = new List<agx.ParticlePtr>();

        /// <summary>
        /// The particles the shovel carries, filled by the host.
        /// </summary>
        public List<agx.ParticlePtr> getInnerBodyParticles()
        {
            return innerBodyParticles;
        }
    }

    /// <summary>
    /// The soil simulation of a terrain.
    /// </summary>
    public class SoilSimulationInterface
    {
        private readonly agx.GranularBodySystem granularBodySystem = new agx.GranularBodySystem();

        /// <summary>
        /// The particles of the terrain.
        /// </summary>
        public agx.GranularBodySystem getGranularBodySystem()
        {
            return granularBodySystem;
        }
    }

    /// <summary>
    /// A shovel.
    /// </summary>
    public class Shovel
    {
    }
}
