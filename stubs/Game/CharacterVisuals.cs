// Stand-in for the game's CharacterVisuals: the model of a character (bones, skin material, default head and hair).
using UnityEngine;

public class CharacterVisuals : MonoBehaviour
{
    public bool DefaultVisualsInitialized = true;
    public Transform RootBone;
    public Transform HeadTrans;
    public Transform TorsoTrans;
    [SerializeField] private Material m_skinMat;
    [SerializeField] private ArmorVisuals m_defaultHeadVisuals;
    [SerializeField] private ArmorVisuals m_defaultHairVisuals;

    private void Awake()
    {
        if (RootBone == null) RootBone = transform;
        if (HeadTrans == null) HeadTrans = transform;
        if (TorsoTrans == null) TorsoTrans = transform;
    }
}
