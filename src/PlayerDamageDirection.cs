/*
 * Directions the player can take damage from, shown in the Inspector with localized labels.
 */
using UnityEngine;

public enum PlayerDamageDirection
{
    [InspectorName("Отовсюду")]
    AllAround,

    [InspectorName("Спереди")]
    Front,

    [InspectorName("Справа")]
    Right,

    [InspectorName("Слева")]
    Left,

    [InspectorName("Сзади")]
    Back
}
