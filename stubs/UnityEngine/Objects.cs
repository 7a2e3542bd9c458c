// Stand-in for the Unity engine's object model: objects with fake null, game objects with
// components, the transform hierarchy and the frame step that the host runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        /// <summary>
        /// A destroyed object is false and equals null, as in the engine.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = !a, bDead = !b;
            if (aDead || bDead)
            {
                return aDead && bDead;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => base.GetHashCode();

        internal virtual Object Copy()
        {
            // MemberwiseClone copies every field, private and unserialized ones included; the
            // engine's Instantiate copies only serialized fields and leaves the others at their
            // defaults, so a clone here can carry state that a clone in the engine would not.
            var copy = (Object)MemberwiseClone();
            if (this is not Component)
            {
                copy.name = name + "(Clone)";
            }
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject gameObject)
            {
                return (T)(Object)gameObject.CloneHierarchy();
            }
            if (original is Component component)
            {
                return (T)(Object)component.gameObject.CloneHierarchy().GetComponent(component.GetType());
            }
            return (T)original.Copy();
        }

        /// <summary>
        /// Destroys at once: OnDisable and OnDestroy run, children go with their parent and the
        /// object leaves its parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            // The engine waits until the current frame's update loop has finished before it
            // destroys the object; here the object tests false, and its OnDisable and OnDestroy
            // have run, as soon as this call returns.
            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyHierarchy();
                    break;
                // The engine refuses to destroy a Transform and logs an error instead; this stub
                // destroys the whole game object and its children.
                case Transform transform:
                    transform.gameObject.DestroyHierarchy();
                    break;
                case Component component:
                    component.Disable();
                    component.Send("OnDestroy");
                    component.gameObject.components.Remove(component);
                    component.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T[] FindObjectsOfType<T>() => Host.Objects.ToList().SelectMany(o => o.GetComponents<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        /// <summary>
        /// False for prefabs inside an asset bundle: they get no messages and no frames.
        /// </summary>
        internal bool inScene;
        public int layer;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            components.Add(new Transform { gameObject = this });
            if (inScene)
            {
                Host.Objects.Add(this);
            }
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Nothing here deactivates an object, so every object is active.
        /// </summary>
        public bool activeSelf => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (inScene)
            {
                component.Send("Awake");
                component.Enable();
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// This object first, then its children depth first, in hierarchy order.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, List<T> found)
        {
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in gameObject.transform.children)
            {
                Collect(child.gameObject, found);
            }
        }

        internal GameObject CloneHierarchy()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneInto(null, map);
            foreach (var component in map.Values.OfType<Component>())
            {
                component.Remap(o => o is not null && map.TryGetValue(o, out var mapped) ? mapped : o);
            }
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
            {
                component.Send("Awake");
                component.Enable();
            }
            return copy;
        }

        private GameObject CloneInto(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent is null ? name + "(Clone)" : name) { layer = layer };
            map[this] = copy;
            copy.components.Clear();
            foreach (var component in components)
            {
                var clone = (Component)component.Copy();
                clone.gameObject = copy;
                if (clone is Transform transform)
                {
                    transform.children = new List<Transform>();
                    transform.parent = parent;
                    parent?.children.Add(transform);
                }
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in transform.children)
            {
                child.gameObject.CloneInto(copy.transform, map);
            }
            return copy;
        }

        internal void DestroyHierarchy()
        {
            var all = GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (var gameObject in all)
            {
                foreach (var component in gameObject.components.ToArray())
                {
                    if (component && !gameObject.destroyed)
                    {
                        component.Disable();
                        component.Send("OnDestroy");
                    }
                }
                gameObject.destroyed = true;
                gameObject.components.ForEach(c => c.destroyed = true);
                Host.Objects.Remove(gameObject);
            }
            transform.parent?.children.Remove(transform);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Points references into the copied hierarchy after Instantiate.
        /// </summary>
        internal virtual void Remap(Func<Object, Object> map)
        {
        }

        internal virtual void Enable()
        {
        }

        internal virtual void Disable()
        {
        }

        /// <summary>
        /// Calls an engine message (Awake, Start, Update...) declared on this component's class or
        /// any base class, at any access level.
        /// </summary>
        internal void Send(string message)
        {
            var method = Host.Message(GetType(), message);
            if (method is not null)
            {
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException error)
                {
                    Debug.LogException(error.InnerException);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool started;
        private bool awake;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value)
                {
                    return;
                }
                enabledSelf = value;
                if (value)
                {
                    Enable();
                }
                else
                {
                    Disable();
                }
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed;

        internal override void Enable()
        {
            if (isActiveAndEnabled && gameObject.inScene && !awake)
            {
                awake = true;
                Send("OnEnable");
            }
        }

        internal override void Disable()
        {
            if (awake)
            {
                awake = false;
                Send("OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void Remap(Func<Object, Object> map)
        {
            // Only fields that hold an Object directly are remapped; the engine also remaps
            // references held in serialized arrays and lists, which here still point at the
            // original hierarchy after Instantiate.
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Object value)
                    {
                        field.SetValue(this, map(value));
                    }
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform up;
        internal List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => up;
            internal set => up = value;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// Only direct children whose name matches exactly are searched; the engine's Find also
        /// takes a path such as "a/b" and walks down through it, which returns null in this stub.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent is null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parent is null ? point : parent.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
                var parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
    }

    /// <summary>
    /// The host's side of the engine: the objects in the scene, the keys held down and the frame
    /// step.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>
        /// Keys the player holds down now; Input and BepInEx's KeyboardShortcut read them.
        /// </summary>
        public static readonly HashSet<KeyCode> HeldKeys = new();

        /// <summary>
        /// One frame: Start before a behaviour's first Update, then Update on every enabled
        /// behaviour of active objects, then LateUpdate ordered by DefaultExecutionOrder.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            // The engine applies DefaultExecutionOrder to Awake, OnEnable, Start and Update as
            // well; here Start and Update run in scene and component order, and only LateUpdate is
            // sorted.
            foreach (var behaviour in Live())
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            }
            foreach (var behaviour in Live())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.Send("Update");
                }
            }
            foreach (var behaviour in Live().OrderBy(Order))
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.Send("LateUpdate");
                }
            }
        }

        public static void Steps(int frames)
        {
            for (var i = 0; i < frames; i++)
            {
                Step();
            }
        }

        private static List<MonoBehaviour> Live() => Objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();

        private static int Order(MonoBehaviour behaviour) => behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var method))
            {
                return method;
            }
            for (var current = type; current is not null && method is null; current = current.BaseType)
            {
                method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Messages[(type, name)] = method;
        }
    }
}
