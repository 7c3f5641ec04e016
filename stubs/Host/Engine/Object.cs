/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * Transform, MonoBehaviour, ScriptableObject and the RuntimeInitializeOnLoadMethod attribute),
 * headless. A destroyed object compares equal to null, Destroy takes effect at the end of the
 * frame, AddComponent runs the component's Awake at once and leaves Start to EngineLoop's next
 * frame. There are no scenes: every GameObject lives until it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>How an object is kept out of the hierarchy and out of saves; recorded only.</summary>
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    /// <summary>The base of every engine object: a name, hide flags, and Unity's null semantics
    /// (an object that has been destroyed compares equal to null).</summary>
    public class Object
    {
        /// <summary>Set at the end of the frame in which Destroy was called.</summary>
        internal bool destroyed;

        /// <summary>The object's name.</summary>
        public string name { get; set; }

        /// <summary>Hide flags; nothing is shown or saved here, so they are only kept.</summary>
        public HideFlags hideFlags { get; set; }

        /// <summary>True when <paramref name="o"/> is a live object.</summary>
        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        /// <summary>Unity's equality: a destroyed object equals null.</summary>
        public static bool operator ==(Object x, Object y)
        {
            if ((object)x == null || (object)y == null) return !Alive(x) && !Alive(y);
            return ReferenceEquals(x, y);
        }

        /// <summary>Unity's inequality: a destroyed object equals null.</summary>
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>Reference equality, with a destroyed object equal to null.</summary>
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        /// <summary>The reference's hash.</summary>
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroys the object at the end of the current frame; a GameObject takes its
        /// components with it, and a component leaves its GameObject.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.DestroyLater(obj);
        }

        /// <summary>Marks the object destroyed now (EngineLoop calls it at the end of the frame).</summary>
        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>Keeps the object across scene loads; there are no scenes, so every object is kept.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>The first live GameObject or component of type T, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
            {
                if (go is T found) return found;
                foreach (var component in go.components)
                    if (component is T match && Alive(match)) return match;
            }
            return null;
        }

        /// <summary>A copy of <paramref name="original"/>, a new live object of its own.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }
    }

    /// <summary>An object in the (scene-less) world that carries components.</summary>
    public class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();

        /// <summary>The components, the Transform first.</summary>
        internal readonly List<Component> components = new List<Component>();

        /// <summary>Makes a GameObject with a Transform.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
            Live.Add(this);
        }

        /// <summary>The GameObject's transform.</summary>
        public Transform transform { get; }

        /// <summary>Adds a component; a MonoBehaviour's Awake runs before this returns and its
        /// Start on the next frame.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Added(behaviour);
            return component;
        }

        /// <summary>Destroys the GameObject with its components.</summary>
        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (var component in components) component.destroyed = true;
            Live.Remove(this);
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>The Transform of the GameObject.</summary>
        public Transform transform => gameObject.transform;

        /// <summary>Destroys the component and takes it off its GameObject.</summary>
        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject?.components.Remove(this);
        }
    }

    /// <summary>A GameObject's place in the hierarchy (positions are not kept: nothing is drawn).</summary>
    public class Transform : Component
    {
        /// <summary>The parent transform, or null.</summary>
        internal Transform parent;

        /// <summary>Sets the parent transform.</summary>
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    /// <summary>A scripted component: Awake (found by name) runs inside AddComponent, Start
    /// (a coroutine when it returns IEnumerator) on the next frame, OnApplicationQuit before the
    /// process ends.</summary>
    public class MonoBehaviour : Component
    {
        /// <summary>Calls the parameterless method of this name declared on the behaviour's
        /// class or a base class, if any, and returns what it returned.</summary>
        internal object CallMessage(string method)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                           null, Type.EmptyTypes, null);
                if (found != null)
                {
                    try { return found.Invoke(this, null); }
                    catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                }
            }
            return null;
        }
    }

    /// <summary>A data object that is not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Creates an instance of T.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    /// <summary>When a RuntimeInitializeOnLoadMethod runs; there is no scene, so AfterSceneLoad
    /// means during EngineLoop.Boot.</summary>
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0
    }

    /// <summary>Marks a static method the engine calls at start (EngineLoop.Boot).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>Marks the method, to run at the given point of start-up.</summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;

        /// <summary>When the method runs.</summary>
        public RuntimeInitializeLoadType loadType { get; }
    }
}
