using AGXUnity.Model;
using UnityEngine;

/// <summary>
/// Base of the scripts that detect particles of a deformable terrain and report the mass they count.
/// </summary>
public class AGXParticlesDetector : MonoBehaviour
{
    /// <summary>
    /// The terrain whose particles are detected, set in the scene.
    /// </summary>
    public DeformableTerrain terrain;

    /// <summary>
    /// Raised with the number of particles detected so far.
    /// </summary>
    public event System.Action<int> OnMassVariation;

    /// <summary>
    /// Prepares the detector.
    /// </summary>
    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Raises <see cref="OnMassVariation"/> with the number of particles detected so far.
    /// </summary>
    protected void CallOnMassVariation(int numOfParticles)
    {
        OnMassVariation?.Invoke(numOfParticles);
    }
}
