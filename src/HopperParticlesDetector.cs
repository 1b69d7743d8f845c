/*
 * Counts and removes granular particles that touch this object's shape. Initialize stores the
 * shape's geometry UUID and hooks CheckParticlesCollisions to run after each simulation step
 * forward. Each run scans the space's particle-geometry contacts. For contacts with this geometry,
 * it removes the particle from the granular body system of the inherited terrain and, unless the
 * contact's particle id is 1, passes the running count to CallOnMassVariation.
 */
using AGXUnity;
using UnityEngine;

public class HopperParticlesDetector: AGXParticlesDetector
{
    /// <summary>
    /// Contacts are matched against this UUID, so Initialize must set it before the first callback
    /// runs.
    /// </summary>
    agx.Uuid geometryUUID;
    private int numOfParticles;
    // Start is called before the first frame update
    void Start()
    {
        Initialize();
    }

    public override void Initialize()
    {
        base.Initialize();
        // Taken off first, so a detector initialized again counts each contact once.
        Simulation.Instance.StepCallbacks.PostStepForward -= CheckParticlesCollisions;
        Simulation.Instance.StepCallbacks.PostStepForward += CheckParticlesCollisions;
        geometryUUID = GetComponent<AGXUnity.Collide.Shape>().GetInitialized<AGXUnity.Collide.Shape>().NativeGeometry.getUuid();
        numOfParticles = 0;
    }

    void OnDestroy()
    {
        // Without this, the step callback would keep running for a destroyed detector.
        Simulation.Instance.StepCallbacks.PostStepForward -= CheckParticlesCollisions;
    }

    private void CheckParticlesCollisions()
    {
        agxCollide.Space space = Simulation.Instance.Native.getSpace();
        var particles = space.getParticleGeometryContacts();

        foreach (agx.ParticleGeometryContactPtr particleGeometryContact in particles)
        {
            if (space.getGeometry(particleGeometryContact.getGeometry()).getUuid().EqualWith(geometryUUID))
            {
                agx.GranularBodySystem granularBodySystem = terrain.Native.getSoilSimulationInterface().getGranularBodySystem();
                agx.ParticlePtr removedParticle = granularBodySystem.getParticle(particleGeometryContact.getParticleId());
                
                // A contact whose particle id is already 1 has its particle removed without adding
                // to the count.
                if(particleGeometryContact.getParticleId() == 1)
                {   
                    granularBodySystem.removeParticle(removedParticle);
                }
                else
                {
                    numOfParticles++;
                    CallOnMassVariation(numOfParticles);
                    particleGeometryContact.setParticleId(1);
                    granularBodySystem.removeParticle(removedParticle);
                }
            }
        }
    }

}
