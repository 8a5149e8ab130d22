// Stand-in for the game's CharacterAI: an NPC brain with its AI states, a destination it walks to and an attack request.
using UnityEngine;

public class CharacterAI : CharacterControl
{
    public bool UpdateAIWhenFar;
    public bool IgnoreSpawnAnim;
    public float WalkSpeed = 3f;
    public bool NPCActive { get; private set; } = true;
    public bool CheckHostility;
    public bool HasDestination { get; private set; }
    public Vector3 Destination { get; private set; }
    public int CurrentAiStateID { get; private set; }
    public int LastAttackID { get; private set; } = -1;
    public bool Encountered { get; private set; }

    public AIState[] AiStates { get { return GetComponentsInChildren<AIState>(true); } }
    public AIState CurrentAiState { get { foreach (AIState s in AiStates) if (s.StateID == CurrentAiStateID) return s; return null; } }
    public bool IsFighting { get { return CurrentAiState is AISCombat; } }

    public void SetNPCActive(bool _active) { NPCActive = _active; }
    public void Encounter() { Encountered = true; }

    public void SetDestination(Vector3 _destination, bool _run = false)
    {
        Destination = _destination;
        HasDestination = true;
    }

    public void SwitchAiState(int _stateID) { CurrentAiStateID = _stateID; }

    // Asks the character for an attack of that id and combo step.
    public void Attack(int _id, int _combo)
    {
        LastAttackID = _id;
        if (m_character != null && m_character.Alive) m_character.AttackInput();
    }

    protected virtual void Update()
    {
        if (!NPCActive || !HasDestination || m_character == null || !m_character.Alive) return;
        Vector3 to = Destination - transform.position;
        to.y = 0f;
        float step = WalkSpeed * Time.deltaTime;
        if (to.magnitude <= step) { transform.position = new Vector3(Destination.x, transform.position.y, Destination.z); HasDestination = false; }
        else transform.position += to.normalized * step;
    }
}

// Stand-in for the game's AI state: one behaviour of an AI brain, known by its id.
public class AIState : MonoBehaviour
{
    public int StateID;
}

// Stand-in for the game's combat AI state: fights its preferred target.
public class AISCombat : AIState
{
    public LockingPoint PreferredTarget { get; private set; }
    public void SetPreferredTarget(LockingPoint _target, float _duration = 0f) { PreferredTarget = _target; }
}

// Stand-in for the game's flee-while-in-combat AI state.
public class AISCombatFlee : AISCombat { }
