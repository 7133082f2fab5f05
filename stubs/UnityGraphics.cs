// Stand-in for the Unity engine's particles, UI and TextMesh Pro: components that keep what is set
// and report it back. Nothing is drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public class ParticleSystemRenderer : Renderer { public Material sharedMaterial; }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        // Each system has its own modules; a clone starts from fresh ones.
        [NonSerialized] public readonly MainModule main = new();
        [NonSerialized] public readonly EmissionModule emission = new();
        [NonSerialized] public readonly ShapeModule shape = new();
        [NonSerialized] public readonly ColorOverLifetimeModule colorOverLifetime = new();
        /// <summary>
        /// Starts false and stays so until Play: unlike Unity, playOnAwake never starts the system,
        /// and nothing is emitted.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Ignores withChildren and stopBehavior and never applies main.stopAction, so a Destroy
        /// stop action does not remove the object as it would in Unity.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5;
            public MinMaxCurve startDelay, startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime, rateOverDistance;
            public Burst[] bursts = Array.Empty<Burst>();
            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }
        public class ShapeModule { public bool enabled; public ParticleSystemShapeType shapeType; public float radius; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) => constantMin = constantMax = constant;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
    }
}
namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }
    public class Selectable : MonoBehaviour { public Navigation navigation = new() { mode = Navigation.Mode.Automatic }; }
    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new();
        public class ButtonClickedEvent
        {
            /// <summary>
            /// Listeners are only stored: nothing here invokes them, unlike Unity's onClick, which
            /// calls them when the button is clicked.
            /// </summary>
            readonly List<Action> calls = new();
            public void AddListener(Action call) => calls.Add(call);
        }
    }
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced }
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Sprite sprite;
        public Type type;
    }
    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public RectOffset padding = new();
        public Vector2 cellSize, spacing;
        public Constraint constraint;
        public int constraintCount;
    }
    public class LayoutElement : MonoBehaviour { public bool ignoreLayout; }
}
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
