// Stand-in for the Unity engine: the player loop (messages, coroutines, destroys, scenes), SceneManager, and the driver the example uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// The stand-in's own driver: what the engine player does (frames, scenes, the player's pointer and keys).
    public static class EnginePlayer
    {
        public const float FrameSeconds = 0.05f;

        // Waits compare against accumulated float steps, so a small tolerance absorbs rounding.
        private const double TimeTolerance = 1e-4;

        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Component> liveComponents = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<string> keysPressed = new HashSet<string>();
        private static readonly HashSet<string> keysThisFrame = new HashSet<string>();

        private static string pendingScene;
        private static bool deferAwake;
        private static int frame;
        private static double now;
        private static Vector2 screenSize = new Vector2(1280f, 720f);
        private static Vector2 pointer;
        private static GameObject hoverTarget;

        public static Vector2 ScreenSize => screenSize;

        public static string LoadedSceneName { get; private set; }

        /// Root objects of the loaded scene, in order.
        public static IReadOnlyList<GameObject> SceneRoots => roots.AsReadOnly();

        internal static double Now => now;

        /// Whether simulated time has reached t (within the rounding tolerance).
        internal static bool HasReached(double t) => now >= t - TimeTolerance;

        internal static Vector2 PointerPosition => pointer;

        internal static bool WasPressedThisFrame(string key) => keysThisFrame.Contains(key);

        /// A new engine: everything dropped without messages, time 0, defaults restored.
        public static void Reset()
        {
            foreach (Component component in liveComponents)
            {
                component.destroyed = true;
                component.owner.destroyed = true;
            }

            roots.Clear();
            liveComponents.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            scenes.Clear();
            keysPressed.Clear();
            keysThisFrame.Clear();
            pendingScene = null;
            deferAwake = false;
            frame = 0;
            now = 0d;
            screenSize = new Vector2(1280f, 720f);
            pointer = Vector2.zero;
            hoverTarget = null;
            LoadedSceneName = null;
            Debug.unityLogger.filterLogType = LogType.Log;
            AudioListener.volume = 1f;
            PlayerPrefs.DropCache();
            Random.Reseed();
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// At once: the old scene is destroyed (OnDisable), then build() runs with Awake deferred until
        /// it returns; objects it creates with no parent are the scene's roots.
        public static void LoadScene(string name)
        {
            if (!scenes.TryGetValue(name, out Action build))
            {
                LogUnknownScene(name);
                return;
            }

            FlushDestroys();

            foreach (GameObject root in roots.ToArray())
            {
                DestroyNow(root);
            }

            roots.Clear();
            pendingScene = null;
            hoverTarget = null;
            LoadedSceneName = name;

            int firstNew = liveComponents.Count;
            deferAwake = true;

            try
            {
                build();
            }
            finally
            {
                deferAwake = false;
            }

            foreach (Component component in liveComponents.GetRange(firstNew, liveComponents.Count - firstNew))
            {
                if (!component.awoken && !component.destroyed && component.owner.activeInHierarchy)
                {
                    Awake(component);
                }
            }
        }

        internal static void RequestSceneLoad(string name)
        {
            if (!scenes.ContainsKey(name))
            {
                LogUnknownScene(name);
                return;
            }

            pendingScene = name;
        }

        private static void LogUnknownScene(string name)
        {
            Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
        }

        /// One frame: Start, Update, coroutines, LateUpdate, destroys, a requested scene load.
        public static void RunFrame()
        {
            frame++;
            now += FrameSeconds;
            keysThisFrame.Clear();
            keysThisFrame.UnionWith(keysPressed);
            keysPressed.Clear();

            foreach (Component component in liveComponents.ToArray())
            {
                if (GetsFrames(component) && !component.started)
                {
                    component.started = true;
                    SendMessage(component, "Start");
                }
            }

            SendToStarted("Update");

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (IsReady(coroutine))
                {
                    Step(coroutine);
                }
            }

            coroutines.RemoveAll(coroutine => coroutine.done);
            SendToStarted("LateUpdate");
            FlushDestroys();

            if (pendingScene != null)
            {
                LoadScene(pendingScene);
            }

            keysThisFrame.Clear();
        }

        /// Frames until that much simulated time has passed.
        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameSeconds - TimeTolerance);

            for (int i = 0; i < frames; i++)
            {
                RunFrame();
            }
        }

        /// OnApplicationQuit to each MonoBehaviour of the loaded scene whose object is active in hierarchy.
        public static void Quit()
        {
            foreach (GameObject gameObject in SceneObjects(true))
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component is MonoBehaviour && !component.destroyed)
                    {
                        SendMessage(component, "OnApplicationQuit");
                    }
                }
            }
        }

        /// Then OnRectTransformDimensionsChange to the components of every object under a root canvas.
        public static void SetScreenSize(float width, float height)
        {
            screenSize = new Vector2(width, height);

            foreach (GameObject gameObject in SceneObjects(true))
            {
                if (gameObject.transform.GetComponentInParent<Canvas>() == null)
                {
                    continue;
                }

                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component.awoken && !component.destroyed)
                    {
                        SendMessage(component, "OnRectTransformDimensionsChange");
                    }
                }
            }
        }

        // ---- The player's pointer and keys ----

        /// Null when a Click would fire a Button or EventTrigger, else why not. Does not move the pointer.
        public static string WhyNotClickable(GameObject target)
        {
            string reason = CheckTarget(target);
            return reason ?? ClickTarget(target, false);
        }

        public static string Click(GameObject target)
        {
            // There is no raycast. The pointer is only moved to the target's centre, and the
            // target and its ancestors are checked, so an object drawn on top of it does not
            // intercept the click. Unity's EventSystem, by contrast, delivers a click to the
            // topmost raycast hit under the pointer.
            string reason = PointAt(target) ?? ClickTarget(target, true);
            FlushDestroys();
            return reason;
        }

        /// Leaves the previous hover target, then PointerEnter to the target and its ancestors.
        public static string Hover(GameObject target)
        {
            if (PointAt(target) is string reason)
            {
                return reason;
            }

            if (Object.IsAlive(hoverTarget) && !ReferenceEquals(hoverTarget, target))
            {
                SendUp(hoverTarget, EventTriggerType.PointerExit);
            }

            hoverTarget = target;
            SendUp(target, EventTriggerType.PointerEnter);
            FlushDestroys();
            return null;
        }

        /// PointerExit to the target and its ancestors; clears the hover target.
        public static string Leave(GameObject target)
        {
            if (PointAt(target) is string reason)
            {
                return reason;
            }

            hoverTarget = null;
            SendUp(target, EventTriggerType.PointerExit);
            FlushDestroys();
            return null;
        }

        public static string Drag(GameObject target, float dy)
        {
            if (PointAt(target) is string reason)
            {
                return reason;
            }

            GameObject dragObject = FindHandlerUp<IDragHandler>(target);

            if (dragObject == null)
            {
                return target.name + " can't be dragged";
            }

            PointerEventData data = NewPointerData();
            data.delta = new Vector2(0f, dy);
            ExecuteEvents.Execute(FindHandlerUp<IInitializePotentialDragHandler>(target), data, ExecuteEvents.initializePotentialDrag);
            ExecuteEvents.Execute(FindHandlerUp<IBeginDragHandler>(target), data, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(dragObject, data, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(FindHandlerUp<IEndDragHandler>(target), data, ExecuteEvents.endDragHandler);
            FlushDestroys();
            return null;
        }

        public static string Scroll(GameObject target, float dy)
        {
            if (PointAt(target) is string reason)
            {
                return reason;
            }

            GameObject scrollObject = FindHandlerUp<IScrollHandler>(target);

            if (scrollObject == null)
            {
                return target.name + " can't be scrolled";
            }

            PointerEventData data = NewPointerData();
            data.scrollDelta = new Vector2(0f, dy);
            ExecuteEvents.Execute(scrollObject, data, ExecuteEvents.scrollHandler);
            FlushDestroys();
            return null;
        }

        /// The player moves the target's Slider: value set (clamped) and onValueChanged fires.
        public static string Slide(GameObject target, float value)
        {
            if (PointAt(target) is string reason)
            {
                return reason;
            }

            Slider slider = target.GetComponent<Slider>();

            if (slider == null)
            {
                return target.name + " is not a slider";
            }

            if (!slider.interactable || !slider.enabled || AnyGroup(target, group => !group.interactable))
            {
                return target.name + " is not interactable";
            }

            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.Invoke(slider.value);
            FlushDestroys();
            return null;
        }

        /// "w": wasPressedThisFrame is true during the next frame.
        public static void PressKey(string key) => keysPressed.Add(key.ToLowerInvariant());

        private static string CheckTarget(GameObject target)
        {
            if ((object)target == null)
            {
                return "null is not active";
            }

            if (!target.activeInHierarchy)
            {
                return target.name + " is not active";
            }

            if (AnyGroup(target, group => !group.blocksRaycasts))
            {
                return target.name + " is blocked";
            }

            return null;
        }

        // The pointer goes to the screen-space centre of the target's rect, then the target is checked.
        private static string PointAt(GameObject target)
        {
            if (Object.IsAlive(target))
            {
                Transform transform = target.transform;
                Vector2 centre = transform is RectTransform rectTransform ? rectTransform.rect.center : Vector2.zero;
                pointer = transform.TransformPoint(centre);
            }

            return CheckTarget(target);
        }

        private static string ClickTarget(GameObject target, bool fire)
        {
            GameObject handler = null;

            for (Transform current = target.transform; (object)current != null && handler == null; current = current.parentTransform)
            {
                if (current.owner.GetComponent<Button>() != null || current.owner.GetComponent<EventTrigger>() != null)
                {
                    handler = current.owner;
                }
            }

            if (handler == null)
            {
                return target.name + " is not clickable";
            }

            bool fired = false;
            bool refused = false;
            PointerEventData data = NewPointerData();

            foreach (Component component in handler.components.ToArray())
            {
                if (component.destroyed)
                {
                    continue;
                }

                if (component is Button button)
                {
                    if (button.interactable && button.enabled && !AnyGroup(handler, group => !group.interactable))
                    {
                        fired = true;

                        if (fire)
                        {
                            button.onClick.Invoke();
                        }
                    }
                    else
                    {
                        refused = true;
                    }
                }
                else if (component is EventTrigger trigger && trigger.enabled && trigger.Has(EventTriggerType.PointerClick))
                {
                    fired = true;

                    if (fire)
                    {
                        trigger.Fire(EventTriggerType.PointerClick, data);
                    }
                }
            }

            if (fired)
            {
                return null;
            }

            return target.name + (refused ? " is not interactable" : " is not clickable");
        }

        // Whether an enabled CanvasGroup on the target or an ancestor matches.
        private static bool AnyGroup(GameObject target, Func<CanvasGroup, bool> match)
        {
            for (Transform current = target.transform; (object)current != null; current = current.parentTransform)
            {
                CanvasGroup group = current.owner.GetComponent<CanvasGroup>();

                if (group != null && group.enabled && match(group))
                {
                    return true;
                }
            }

            return false;
        }

        private static void SendUp(GameObject target, EventTriggerType type)
        {
            PointerEventData data = NewPointerData();

            for (Transform current = target.transform; (object)current != null; current = current.parentTransform)
            {
                foreach (Component component in current.owner.components.ToArray())
                {
                    if (component is EventTrigger trigger && !trigger.destroyed && trigger.enabled)
                    {
                        trigger.Fire(type, data);
                    }
                }
            }
        }

        private static GameObject FindHandlerUp<T>(GameObject target)
        {
            for (Transform current = target.transform; (object)current != null; current = current.parentTransform)
            {
                if (ExecuteEvents.HasHandler<T>(current.owner))
                {
                    return current.owner;
                }
            }

            return null;
        }

        private static PointerEventData NewPointerData() => new PointerEventData { position = pointer };

        // ---- Objects, components and messages ----

        internal static void AddRoot(GameObject gameObject) => roots.Add(gameObject);

        internal static void MoveRoot(GameObject gameObject, int index)
        {
            if (roots.Remove(gameObject))
            {
                roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), gameObject);
            }
        }

        internal static void Detach(GameObject gameObject)
        {
            Transform transform = gameObject.transformComponent;

            if ((object)transform.parentTransform != null)
            {
                transform.parentTransform.children.Remove(transform);
                transform.parentTransform = null;
            }
            else
            {
                roots.Remove(gameObject);
            }
        }

        internal static void Attach(GameObject gameObject, Component component)
        {
            component.owner = gameObject;

            if (component is Transform transform)
            {
                gameObject.transformComponent = transform;
            }

            gameObject.components.Add(component);
            liveComponents.Add(component);
        }

        internal static Component AddComponent(GameObject gameObject, Type type)
        {
            bool needsRect = type == typeof(RectTransform) || typeof(Graphic).IsAssignableFrom(type)
                || typeof(Selectable).IsAssignableFrom(type) || type == typeof(ScrollRect) || type == typeof(Canvas);

            // Like RequireComponent: UI components bring a RectTransform, which replaces the Transform.
            if (needsRect && !(gameObject.transformComponent is RectTransform))
            {
                ReplaceWithRectTransform(gameObject);
            }

            if (typeof(Transform).IsAssignableFrom(type))
            {
                return gameObject.transformComponent;
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(gameObject, component);

            if (!deferAwake && gameObject.activeInHierarchy)
            {
                Awake(component);
            }

            return component;
        }

        private static void ReplaceWithRectTransform(GameObject gameObject)
        {
            Transform old = gameObject.transformComponent;
            RectTransform rect = new RectTransform();
            rect.owner = gameObject;
            rect.awoken = true;
            rect.localScale = old.localScale;
            rect.parentTransform = old.parentTransform;
            rect.children = old.children;

            foreach (Transform child in rect.children)
            {
                child.parentTransform = rect;
            }

            if ((object)old.parentTransform != null)
            {
                List<Transform> siblings = old.parentTransform.children;
                siblings[siblings.IndexOf(old)] = rect;
            }

            gameObject.components[gameObject.components.IndexOf(old)] = rect;
            liveComponents[liveComponents.IndexOf(old)] = rect;
            gameObject.transformComponent = rect;
            old.destroyed = true;
        }

        /// <summary>
        /// Only Awake is sent here. OnEnable is never sent anywhere in this stub, unlike Unity,
        /// which calls OnEnable right after Awake for an enabled behaviour and again whenever it is
        /// re-enabled or its object is reactivated.
        /// </summary>
        private static void Awake(Component component)
        {
            component.awoken = true;
            SendMessage(component, "Awake");
        }

        /// Awake (first activation) or OnDisable plus stopped coroutines, for the part of the
        /// hierarchy whose activeInHierarchy just changed.
        internal static void ActiveChanged(GameObject gameObject, bool isActive)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component.destroyed)
                {
                    continue;
                }

                if (isActive)
                {
                    if (!component.awoken && !deferAwake)
                    {
                        Awake(component);
                    }
                }
                else
                {
                    Disable(component);
                }
            }

            foreach (Transform child in gameObject.transformComponent.children.ToArray())
            {
                if (child.owner.activeSelf && !child.owner.destroyed)
                {
                    ActiveChanged(child.owner, isActive);
                }
            }
        }

        private static void Disable(Component component)
        {
            if (component.awoken && component is Behaviour behaviour && behaviour.enabled)
            {
                SendMessage(component, "OnDisable");
            }

            foreach (Coroutine coroutine in coroutines)
            {
                if (ReferenceEquals(coroutine.owner, component))
                {
                    coroutine.done = true;
                }
            }
        }

        private static bool GetsFrames(Component component)
        {
            return component is MonoBehaviour behaviour
                && behaviour.enabled
                && behaviour.awoken
                && !behaviour.destroyed
                && behaviour.owner.activeInHierarchy;
        }

        private static void SendToStarted(string message)
        {
            foreach (Component component in liveComponents.ToArray())
            {
                if (component.started && GetsFrames(component))
                {
                    SendMessage(component, message);
                }
            }
        }

        /// Calls the component's own parameterless method of that name (any access), if it has one.
        internal static void SendMessage(Component component, string message)
        {
            // The method's return value is discarded, so a Start declared as IEnumerator never
            // runs its body here, unlike Unity, which runs such a Start as a coroutine. Only
            // parameterless methods are found, and the lookup stops at MonoBehaviour, so nothing
            // declared on the engine's own base classes is ever called.
            Type type = component.GetType();

            if (!messageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; method == null && current != null && current != typeof(MonoBehaviour)
                    && current != typeof(Behaviour) && current != typeof(Component); current = current.BaseType)
                {
                    method = current.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }

                messageCache[(type, message)] = method;
            }

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }

        internal static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject gameObject in SceneObjects(true))
            {
                foreach (Component component in gameObject.components)
                {
                    if (component is T found && !component.destroyed)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        // The scene's objects depth-first in order (optionally only those active in hierarchy).
        private static List<GameObject> SceneObjects(bool activeOnly)
        {
            List<GameObject> result = new List<GameObject>();

            foreach (GameObject root in roots.ToArray())
            {
                CollectObjects(root, result, activeOnly);
            }

            return result;
        }

        private static void CollectObjects(GameObject gameObject, List<GameObject> result, bool activeOnly)
        {
            if (activeOnly && !gameObject.activeInHierarchy)
            {
                return;
            }

            result.Add(gameObject);

            foreach (Transform child in gameObject.transformComponent.children)
            {
                CollectObjects(child.owner, result, activeOnly);
            }
        }

        // ---- Destroy ----

        internal static void RequestDestroy(Object obj)
        {
            if (Object.IsAlive(obj) && !pendingDestroys.Contains(obj))
            {
                pendingDestroys.Add(obj);
            }
        }

        private static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();

                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>
        /// A destroyed component or object gets OnDisable when it was active, but OnDestroy is
        /// never sent, unlike Unity, which sends OnDestroy to each behaviour that was awoken. Scene
        /// unloads in LoadScene go through here too, so they also skip OnDestroy.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj))
            {
                return;
            }

            if (obj is GameObject gameObject)
            {
                List<GameObject> subtree = new List<GameObject>();
                CollectObjects(gameObject, subtree, false);

                foreach (GameObject member in subtree)
                {
                    bool wasActive = member.activeInHierarchy;

                    foreach (Component component in member.components.ToArray())
                    {
                        if (wasActive && !component.destroyed)
                        {
                            Disable(component);
                        }
                    }
                }

                if (hoverTarget != null && subtree.Contains(hoverTarget))
                {
                    hoverTarget = null;
                }

                Detach(gameObject);

                foreach (GameObject member in subtree)
                {
                    foreach (Component component in member.components)
                    {
                        RemoveComponent(component);
                    }

                    member.destroyed = true;
                }
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                {
                    // Destroying a Transform is silently ignored here, whereas Unity refuses it
                    // and logs an error.
                    return;
                }

                if (component.owner.activeInHierarchy)
                {
                    Disable(component);
                }

                RemoveComponent(component);
                component.owner.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        // Coroutines need no stopping here: an inactive object has none, an active one got Disable.
        private static void RemoveComponent(Component component)
        {
            component.destroyed = true;
            liveComponents.Remove(component);
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // A null routine, or an owner that is destroyed or inactive in hierarchy, returns null
            // silently here, whereas Unity logs an error when a coroutine is started on an
            // inactive object.
            if (routine == null || owner.destroyed || !owner.owner.activeInHierarchy)
            {
                return null;
            }

            Coroutine coroutine = new Coroutine();
            coroutine.owner = owner;
            coroutine.routine = routine;
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static bool IsReady(Coroutine coroutine)
        {
            return !coroutine.done && frame >= coroutine.resumeFrame && HasReached(coroutine.resumeTime);
        }

        // Runs the coroutine to its next yield: null resumes next frame, a wait after that much time.
        private static void Step(Coroutine coroutine)
        {
            // The routine runs right away up to its first yield, as in Unity. Any yielded value
            // other than the two wait types, including a nested IEnumerator, a Coroutine or
            // WaitUntil, only delays the routine by one frame, unlike Unity, which waits for the
            // nested routine to finish or the condition to hold. WaitForSecondsRealtime counts the
            // same simulated time as WaitForSeconds.
            if (!coroutine.routine.MoveNext())
            {
                coroutine.done = true;
                return;
            }

            object yielded = coroutine.routine.Current;
            coroutine.resumeFrame = frame + 1;
            coroutine.resumeTime = double.MinValue;

            if (yielded is WaitForSeconds wait)
            {
                coroutine.resumeTime = now + wait.seconds;
            }
            else if (yielded is WaitForSecondsRealtime realtimeWait)
            {
                coroutine.resumeTime = now + realtimeWait.seconds;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// The load happens at the end of the current frame (an unknown name logs an error).
        public static void LoadScene(string sceneName) => EnginePlayer.RequestSceneLoad(sceneName);
    }
}
