/*
 * Contract for things that can be interacted with and that expose their Transform.
 */
using UnityEngine;

public interface Iinteractable
{
    void Interact();
    Transform GetTransform();
}
