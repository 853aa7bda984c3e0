/*
 * Contract for receiving a knockback force over a duration that defaults to 1.5.
 */
using UnityEngine;

public interface IKnockbackable
{
    void ApplyKnockback(Vector3 force, float duration = 1.5f);
}
