using UnityEngine;

public class BoatRocking : MonoBehaviour
{
    // Adjust these parameters to fine-tune the rocking motion
    public float rockingSpeedX = 1.0f;
    public float rockingSpeedZ = 1.2f;
    public float rockingAngleX = 5.0f;
    public float rockingAngleZ = 3.0f;
    public float noiseScale = 0.2f;

    // Internal variables
    private float initialRotationX; // Store initial X rotation
    private float initialRotationZ; // Store initial Z rotation

    void Start()
    {
        // Captured once, so X and Z rotations set elsewhere are overwritten every frame.
        initialRotationX = transform.rotation.eulerAngles.x;
        initialRotationZ = transform.rotation.eulerAngles.z;
    }

    void Update()
    {
        // Calculate Perlin noise values
        float perlinNoiseX = (Mathf.PerlinNoise(Time.time * rockingSpeedX, 0) - 0.5f) * noiseScale;
        float perlinNoiseZ = (Mathf.PerlinNoise(0, Time.time * rockingSpeedZ) - 0.5f) * noiseScale;

        // Calculate rotation angles using sin function and Perlin noise
        float rotationX = Mathf.Sin(Time.time * rockingSpeedX) * rockingAngleX + perlinNoiseX;
        float rotationZ = Mathf.Sin(Time.time * rockingSpeedZ) * rockingAngleZ + perlinNoiseZ;

        // Apply rotation to the object
        transform.rotation = Quaternion.Euler(new Vector3(initialRotationX + rotationX, transform.rotation.eulerAngles.y, initialRotationZ + rotationZ));
    }
}
