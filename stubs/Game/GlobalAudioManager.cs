// Stand-in for the game's GlobalAudioManager: plays a named game sound at a place; each play reaches the engine's AudioSource.Played for the host to print.
using System.Collections;
using UnityEngine;

public class GlobalAudioManager : MonoBehaviour
{
    // The game sounds the code names.
    public enum Sounds
    {
        NONE = 0,
        SwordSlam_HighPitch, Drake_Eruption, Attack_Fire_VeryStrong_hit,
        MagicJudgmentCutGlyph, MagicContagion, MagicDeath,
        SFX_Burn_Stamina, SFX_SpellCastBlood,
        LocalPlayer_Magic_GreatRune_Launch_04, LocalPlayer_Magic_GhostWeapon_MoveLoop_01,
        LocalPlayer_Magic_GreatRune_EarthMine_Explosion, LocalPlayer_Magic_Wall_Summon_01,
        LocalPlayer_Magic_GreatRune_EarthMine_AirBurst, LocalPlayer_Magic_GhostWeapon_HolySpray_Impact,
        LocalPlayer_Magic_GhostWeapon_HolySpray_Low_Impact, Character_Monster_Troll_Roar,
        Character_Monster_Fetid_Troll_Roar_2, LocalPlayer_Magic_GreatRune_EarthMine_HardPlant
    }

    // Volume is the middle of the given range; a delay plays the sound later.
    public void PlaySoundAtPosition(Sounds _sound, Vector3 _position, float _delay = 0f, float _volumeMin = 1f, float _volumeMax = 1f, float _pitchMin = 1f, float _pitchMax = 1f)
    {
        if (_sound == Sounds.NONE) return;
        float volume = (_volumeMin + _volumeMax) * 0.5f;
        if (_delay > 0f && isActiveAndEnabled) StartCoroutine(PlayLater(_sound, _position, volume, _delay));
        else Play(_sound, _position, volume);
    }

    public void PlaySoundAtPosition(Sounds _sound, Transform _transform, float _delay = 0f, float _volumeMin = 1f, float _volumeMax = 1f, float _pitchMin = 1f, float _pitchMax = 1f)
    {
        PlaySoundAtPosition(_sound, _transform != null ? _transform.position : Vector3.zero, _delay, _volumeMin, _volumeMax, _pitchMin, _pitchMax);
    }

    public void PlaySound(Sounds _sound, float _volume = 1f)
    {
        Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
        PlaySoundAtPosition(_sound, player != null ? player.transform.position : Vector3.zero, 0f, _volume, _volume);
    }

    private IEnumerator PlayLater(Sounds _sound, Vector3 _position, float _volume, float _delay)
    {
        yield return new WaitForSeconds(_delay);
        Play(_sound, _position, _volume);
    }

    private static void Play(Sounds _sound, Vector3 _position, float _volume)
    {
        AudioSource.PlayClipAtPoint(AudioClip.Create(_sound.ToString(), 0, 1, 44100, false), _position, _volume);
    }
}
