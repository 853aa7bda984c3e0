/*
 * Gives an NPC a weapon by instantiating a prefab under the right-hand socket at Start, then
 * passes the weapon's NPCWeapon fire point to the GuardAI on the same object. EquipWeapon always
 * destroys the current instance first, so passing null simply unequips. ReleaseWeapon hands the
 * instance to the caller and forgets it, so a later EquipWeapon no longer destroys it. Awake must
 * run before EquipWeapon for the fire point to reach GuardAI.
 */
using UnityEngine;

public class NPCWeaponHandler : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField] private Transform _rightHandSocket;
    [SerializeField] private GameObject _weaponPrefab;
    
    [SerializeField] private bool _keepScale = false;

    private GuardAI _guardAI;
    private GameObject _currentWeapon;

    void Awake()
    {
        _guardAI = GetComponent<GuardAI>();
    }

    void Start()
    {
        EquipWeapon(_weaponPrefab);
    }

    public GameObject ReleaseWeapon()
    {
        GameObject weapon = _currentWeapon;
        _currentWeapon = null;
        return weapon;
    }

    public void EquipWeapon(GameObject weaponPrefab)
    {
        if (_currentWeapon != null)
        {
            Destroy(_currentWeapon);
        }

        if (weaponPrefab == null || _rightHandSocket == null)
        {
            return;
        }

        _currentWeapon = Instantiate(weaponPrefab, _rightHandSocket);

        // Position and rotation snap to the socket either way; only the scale reset depends on
        // _keepScale.
        if (!_keepScale)
        {
            _currentWeapon.transform.localPosition = Vector3.zero;
            _currentWeapon.transform.localRotation = Quaternion.identity;
            _currentWeapon.transform.localScale = Vector3.one;
        }
        else
        {
            _currentWeapon.transform.localPosition = Vector3.zero;
            _currentWeapon.transform.localRotation = Quaternion.identity;
        }

        // Without a GuardAI the weapon is still equipped, but no fire point is passed on.
        if (_guardAI != null)
        {
            NPCWeapon spawnedWeapon = _currentWeapon.GetComponent<NPCWeapon>();
            if (spawnedWeapon != null && spawnedWeapon.FirePoint != null)
            {
                _guardAI.SetFirePoint(spawnedWeapon.FirePoint);
            }
            else
            {
                Debug.LogWarning($"На спавненном оружии {_currentWeapon.name} не найден компонент NPCWeapon или не залинкован FirePoint!");
            }
        }
    }
}
