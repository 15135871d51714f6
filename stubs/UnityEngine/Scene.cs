// Stand-in for the Unity engine, which can't be had here: the scene's objects and components, and
// the frame loop that the host (example/ or a test) steps. Only what the game's scripts call.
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
        public string name;

        /// <summary>
        /// Copies the object with its children and components; references inside the copy point
        /// at the copy's own parts. The copy is a root of the scene.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, null, copies);
            Object Map(Object o) => o != null && copies.TryGetValue(o, out var c) ? c : o;
            foreach (var component in copies.Values.OfType<Component>().ToList())
                foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.GetValue(component) is Object[] array)
                    {
                        array = (Object[])array.Clone();
                        for (int i = 0; i < array.Length; i++)
                            array[i] = Map(array[i]);
                        field.SetValue(component, array);
                    }
                    else if (field.GetValue(component) is Object o)
                        field.SetValue(component, Map(o));
                }
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Skip(1))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (var child in original.transform.children)
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }

        /// <summary>Takes the object and its children out of the scene at the end of the frame that is t seconds away.</summary>
        public static void Destroy(GameObject obj, float t = 0f)
        {
            Engine.doomed.Add((Time.realtimeSinceStartup + t, obj));
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public int layer;

        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.Objects.Add(this);
        }

        /// <summary>As the engine's serializer does, public UnityEvent fields start empty, not null.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            foreach (var field in typeof(T).GetFields().Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(UnityEvent<>)))
                field.SetValue(component, Activator.CreateInstance(field.FieldType));
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 localPosition, localScale = new(1f, 1f, 1f);
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        // A child is placed by its parent's position; no script reads a scaled child in world space.
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Calls the script's method of that name, if it has one; what it throws is logged, as the engine does.</summary>
        internal void Call(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>Runs the routine to its first yield now, then one step a frame after Update.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Engine.coroutines.Add(routine);
        }
    }

    /// <summary>The host's side of the engine: it clears the scene, steps the frames and closes the game.</summary>
    public static class Engine
    {
        public static readonly List<GameObject> Objects = new();
        internal static readonly List<IEnumerator> coroutines = new();
        internal static readonly List<(float time, GameObject target)> doomed = new();

        public static void Clear()
        {
            Objects.Clear();
            coroutines.Clear();
            doomed.Clear();
        }

        /// <summary>
        /// One frame: Start once before a script's first Update, then Update, the coroutines and
        /// LateUpdate of the scripts on active objects.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var scripts = Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (var script in scripts.Where(s => !s.started))
            {
                script.started = true;
                script.Call("Start");
            }
            scripts.ForEach(s => s.Call("Update"));
            foreach (var routine in coroutines.ToList())
                if (!routine.MoveNext())
                    coroutines.Remove(routine);
            scripts.ForEach(s => s.Call("LateUpdate"));
            foreach (var doom in doomed.Where(d => d.time <= Time.realtimeSinceStartup).ToList())
            {
                doomed.Remove(doom);
                Remove(doom.target);
            }
            Input.EndFrame();
        }

        public static void Quit()
        {
            Objects.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList().ForEach(s => s.Call("OnApplicationQuit"));
        }

        static void Remove(GameObject obj)
        {
            Objects.Remove(obj);
            obj.transform.children.ForEach(c => Remove(c.gameObject));
        }
    }
}
