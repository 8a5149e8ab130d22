// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the life cycle messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
        }
        internal void MarkDestroyed() { destroyed = true; }
        // Called on a copy made by Instantiate once its references point at the copies: state held in plain objects is copied here.
        internal virtual void AfterClone() { }

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public bool CompareTag(string tag) { return owner.tag == tag; }

        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
        public void GetComponents<T>(List<T> results) { owner.GetComponents(results); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { owner.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
        public T[] GetComponentsInParent<T>() { return owner.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return owner.GetComponentsInParent<T>(includeInactive); }
        public void SendMessage(string methodName) { owner.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.SyncActivation(false);
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) Messages.Send(this, "OnDestroy", null); }
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awoken, started, isEnabledNow;

        public bool enabled
        {
            get { return enabledSelf; }
            set { if (enabledSelf == value) return; enabledSelf = value; if (gameObject != null) SyncActivation(gameObject.activeInHierarchy); }
        }
        public bool isActiveAndEnabled { get { return enabledSelf && gameObject != null && gameObject.activeInHierarchy && !destroyed; } }

        internal void SyncActivation(bool objectActive)
        {
            if (objectActive && !awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake", null);
                if (destroyed) return;
            }
            bool shouldBeEnabled = objectActive && enabledSelf && awoken && !destroyed;
            if (shouldBeEnabled == isEnabledNow) return;
            isEnabledNow = shouldBeEnabled;
            Messages.Send(this, shouldBeEnabled ? "OnEnable" : "OnDisable", null);
            // Any drop out of the enabled state stops coroutines here, including enabled set to
            // false. In Unity, disabling a MonoBehaviour leaves its coroutines running; only
            // deactivating the GameObject or destroying the behaviour stops them.
            if (!shouldBeEnabled && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        private readonly Dictionary<string, float> invokes = new Dictionary<string, float>();

        public bool useGUILayout { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.Where(c => c.Routine == routine).ToArray()) StopCoroutine(c);
        }
        /// <summary>
        /// Has an empty body in this stub, so nothing stops. Unity's StopCoroutine(string) stops
        /// the coroutines that StartCoroutine(string) started with that method name.
        /// </summary>
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Stop();
            coroutines.Clear();
        }

        /// <summary>
        /// Invokes run as ordinary coroutines here, so StopAllCoroutines and disabling the
        /// behaviour also cancel them. Unity's StopAllCoroutines leaves pending invokes alone.
        /// </summary>
        public void Invoke(string methodName, float time) { StartCoroutine(InvokeLater(methodName, time, -1f)); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { StartCoroutine(InvokeLater(methodName, time, repeatRate)); }
        /// <summary>
        /// Stops every coroutine of this behaviour, not only the invokes. Unity's CancelInvoke
        /// cancels invokes only and leaves coroutines running.
        /// </summary>
        public void CancelInvoke() { invokes.Clear(); StopAllCoroutines(); }
        public bool IsInvoking(string methodName) { return invokes.ContainsKey(methodName); }
        private IEnumerator InvokeLater(string methodName, float time, float repeat)
        {
            invokes[methodName] = time;
            yield return new WaitForSeconds(time);
            do
            {
                Messages.Send(this, methodName, null);
                if (repeat < 0f) break;
                yield return new WaitForSeconds(repeat);
            } while (true);
            invokes.Remove(methodName);
        }

        public static void print(object message) { Debug.Log(message); }
    }

    // Finds and calls Unity's message methods (Awake, Update, ...) of any visibility.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            cache[(type, name)] = m;
            return m;
        }

        public static void Send(Component c, string name, object arg)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(c, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (result is IEnumerator e && c is MonoBehaviour mb && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }
}
