// Stand-in for the game's UnityEngineExtensions: AngleDir tells on which side of a forward vector a direction lies.
using UnityEngine;

public static class UnityEngineExtensions
{
    // -1 left, 1 right, 0 ahead or behind, seen around the up axis.
    public static float AngleDir(this Vector3 _fwd, Vector3 _targetDir, Vector3 _up)
    {
        float dir = Vector3.Dot(Vector3.Cross(_fwd, _targetDir), _up);
        if (dir > 0f) return 1f;
        if (dir < 0f) return -1f;
        return 0f;
    }
}
