using AGXUnity.Model;
using agxTerrain;
using UnityEngine;

public class MultipleShovelLoad : MonoBehaviour
{
    public DeformableTerrain[] terrain;
    public DeformableTerrainShovel shovel;
    public float[] particlesInShovel;
    public DeformableTerrain terrain1;
    public DeformableTerrain terrain2;
    public float p1;
    public float p2;
    // Start is called before the first frame update
    
    
    void Start()
    {
        // One slot per entry of the terrain array; Update fills it with the particles the shovel carries there.
        particlesInShovel = new float[terrain.Length];
    }

    // Update is called once per frame
    void Update()
    {
        Shovel shovel1 = shovel.Native;

        TerrainToolCollection tc1 = terrain1.Native.getToolCollection(shovel1);
        p1 = tc1.getSoilParticleAggregate().getInnerBodyParticles().Count;

        TerrainToolCollection tc2 = terrain2.Native.getToolCollection(shovel1);
        p2 = tc2.getSoilParticleAggregate().getInnerBodyParticles().Count;

        for (int i = 0; i < terrain.Length; i++)
        {
            particlesInShovel[i] = terrain[i].Native.getToolCollection(shovel1).getSoilParticleAggregate().getInnerBodyParticles().Count;
        }

        print("p1  = " + p1.ToString() + " p2 " + p2.ToString());
    }
}
