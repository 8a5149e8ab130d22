// Stand-in for Unity's Light, Camera and UI Canvas components: they keep their values.
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera whose object is tagged "MainCamera".
        public static Camera main
        {
            get { return Engine.Objects().Where(g => g.activeInHierarchy && g.CompareTag("MainCamera")).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled); }
        }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>
    /// In this stub Canvas keeps no values at all, whereas Unity's Canvas carries render mode,
    /// sorting and scaling settings.
    /// </summary>
    public sealed class Canvas : Behaviour { }
}
