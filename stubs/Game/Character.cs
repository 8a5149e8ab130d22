// Stand-in for the game's Character: a named, placed actor with health, kept in the CharacterManager.
using UnityEngine;

public class Character : MonoBehaviour
{
    public string Name = "Character";
    public UID UID;
    public bool IsLocalPlayer;
    public CharacterStats Stats { get { return GetComponent<CharacterStats>(); } }
    public bool IsDead { get { return Stats != null && Stats.CurrentHealth <= 0f; } }
    public bool Alive { get { return !IsDead; } }

    private void Awake()
    {
        if (UID.IsNull) UID = UID.Generate();
        if (Stats == null) gameObject.AddComponent<CharacterStats>();
    }
    private void OnEnable() { CharacterManager.Instance?.Characters.Add(UID, this); }
    private void OnDisable() { CharacterManager.Instance?.Characters.Remove(UID); }
}

public class CharacterStats : MonoBehaviour
{
    public float MaxHealth = 100f;
    public float CurrentHealth = 100f;
}
