using UnityEngine;

public class DestractableObject : MonoBehaviour, IDamageable
{
    [SerializeField] private float _lHP;
    [SerializeField] private Transform _destroyedObj;
    private Vector3 lastDamagepoint;
    private bool _broken;

    public void TakeDamage(float damage, Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage)
    {
        // Health can go below zero; the first hit that takes it to 0 or below destroys the object.
        // Destroy waits for the frame's end, so later hits in the same frame spawn no more debris.
        _lHP -= damage;
        lastDamagepoint = hitPoint;
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Every hit, lethal or not, frees a kinematic body and pushes it at the hit point.
            rb.isKinematic = false; 
            rb.AddForceAtPosition(impactForce, hitPoint, ForceMode.Impulse);
        }

        if (_lHP <= 0 && !_broken)
        {
            _broken = true;
            // Саздаём обьект, который разлетится под действием взрыва в остальном такой же как и основной обьект
            Transform destroyedObj = Instantiate(_destroyedObj, transform.position, transform.rotation);
            destroyedObj.position = transform.position;
            destroyedObj.rotation = transform.rotation;
            // aplaing force to all the children
            foreach (Transform t in destroyedObj)
            {
                // Only direct children are pushed, with force 3 within radius 0.5 of the last hit
                // point; children farther out get none.
                if (t.TryGetComponent<Rigidbody>(out Rigidbody rb1))
                    rb1.AddExplosionForce(3f, lastDamagepoint, .5f); // force, pos, radius
            }
            
            // вырубаем обьект который был до этого
            Destroy(gameObject);
        }
    }
}
