// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, coroutine handles, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// Base of everything the engine owns. A destroyed object compares equal to null.
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get
            {
                return this is Component component && (object)component.owner != null
                    ? component.owner.name
                    : objectName;
            }
            set
            {
                if (this is Component component && (object)component.owner != null)
                {
                    component.owner.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        internal static bool IsAlive(Object obj) => (object)obj != null && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);

            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        // Equality between two live objects is identity, so the hash is the identity hash; a
        // destroyed object also equals null.
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return ObjectCopier.Instantiate(original, parent);
        }

        public static void Destroy(Object obj) => EnginePlayer.RequestDestroy(obj);

        public static T FindObjectOfType<T>() where T : Object
        {
            return EnginePlayer.FindObjectOfType<T>();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformComponent;

        public GameObject(string name, params Type[] components) : this(name, new Transform())
        {
            EnginePlayer.AddRoot(this);

            foreach (Type type in components)
            {
                EnginePlayer.AddComponent(this, type);
            }
        }

        // A bare object with the given transform, outside any scene (used by Instantiate).
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            EnginePlayer.Attach(this, transform);
            transform.awoken = true;
        }

        public Transform transform => transformComponent;

        /// The object's own active flag.
        internal bool activeSelf { get; set; } = true;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelf)
                {
                    return false;
                }

                Transform parent = transformComponent.parentTransform;
                return (object)parent == null || parent.owner.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            activeSelf = value;
            bool isActive = activeInHierarchy;

            if (wasActive != isActive)
            {
                EnginePlayer.ActiveChanged(this, isActive);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)EnginePlayer.AddComponent(this, typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found && !component.destroyed)
                {
                    return found;
                }
            }

            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive, false);
            return found.ToArray();
        }

        // The object itself first, then its children depth-first in child order.
        private static bool Collect<T>(GameObject gameObject, List<T> found, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return false;
            }

            foreach (Component component in gameObject.components)
            {
                if (component is T match && !component.destroyed)
                {
                    found.Add(match);

                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }

            foreach (Transform child in gameObject.transformComponent.children)
            {
                if (Collect(child.owner, found, includeInactive, firstOnly))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        internal bool started;

        public GameObject gameObject => owner;

        public Transform transform => owner.transformComponent;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; (object)current != null; current = current.parentTransform)
            {
                // No active check is made on the ancestors, so a component on an inactive parent
                // is still returned; Unity's GetComponentInParent without includeInactive only
                // returns components on active GameObjects.
                T found = current.owner.GetComponent<T>();

                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get
            {
                return enabledFlag;
            }
            set
            {
                if (enabledFlag == value)
                {
                    return;
                }

                enabledFlag = value;

                // Only disabling sends a message: setting enabled back to true sends nothing,
                // whereas Unity calls OnEnable when a Behaviour is enabled on an active object.
                if (!value && awoken && !destroyed && owner.activeInHierarchy)
                {
                    EnginePlayer.SendMessage(this, "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EnginePlayer.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    /// Handle of a running coroutine.
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int resumeFrame;
        internal double resumeTime;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// Simulated time has no scale, so this waits exactly like WaitForSeconds.
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    public static class Application
    {
        /// The stand-in is a player, never the editor.
        public static bool isEditor => false;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped; Unity's HeaderAttribute keeps it in its header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute
    {
        /// <summary>
        /// Both line counts are dropped; Unity's TextAreaAttribute keeps them in minLines and
        /// maxLines.
        /// </summary>
        public TextAreaAttribute(int minLines, int maxLines)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        /// <summary>
        /// The bounds are dropped; Unity's RangeAttribute keeps them in its min and max fields.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        /// <summary>
        /// The item name is dropped; Unity's ContextMenu keeps it in its menuItem field.
        /// </summary>
        public ContextMenu(string itemName)
        {
        }
    }

    /// Instantiate: deep copy of a GameObject hierarchy with references into it remapped.
    internal static class ObjectCopier
    {
        private const BindingFlags DeclaredFields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceRoot = original as GameObject;

            if ((object)sourceRoot == null && original is Component sourceComponent)
            {
                sourceRoot = sourceComponent.owner;
            }

            // Unity can also clone objects that are neither GameObjects nor components, such as
            // ScriptableObjects; here those throw.
            if ((object)sourceRoot == null)
            {
                throw new NotSupportedException("The stand-in only instantiates GameObjects and components.");
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> pairs = new List<Component>();
            GameObject copyRoot = CopyTree(sourceRoot, map, pairs);
            copyRoot.name = sourceRoot.name + "(Clone)";

            foreach (Component source in pairs)
            {
                CopyComponentFields(source, (Component)map[source], map);
            }

            if (Object.IsAlive(parent))
            {
                copyRoot.transformComponent.parentTransform = parent;
                parent.children.Add(copyRoot.transformComponent);
            }
            else
            {
                EnginePlayer.AddRoot(copyRoot);
            }

            if (copyRoot.activeInHierarchy)
            {
                EnginePlayer.ActiveChanged(copyRoot, true);
            }

            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<Component> pairs)
        {
            Transform transform = source.transformComponent is RectTransform ? new RectTransform() : new Transform();
            GameObject copy = new GameObject(source.name, transform);
            copy.activeSelf = source.activeSelf;
            map[source] = copy;

            foreach (Component component in source.components)
            {
                if (component.destroyed)
                {
                    continue;
                }

                Component copied = component is Transform
                    ? transform
                    : (Component)Activator.CreateInstance(component.GetType(), true);

                if (!(component is Transform))
                {
                    EnginePlayer.Attach(copy, copied);
                }

                map[component] = copied;
                pairs.Add(component);
            }

            foreach (Transform child in source.transformComponent.children)
            {
                if (child.owner.destroyed)
                {
                    continue;
                }

                GameObject childCopy = CopyTree(child.owner, map, pairs);
                childCopy.transformComponent.parentTransform = transform;
                transform.children.Add(childCopy.transformComponent);
            }

            return copy;
        }

        // src components: the fields Unity serializes. Stand-in components: all their fields except
        // [NonSerialized] runtime state. UnityEvents always come out fresh (no code-added listeners).
        private static void CopyComponentFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            if (source is Behaviour sourceBehaviour)
            {
                ((Behaviour)copy).enabledFlag = sourceBehaviour.enabledFlag;
            }

            bool standIn = IsStandIn(source.GetType());

            for (Type type = source.GetType();
                type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component);
                type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(DeclaredFields))
                {
                    if (IsNotSerialized(field) || field.IsInitOnly || (!standIn && !IsSerialized(field)))
                    {
                        continue;
                    }

                    field.SetValue(copy, CopyValue(field.GetValue(source), map));
                }
            }
        }

        internal static bool IsStandIn(Type type)
        {
            string ns = type.Namespace ?? "";
            return ns.StartsWith("UnityEngine", StringComparison.Ordinal) || ns == "TMPro";
        }

        internal static bool IsSerialized(FieldInfo field)
        {
            return !field.IsStatic
                && !field.IsInitOnly
                && !IsNotSerialized(field)
                && (field.IsPublic || field.IsDefined(typeof(SerializeField), false));
        }

        private static bool IsNotSerialized(FieldInfo field) => field.IsDefined(typeof(NonSerializedAttribute), false);

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null)
            {
                return null;
            }

            if (value is Object engineObject)
            {
                return map.TryGetValue(engineObject, out Object counterpart) ? counterpart : engineObject;
            }

            Type type = value.GetType();

            if (IsUnityEvent(type))
            {
                // The clone always gets a new event with no listeners, whereas Unity's Instantiate
                // carries a UnityEvent's persistent listeners over to the copy.
                return Activator.CreateInstance(type, true);
            }

            if (type.IsValueType || value is string)
            {
                return value;
            }

            if (value is Array array)
            {
                Array copiedArray = Array.CreateInstance(type.GetElementType(), array.Length);

                for (int i = 0; i < array.Length; i++)
                {
                    copiedArray.SetValue(CopyValue(array.GetValue(i), map), i);
                }

                return copiedArray;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copiedList = (IList)Activator.CreateInstance(type);

                foreach (object item in (IList)value)
                {
                    copiedList.Add(CopyValue(item, map));
                }

                return copiedList;
            }

            // [Serializable] plain classes of this program are deep-copied; anything else is shared.
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly == typeof(Object).Assembly)
            {
                object copied = Activator.CreateInstance(type, true);

                for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                {
                    foreach (FieldInfo field in current.GetFields(DeclaredFields))
                    {
                        if (IsSerialized(field))
                        {
                            field.SetValue(copied, CopyValue(field.GetValue(value), map));
                        }
                    }
                }

                return copied;
            }

            // A value of a type Unity does not serialize, such as a Dictionary in a public field,
            // is shared by source and clone here; Unity does not copy such a field, so in the
            // clone it keeps whatever its initializer sets.
            return value;
        }

        private static bool IsUnityEvent(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                if (current == typeof(Events.UnityEvent)
                    || (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(Events.UnityEvent<>)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
