// Stand-in for the game's EnvironmentConditions: each loaded scene's component that steps the base temperature from the time of day.
using UnityEngine;

public class EnvironmentConditions : MonoBehaviour
{
    // The step last computed by the update (0 hot ... 2 coldest in this stand-in's plain scale).
    public int BaseTemperatureStep;

    private void Update()
    {
        BaseTemperatureStep = CalculateBaseTemperature(TOD_Sky.Instance != null ? TOD_Sky.Instance.Hour : 12f);
    }

    // A plain step from the hour: day is mild (0), dusk and dawn cool (1), night cold (2).
    public int CalculateBaseTemperature(float _timeOfDay)
    {
        if (_timeOfDay >= 8f && _timeOfDay < 18f) return 0;
        if (_timeOfDay >= 6f && _timeOfDay < 21f) return 1;
        return 2;
    }
}
