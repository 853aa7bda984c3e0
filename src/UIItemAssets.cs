/*
 * Holds Inspector-assigned item sprites for the HUD. The static Instance lets other code read them
 * without a reference.
 */
using UnityEngine;

/// <summary>
/// Иконки предметов для HUD.
/// </summary>
public class UIItemAssets : MonoBehaviour
{
    public static UIItemAssets Instance { get; private set; }

    public Sprite weaponPistolSprite;
    public Sprite weaponRifleSprite;
    public Sprite weaponImbaSprite;
    public Sprite weaponCaterpillarSprite;
    public Sprite weaponWatcherSprite;
    public Sprite armatureSprite;
    public Sprite caterpillarAverageSprite;
    public Sprite caterpillarToxicSprite;
    public Sprite caterpillarFlameSprite;
    public Sprite cockroachSprite;
    public Sprite crateSprite;
    public Sprite medkitPoisonSprite;
    public Sprite medkitSuperSprite;
    public Sprite painterSpecialDeliverySprite;
    public Sprite caterpillarSpecialQuestItem;
    public Sprite bottleSprite;
    public Sprite heartFruitSprite;
    private void Awake()
    {
        // Each Awake overwrites Instance, so with several copies the last one to wake is used.
        Instance = this;
    }
}
