// Stand-in for the Unity engine (UnityEngine), written from the plug-ins' calls: the components the
// plug-ins read or make (colliders, bodies, renderers, lines, text, camera), Physics, Time and enums.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off, On, TwoSided, ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off, BlendProbes, UseProxyVolume, CustomProvided
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Escape, Space, Return, Tab, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum CursorLockMode
    {
        None, Locked, Confined
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum TextAlignment
    {
        Left, Center, Right
    }

    public static class Time
    {
        private static readonly Stopwatch s_Clock;
        private static bool s_Ticked;

        static Time()
        {
            s_Clock = Stopwatch.StartNew();
        }

        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance()
        {
            float now = (float)s_Clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = s_Ticked ? now - unscaledTime : 0f;
            s_Ticked = true;
            unscaledTime = now;
            time += unscaledDeltaTime * timeScale;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scaled = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(scaled.x), Math.Abs(scaled.y), Math.Abs(scaled.z)));
            }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Tests each collider's world-axis box from bounds, not its real shape, so a rotated box
        /// or a plain Collider (a zero-size box at its position) can give other hits than Unity;
        /// triggers always count and there is no layer mask.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var found = new List<Collider>();
            foreach (Object o in Object.LiveSnapshot())
            {
                if (!(o is Collider c) || c.m_Destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Material sharedMaterial { get; set; }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Console.Out.WriteLine("[Error:Unity] LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => index < 0 || index >= m_Positions.Length ? Vector3.zero : m_Positions[index];

        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.bounds;
                var result = new Bounds(Point(0), Vector3.zero);
                for (int i = 1; i < m_Positions.Length; i++) result.Encapsulate(Point(i));
                return result;
            }
        }

        private Vector3 Point(int index) => useWorldSpace ? m_Positions[index] : transform.TransformPoint(m_Positions[index]);
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public Color color { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);

        private Shader() { }

        /// <summary>
        /// An unknown name gives a new Shader here instead of null as in Unity, so Find never fails
        /// for a non-null name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_Shaders.TryGetValue(name, out Shader shader) || shader.m_Destroyed)
            {
                shader = new Shader { name = name };
                s_Shaders[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
        }

        public Shader shader { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first enabled camera on an active object in creation order, without Unity's
        /// check for the MainCamera tag.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in LiveSnapshot())
                {
                    if (o is Camera c && !c.m_Destroyed && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy) return c;
                }
                return null;
            }
        }
    }
}
