// Stand-in for the game's fireplace: it burns while its ZDO holds fuel, shows its enabled object
// while burning, and answers an item used on it.
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Fireplace : MonoBehaviour
{
    public const string FuelKey = "fuel";
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public float m_startFuel = 5;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(FuelKey, m_startFuel);
    }

    private void Update() { if (m_enabledObject) m_enabledObject.SetActive(IsBurning()); }

    public bool IsBurning() => m_nview.IsValid() && m_nview.GetZDO().GetFloat(FuelKey) > 0;
    public float GetHoverOffset() => 0;

    /// <summary>This fire takes no item by hand, so every item is refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
