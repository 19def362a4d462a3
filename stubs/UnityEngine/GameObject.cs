// Stand-in for Unity's UnityEngine.GameObject: holds its Transform and components; AddComponent
// runs the new component's Awake at once.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            EngineStandIn.Register(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineStandIn.Register(behaviour);
                behaviour.Awaken();
            }
            return component;
        }

        /// <summary>
        /// Runs at once, not at the end of the frame as in Unity, and marks the object destroyed
        /// before its components' OnDestroy runs.
        /// </summary>
        internal override void DestroyNow()
        {
            destroyed = true;
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyNow();
            }
            transform.SetParent(null);
            EngineStandIn.Unregister(this);
        }
    }
}
