// Stand-in for the Unity engine (UnityEngine), written from the plug-ins' calls: the object model
// (objects, GameObjects, components, transforms), destruction and a player loop run by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_NextId;
        // Live objects by instance id, which is also creation order.
        internal static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();

        private readonly int m_InstanceId;
        private string m_Name = string.Empty;
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceId = ++s_NextId;
            s_Live.Add(m_InstanceId, this);
        }

        public string name
        {
            get { return this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name; }
            set
            {
                if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        internal static Object[] LiveSnapshot() => s_Live.Values.ToArray();

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Live.Remove(m_InstanceId);
        }

        /// <summary>
        /// Destroys at once, with OnDisable and OnDestroy calls and removal from the live table,
        /// whereas Unity waits until the end of the current frame, so later code in the same frame
        /// sees the object as null here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject gameObject) gameObject.DestroyNow();
            else if (obj is Component component) component.DestroyNow();
            else obj.MarkDestroyed();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in LiveSnapshot())
            {
                if (!(o is T t) || o.m_Destroyed) continue;
                if (o is Component c && (c.m_GameObject == null || !c.m_GameObject.activeInHierarchy)) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => m_InstanceId;

        /// <summary>
        /// Returns only the name, while Unity adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        internal static void LogException(Exception exception)
        {
            if (exception is TargetInvocationException && exception.InnerException != null) exception = exception.InnerException;
            Console.Out.WriteLine("[Error:Unity] " + exception);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        internal bool m_Destroying;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(typeof(Transform), true);
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable calls follow, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => m_ActiveSelf = value;

        private void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a concrete Component type.");
            if (type == typeof(Transform)) throw new ArgumentException("AddComponent: a GameObject already has its Transform.");
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs here but OnEnable never does, while Unity calls OnEnable right after
            // Awake on an enabled component of an active object.
            if (component is MonoBehaviour behaviour) PlayerLoop.Call(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (Component c in gameObject.m_Components)
            {
                if (c is T t) found.Add(t);
            }
            foreach (Transform child in gameObject.transform.m_Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            m_Destroying = true;
            Component[] components = m_Components.ToArray();
            for (int i = components.Length - 1; i >= 0; i--)
            {
                // OnDisable is called here even when the behaviour was already disabled or
                // inactive; Unity calls it only for one that was enabled and active.
                if (components[i] is MonoBehaviour behaviour && !behaviour.m_Destroyed)
                {
                    PlayerLoop.Call(behaviour, "OnDisable");
                    PlayerLoop.Call(behaviour, "OnDestroy");
                }
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in m_Components.ToArray())
            {
                c.MarkDestroyed();
            }
            transform.Detach();
            MarkDestroyed();
        }

        internal void Remove(Component component) => m_Components.Remove(component);
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject == null ? null : m_GameObject.transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal void DestroyNow()
        {
            if (this is Transform)
            {
                Console.Out.WriteLine("[Error:Unity] Destroying the transform component is not allowed.");
                return;
            }
            // A component of a GameObject being destroyed goes with it, after its callbacks.
            if (m_GameObject != null && m_GameObject.m_Destroying) return;
            if (this is MonoBehaviour behaviour)
            {
                PlayerLoop.Call(behaviour, "OnDisable");
                PlayerLoop.Call(behaviour, "OnDestroy");
            }
            if (m_GameObject != null) m_GameObject.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
    }

    public class Transform : Component
    {
        private Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_Parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? localRotation : m_Parent.rotation * localRotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = localScale;
                for (Transform t = m_Parent; t != null; t = t.m_Parent) scale = Vector3.Scale(scale, t.localScale);
                return scale;
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(lossyScale, position);

        private Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (position - this.position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (Transform t = parent; t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("SetParent: a transform cannot be its own ancestor.");
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Detach();
            if (parent != null)
            {
                m_Parent = parent;
                parent.m_Children.Add(this);
            }
            // Only position and rotation are restored; Unity also adjusts localScale to keep the
            // world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void Detach()
        {
            if (!ReferenceEquals(m_Parent, null)) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }
    }

    /// <summary>The engine's frame, run by the host: one call is one frame.</summary>
    public static class PlayerLoop
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        public static void RunFrame()
        {
            Time.Advance();
            Input.BeginFrame();
            MonoBehaviour[] behaviours = Object.LiveSnapshot().OfType<MonoBehaviour>().Where(Runs).ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_Started || !Runs(behaviour)) continue;
                behaviour.m_Started = true;
                Call(behaviour, "Start");
            }
            // FixedUpdate runs exactly once per frame and physics moves one fixedDeltaTime step,
            // whatever real time has passed; Unity runs as many fixed steps as elapsed time calls
            // for, possibly none.
            Phase(behaviours, "FixedUpdate");
            StepPhysics();
            Phase(behaviours, "Update");
            Phase(behaviours, "LateUpdate");
            GUI.Begin();
            Phase(behaviours, "OnGUI");
            GUI.End();
            Input.EndFrame();
            GUI.ClearClicks();
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return !behaviour.m_Destroyed && behaviour.enabled && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy;
        }

        private static void Phase(MonoBehaviour[] behaviours, string method)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour)) Call(behaviour, method);
            }
        }

        private static void StepPhysics()
        {
            foreach (Object o in Object.LiveSnapshot())
            {
                // Movement is velocity times fixedDeltaTime only, with no gravity, collisions or
                // change to the velocity.
                if (o is Rigidbody body && !body.m_Destroyed && !body.isKinematic && body.gameObject != null && body.gameObject.activeInHierarchy)
                    body.transform.position += body.velocity * Time.fixedDeltaTime;
            }
        }

        internal static void Call(MonoBehaviour behaviour, string name)
        {
            MethodInfo method = Find(behaviour.GetType(), name);
            if (method == null) return;
            try
            {
                // A message that returns IEnumerator is only invoked here and its enumerator
                // dropped, whereas Unity runs such a Start as a coroutine.
                method.Invoke(behaviour, null);
            }
            catch (Exception exception)
            {
                Object.LogException(exception);
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (!s_Methods.TryGetValue(type, out Dictionary<string, MethodInfo> methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                s_Methods.Add(type, methods);
            }
            if (methods.TryGetValue(name, out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
            }
            methods.Add(name, found);
            return found;
        }
    }
}
