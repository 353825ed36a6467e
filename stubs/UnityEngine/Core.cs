// A stand-in for the Unity engine, not a rebuild of it: the objects of a scene, their components and their
// hierarchy, with only the members that src/ and example/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// A deep copy of the object and its children, left at the root. Listeners added at run time are not
        /// copied.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = original.Copy(null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.ActiveComponents<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal List<GameObject> children = new List<GameObject>();
        internal GameObject parent;

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, which the transform getter reads as the
            // first component; Unity gives a GameObject created in code a plain Transform.
            Add(new RectTransform());
            all.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (parent == null || parent.activeInHierarchy); }
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        /// <summary>
        /// Going inactive, itself or through a parent, sends OnDisable to the behaviours that were active.
        /// Awake and Start of an object that becomes active are sent by the player loop.
        /// </summary>
        public void SetActive(bool value)
        {
            var enabled = GetComponentsInChildren<MonoBehaviour>().Where(b => b.awake).ToList();
            // Activating sends nothing until the next frame, and this stub never sends OnEnable;
            // Unity sends Awake and OnEnable at once when an object becomes active.
            activeSelf = value;
            if (!value)
            {
                foreach (var behaviour in enabled)
                {
                    PlayerLoop.Send(behaviour, "OnDisable");
                }
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Calls the named method, public or not, on every behaviour of this object, as a page's SendMessage does.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            // A method that no behaviour has is skipped silently here, whereas Unity's SendMessage
            // logs an error when no receiver is found.
            foreach (var behaviour in components.OfType<MonoBehaviour>())
            {
                PlayerLoop.Send(behaviour, methodName, value);
            }
        }

        internal static IEnumerable<T> ActiveComponents<T>()
        {
            return all.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>());
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        IEnumerable<GameObject> Tree()
        {
            return new[] { this }.Concat(children.SelectMany(c => c.Tree()));
        }

        internal GameObject Copy(GameObject copyParent)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf, parent = copyParent };
            copyParent?.children.Add(copy);
            foreach (var component in components)
            {
                var clone = component is Transform ? copy.transform : copy.Add((Component)Activator.CreateInstance(component.GetType()));
                for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        field.SetValue(clone, value is UnityEventBase ? Activator.CreateInstance(value.GetType()) : value);
                    }
                }
            }
            foreach (var child in children)
            {
                child.Copy(copy);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awake;
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            PlayerLoop.Step(routine);
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }

        public Transform parent
        {
            get { return gameObject.parent?.transform; }
        }

        public void SetParent(Transform parent)
        {
            gameObject.parent?.children.Remove(gameObject);
            // A null parent throws here, whereas Unity's SetParent(null) moves the object to the
            // root.
            gameObject.parent = parent.gameObject;
            parent.gameObject.children.Add(gameObject);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            eulerAngles = rotation.eulerAngles;
        }

        /// <summary>
        /// Turns by the given degrees; the angles stay within 0 to 360 as the engine shows them.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            eulerAngles = new Vector3(Wrap(eulerAngles.x + xAngle), Wrap(eulerAngles.y + yAngle), Wrap(eulerAngles.z + zAngle));
        }

        static float Wrap(float angle)
        {
            return (angle % 360 + 360) % 360;
        }
    }

    public class RectTransform : Transform
    {
        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public Rect rect { get; private set; }

        /// <summary>
        /// Sets the width from a left or right edge, the height from a top or bottom one.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            // The inset is ignored and no position is set, whereas Unity places the rectangle at
            // that distance from the parent's edge.
            rect = edge == Edge.Left || edge == Edge.Right ? new Rect { width = size, height = rect.height } : new Rect { width = rect.width, height = size };
        }
    }

    public struct Rect
    {
        public float width;
        public float height;
    }

    public struct Vector2
    {
        public static readonly Vector2 zero = new Vector2();
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
        public Vector3 eulerAngles;
    }

    /// <summary>
    /// A blank texture: the stand-in draws nothing.
    /// </summary>
    public class Texture2D : Object
    {
        /// <summary>
        /// Width and height are ignored here, whereas Unity's texture keeps them.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }
    }
}
