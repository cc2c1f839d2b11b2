// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): a small scene tree of game
// objects and components, a frame loop that calls the Unity messages by name, coroutines, keys and
// time. Only what the plug-in and the game stand-in call; it renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, Escape, Return, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    /// <summary>Real seconds since the game started, set by the frame loop.</summary>
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>Keys the host pressed for the current frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static void Press(IEnumerable<KeyCode> keys) { foreach (var key in keys) Pressed.Add(key); }
    }

    public static class Application
    {
        internal static bool QuitRequested;
        /// <summary>Ends the game at the end of the current frame.</summary>
        public static void Quit() => QuitRequested = true;
    }

    /// <summary>
    /// The engine's frame loop, driven by the host: Update, coroutines and OnGUI once a frame, and
    /// OnApplicationQuit on every live behaviour when the game quits.
    /// </summary>
    public static class PlayerLoop
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> Coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        public static bool Ended { get; private set; }
        public static bool HasPendingCoroutines => Coroutines.Count > 0;

        public static void RunFrame()
        {
            if (Ended) return;
            Time.unscaledTime = Time.realtimeSinceStartup = (float)Clock.Elapsed.TotalSeconds;
            // Each frame sends only Update and then OnGUI once, whereas Unity also runs Start,
            // LateUpdate and other messages, and may call OnGUI several times a frame, once per
            // GUI event.
            foreach (var behaviour in LiveBehaviours().Where(b => b.isActiveAndEnabled)) SendMessage(behaviour, "Update");
            foreach (var routine in Coroutines.ToArray())
            {
                // Every routine advances one step per frame whatever it yielded, whereas Unity
                // honours yields such as WaitForSeconds. A routine here stops only when its object
                // is destroyed, while Unity also stops it when that object is deactivated.
                if (routine.Key.gameObject == null || !routine.Value.MoveNext()) Coroutines.Remove(routine);
            }
            foreach (var behaviour in LiveBehaviours().Where(b => b.isActiveAndEnabled)) SendMessage(behaviour, "OnGUI");
            Input.Pressed.Clear();
            if (!Application.QuitRequested) return;
            foreach (var behaviour in LiveBehaviours()) SendMessage(behaviour, "OnApplicationQuit");
            Ended = true;
        }

        static MonoBehaviour[] LiveBehaviours() => GameObject.All.ToArray().SelectMany(o => o.Components.OfType<MonoBehaviour>()).ToArray();

        internal static void SendMessage(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(behaviour.GetType().Name + "." + message + ": " + error.InnerException); }
        }
    }

    public class Object
    {
        public virtual string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only game objects can be cloned here, whereas Unity's Instantiate also clones a
            // component along with its object. Cloned behaviours get no Awake, unlike in Unity.
            var source = original as GameObject ?? throw new NotSupportedException("Only game objects are cloned.");
            var clone = source.Clone(parent);
            clone.name = source.name + "(Clone)";
            return (T)(Object)clone;
        }

        public static void Destroy(Object target)
        {
            // Destroys at once, while Unity waits until the end of the frame. Destroying a
            // Transform is silently ignored here, where Unity reports an error. Object has no
            // Unity-style null override, so only a component's gameObject turning null shows that
            // it was destroyed.
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component && !(component is Transform)) component.gameObject?.Components.Remove(component);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new RectTransform());
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag, whereas Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; a behaviour on an active object gets its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Only Awake is sent, whereas Unity also sends OnEnable and, before the first Update,
            // Start.
            if (component is MonoBehaviour behaviour && activeInHierarchy) PlayerLoop.SendMessage(behaviour, "Awake");
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => transform.GetComponentsInChildren<T>(includeInactive);

        void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        internal GameObject Clone(Transform parent)
        {
            var clone = new GameObject(name) { _activeSelf = _activeSelf };
            ((RectTransform)clone.transform).CopyLayout((RectTransform)transform);
            foreach (var component in Components.Skip(1)) clone.Attach(component.CloneComponent());
            clone.transform.SetParent(parent);
            foreach (var child in transform.Children.ToArray()) child.gameObject.Clone(clone.transform);
            return clone;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            All.Remove(this);
            foreach (var component in Components) component.gameObject = null;
        }

        /// <summary>Finds a live object by name, for the host.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        /// <summary>Every live object, parents before children, for the host.</summary>
        public static IEnumerable<GameObject> Scene() => All.Where(o => o.transform.parent == null).SelectMany(o => o.transform.Tree()).Select(t => t.gameObject);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null && (includeInactive || current.gameObject.activeInHierarchy)) return found;
            }
            return null;
        }

        internal virtual Component CloneComponent() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var current = this; current != null; current = current.parent) if (current == other) return true;
            return false;
        }

        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(Children.ToArray().SelectMany(c => c.Tree()));
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;

        internal void CopyLayout(RectTransform source)
        {
            anchorMin = source.anchorMin; anchorMax = source.anchorMax; pivot = source.pivot;
            anchoredPosition = source.anchoredPosition; sizeDelta = source.sizeDelta; localScale = source.localScale;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) PlayerLoop.Coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
            return new Coroutine();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var listener in _listeners.ToArray()) listener(); }
        internal UnityEvent Copy() { var copy = (UnityEvent)MemberwiseClone(); copy._listeners = new List<UnityAction>(_listeners); return copy; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public bool raycastTarget = true;
        public Color color;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CloneComponent()
        {
            var clone = (Button)base.CloneComponent();
            // Listeners added with AddListener are copied to the clone, whereas Unity's
            // Instantiate copies only listeners serialized on the event.
            clone.onClick = (ButtonClickedEvent)onClick.Copy();
            return clone;
        }
    }

    public class Toggle : Behaviour
    {
        public bool isOn;
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : Graphic
    {
        public string text = string.Empty;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSize = 24f;
        public Color32 outlineColor;
        public float outlineWidth;
        public Vector4 margin;
    }
}
