// Stand-in for Unity's UnityEngine.Component, Behaviour and Transform (parenting only).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        internal override void DestroyNow()
        {
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        internal Transform parent;

        /// <summary>
        /// Only moves this Transform between child lists, with no position to keep, unlike Unity,
        /// where SetParent keeps the world position by default.
        /// </summary>
        public void SetParent(Transform parent)
        {
            if (this.parent != null)
            {
                this.parent.children.Remove(this);
            }
            this.parent = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
        }
    }
}
