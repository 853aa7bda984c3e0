/*
 * Turns the scene skybox through its _Rotation float at rotationSpeed degrees per second. It works
 * on a copy of the skybox material, so the asset itself is not changed, and destroys that copy
 * when the component goes away.
 */
using UnityEngine;

public class SkyboxRotator : MonoBehaviour
{

    [SerializeField] private float rotationSpeed = 1f;
    private Material skyboxMaterial;


    private void Start()
    {
        if (RenderSettings.skybox == null)
        {
            Debug.LogWarning("Skybox is not assigned.");
            return;
        }

        // With no skybox, skyboxMaterial stays null and Update stays idle.
        skyboxMaterial = new Material(RenderSettings.skybox);
        RenderSettings.skybox = skyboxMaterial;
    }


    private void Update()
    {
        if (skyboxMaterial == null)
        {
            return;
        }

        float currentRotation = skyboxMaterial.GetFloat("_Rotation");
        currentRotation += rotationSpeed * Time.deltaTime;

        // Only the upper end wraps: a value of 361 becomes 1.
        if (currentRotation >= 360f)
        {
            currentRotation -= 360f;
        }

        skyboxMaterial.SetFloat("_Rotation", currentRotation);
    }


    private void OnDestroy()
    {
        if (skyboxMaterial == null)
        {
            return;
        }

        if (RenderSettings.skybox == skyboxMaterial)
        {
            // The global skybox is cleared only if it is still this copy, so a skybox set
            // elsewhere is left alone.
            RenderSettings.skybox = null;
        }

        Destroy(skyboxMaterial);
        skyboxMaterial = null;
    }
}
