/*
 * Relays ApplyVariant and OnSwapFinished to the gun set by Bind. Until Bind receives a gun, both
 * calls do nothing.
 */
using UnityEngine;

public class CaterpillarSwapEvents : MonoBehaviour
{
    private CatterpillarGun _gun;

    public void Bind(CatterpillarGun gun)
    {
        _gun = gun;
    }

    public void ApplyVariant()
    {
        if (_gun != null)
        {
            _gun.ApplyVariant();
        }
    }

    public void OnSwapFinished()
    {
        if (_gun != null)
        {
            _gun.OnSwapFinished();
        }
    }
}
