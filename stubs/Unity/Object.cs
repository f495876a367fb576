/*
 * Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
 * Transform and ScriptableObject. AddComponent sends Awake and OnEnable, Destroy sends OnDisable
 * and OnDestroy at once, and a destroyed object compares equal to null afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        HideAndDontSave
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

    public class Object
    {
        private string _name = string.Empty;
        internal bool Destroyed;
        internal readonly int InstanceId;

        public Object()
        {
            InstanceId = Engine.Register(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed)
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Component c:
                    c.gameObject.DestroyComponent(c);
                    break;
                default:
                    Engine.Unregister(obj);
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null)
            {
                go.DontDestroy = true;
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            // Only components are filtered by activity, so an inactive GameObject is still
            // returned when includeInactive is false. Unity leaves inactive GameObjects out as
            // well.
            return Engine.Objects.OfType<T>()
                .Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy)
                .ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => InstanceId;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly List<GameObject> _children = new List<GameObject>();
        private Transform _transform;
        internal GameObject Parent;
        internal bool DontDestroy;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManagement.SceneManager.GetActiveScene();
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (Parent is null || Parent.activeInHierarchy);
        public SceneManagement.Scene scene { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Stand-in's own (Unity has it too): the chainloader adds plugins by type.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            if (component is Transform t)
            {
                _components.Remove(_transform);
                _transform = t;
            }

            Attach(component);
            if (component is Behaviour b && activeInHierarchy)
            {
                b.Wake();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault(c => !((Object)(object)c).Destroyed);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }

            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy)
            {
                NotifyActive(activeInHierarchy);
            }
        }

        internal void SetParent(GameObject parent)
        {
            Parent?._children.Remove(this);
            Parent = parent;
            parent?._children.Add(this);
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            _components.Add(component);
        }

        private void NotifyActive(bool active)
        {
            foreach (Behaviour b in _components.OfType<Behaviour>().ToArray())
            {
                if (active)
                {
                    b.Wake();
                }
                else if (b.enabled && b.Awoken)
                {
                    Engine.Send(b, "OnDisable");
                }
            }

            foreach (GameObject child in _children.Where(c => c.activeSelf).ToArray())
            {
                child.NotifyActive(active);
            }
        }

        internal void DestroyComponent(Component c)
        {
            if (c.Destroyed)
            {
                return;
            }

            if (c is Behaviour b && b.isActiveAndEnabled && b.Awoken)
            {
                Engine.Send(b, "OnDisable");
            }

            // OnDestroy goes to any MonoBehaviour, even one whose object was never active and
            // which never got Awake. Unity sends OnDestroy only to components on objects that have
            // been active.
            if (c is MonoBehaviour)
            {
                Engine.Send(c, "OnDestroy");
            }

            _components.Remove(c);
            Engine.Unregister(c);
        }

        internal void DestroyTree()
        {
            foreach (GameObject child in _children.ToArray())
            {
                child.DestroyTree();
            }

            foreach (Component c in _components.ToArray())
            {
                DestroyComponent(c);
            }

            SetParent(null);
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        public T GetComponent<T>() => Owner.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy)
                {
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => !Destroyed && _enabled && Awoken && gameObject.activeInHierarchy;

        /// <summary>Awake once, the first time the object is active, then OnEnable if enabled.</summary>
        internal void Wake()
        {
            if (!Awoken)
            {
                Awoken = true;
                Engine.Send(this, "Awake");
            }

            if (_enabled && !Destroyed)
            {
                Engine.Send(this, "OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance, unlike Unity's CreateInstance, which
        /// calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored, and position is never relative to the parent, so
            // reparenting moves nothing. Unity keeps the world position when worldPositionStays is
            // true and the local position otherwise.
            gameObject.SetParent(parent?.gameObject);
        }
    }
}
