// Stand-in for Unity's scene objects (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// Transform, Debug). Unity can't be had here: the scene is a plain list of GameObjects.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the scene holds.
    /// </summary>
    public class Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();

        /// <summary>
        /// The name of the object.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Every component of type T of every GameObject in the scene.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return scene.SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Takes a GameObject out of the scene.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            scene.Remove(obj as GameObject);
        }
    }

    /// <summary>
    /// An object of the scene that holds components.
    /// </summary>
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Makes a GameObject with a Transform and puts it into the scene.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        /// <summary>
        /// The layer the object is on.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// The Transform of the object.
        /// </summary>
        public Transform transform { get; }

        /// <summary>
        /// Adds a new component of type T.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// The first component of type T, or null.
        /// </summary>
        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Gets the first component of type T; false when there is none.
        /// </summary>
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// The components of type T of this object and of its children's children.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        /// <summary>
        /// Calls the method of that name, public or not, on each MonoBehaviour of the object that has it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
                method?.Invoke(behaviour, null);
            }
        }
    }

    /// <summary>
    /// A part of a GameObject.
    /// </summary>
    public class Component : Object
    {
        /// <summary>
        /// The GameObject this component is attached to.
        /// </summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// The Transform of the GameObject.
        /// </summary>
        public Transform transform => gameObject.transform;

        /// <summary>
        /// The first component of type T of the GameObject, or null.
        /// </summary>
        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// Gets the first component of type T of the GameObject; false when there is none.
        /// </summary>
        public bool TryGetComponent<T>(out T component)
        {
            return gameObject.TryGetComponent(out component);
        }

        /// <summary>
        /// The first component of type T of the GameObject or of its children, itself first.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>().FirstOrDefault();
        }
    }

    /// <summary>
    /// Base of the scripts.
    /// </summary>
    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Logs a message to the console.
        /// </summary>
        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    /// <summary>
    /// The place of a GameObject and its links to parent and children. The stand-in has no rotation or scale.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        /// <summary>
        /// The position in the world.
        /// </summary>
        public Vector3 position { get; set; }

        /// <summary>
        /// Makes this Transform a child of the given one.
        /// </summary>
        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Turns a local point into a world point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            return this.position + position;
        }
    }

    /// <summary>
    /// Logging to the console.
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// Writes a line to the console.
        /// </summary>
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }
}
