// Stand-in for the Unity engine (namespace UnityEngine), which cannot be had here: only the members that the
// project's scripts call, plus what a host needs to run frames. Objects live in one list; a frame calls Update
// on each component whose GameObject is active, as the engine's player loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();

        public string name { get; set; }

        internal static void Add(GameObject gameObject)
        {
            lock (live) live.Add(gameObject);
        }

        internal static Component[] LiveComponents()
        {
            lock (live) return live.SelectMany(gameObject => gameObject.components).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return LiveComponents().OfType<T>().FirstOrDefault();
        }

        // There are no scenes to load here, so every object outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object target)
        {
            lock (live)
            {
                if (target is GameObject gameObject)
                {
                    live.Remove(gameObject);
                    gameObject.transform.SetParent(null, false);
                }
                if (target is Component component) component.gameObject.components.Remove(component);
            }
        }

        // Calls the message method by name, whatever its access, as the engine does: the most derived one.
        internal static void SendMessage(Component component, string method)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = null)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            lock (live) components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            lock (live) return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        public bool isActiveAndEnabled => gameObject.activeSelf;
    }

    public class ScriptableObject : Object { }

    // Translation only: position is in world space, and parenting does not move it.
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return this.position + position;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return position - this.position;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;

        // Normals are for the renderer, which is not here.
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // The engine's log is not the screen: it goes to the trace listeners.
    public static class Debug
    {
        public static void Log(object message) => System.Diagnostics.Trace.WriteLine(message);
        public static void LogWarning(object message) => System.Diagnostics.Trace.WriteLine(message);
    }

    public static class Application
    {
        // For the host: set by Quit, ends its frame loop.
        public static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            QuitRequested = true;
        }

        // For the host: one frame. As in the engine, an exception in a script's Update goes to the log and the
        // frame goes on.
        public static void RunFrame()
        {
            foreach (var component in Object.LiveComponents())
            {
                try
                {
                    if (component.gameObject.activeSelf) Object.SendMessage(component, "Update");
                }
                catch (TargetInvocationException e)
                {
                    Debug.Log(e.InnerException);
                }
            }
        }
    }

    public enum TouchScreenKeyboardType { NumberPad }

    // The device's system keyboard: the host types into the open one and closes it as Done.
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done }

        private static TouchScreenKeyboard open;

        public static bool visible { get; private set; }
        public string text { get; set; }
        public Status status { get; private set; }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert)
        {
            open = new TouchScreenKeyboard { text = text, status = Status.Visible };
            visible = true;
            return open;
        }

        // For the host: what a person types, then Done.
        public static void TypeAndClose(string typed)
        {
            open.text = typed;
            open.status = Status.Done;
            visible = false;
            open = null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }
}
