// Plain stand-in for the host program: its reference system, undo system and message pump.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LanroRen
{
    /// <summary>Receives a ref maker's change messages.</summary>
    public interface hkIRefMessage
    {
        object OnRefMessage(object sender, hkRefMessage msg);
    }

    /// <summary>How many reference levels away an owner wants to hear of changes.</summary>
    public interface hkIMessageListeningDistance
    {
        int MessageListeningDistance { get; }
    }

    public class hkRefMessage
    {
        public string Message;
        public int Distance;
        public bool NotifyMakers = true;
        public object Parm1;
    }

    /// <summary>A single reference slot, as a custom node's parameter holds it.</summary>
    public interface hkIRefBase
    {
        object DerefObj(int i);
        void SetOwner(hkBaseNode owner);
        void AddRef(hkRefEntry target);
    }

    /// <summary>
    /// Something that can be referenced: its entry point lists the ref makers that reference it.
    /// </summary>
    public class hkRefObject
    {
        readonly hkRefEntry m_entry;
        public hkRefObject() { m_entry = new hkRefEntry(this); }
        /// <summary>The objects that reference this one.</summary>
        public hkRefEntry ParentNodes { get { return m_entry; } }
        public hkRefEntry RefEntryPoint { get { return m_entry; } }
    }

    /// <summary>The back references of one object: every ref maker that points at it.</summary>
    public class hkRefEntry
    {
        internal readonly hkRefObject Target;
        internal readonly List<hkRefMakerBase> Referrers = new List<hkRefMakerBase>();
        internal hkRefEntry(hkRefObject target) { Target = target; }

        public int RefCount { get { return Referrers.Count; } }
        /// <summary>The owner of the i-th referencing slot.</summary>
        public object DerefObj(int i) { return Referrers[i].Owner; }
        /// <summary>Drops the i-th parent's reference to this object.</summary>
        public void RemoveRefAt(int i) { Referrers[i].RemoveTarget(Target); }
        /// <summary>Detaches the object from all of its parents.</summary>
        public void ClearRefs()
        {
            while (Referrers.Count > 0) Referrers[Referrers.Count - 1].RemoveTarget(Target);
        }
    }

    public abstract class hkRefMakerBase
    {
        internal object Owner;
        internal readonly List<hkRefObject> Targets = new List<hkRefObject>();
        readonly bool m_counted;
        protected hkRefMakerBase(bool counted) { m_counted = counted; }

        /// <summary>Raised for every change of any slot, with the slot's owner.</summary>
        public static event Action<object> AnySlotChanged;

        public int RefCount { get { return Targets.Count; } }

        internal void Insert(int i, hkRefEntry e)
        {
            Targets.Insert(i, e.Target);
            if (m_counted) e.Referrers.Add(this);
            Changed("RefAdded");
        }

        internal void RemoveTarget(hkRefObject target)
        {
            int i = Targets.LastIndexOf(target);
            if (i >= 0) RemoveAt(i);
        }

        internal void RemoveAt(int i)
        {
            hkRefObject target = Targets[i];
            Targets.RemoveAt(i);
            if (m_counted)
            {
                target.ParentNodes.Referrers.Remove(this);
                global::AssetViewer.hkRefUtils.Released(target);
            }
            Changed("RefRemoved");
        }

        void Changed(string message)
        {
            hkRefObject owner = Owner as hkRefObject;
            if (owner != null)
            {
                // Makers that watch the owner hear of it at distance 1, their owners' watchers at 2.
                foreach (hkRefMakerBase watcher in owner.ParentNodes.Referrers.ToArray())
                {
                    watcher.Notify(message, 1, this);
                    hkRefObject next = watcher.Owner as hkRefObject;
                    if (next != null)
                        foreach (hkRefMakerBase far in next.ParentNodes.Referrers.ToArray())
                            far.Notify(message, 2, this);
                }
            }
            if (AnySlotChanged != null) AnySlotChanged(Owner);
        }

        void Notify(string message, int distance, hkRefMakerBase source)
        {
            hkIRefMessage listener = Owner as hkIRefMessage;
            if (listener == null) return;
            hkIMessageListeningDistance d = Owner as hkIMessageListeningDistance;
            if (distance > (d == null ? 1 : d.MessageListeningDistance)) return;
            listener.OnRefMessage(this, new hkRefMessage { Message = message, Distance = distance, Parm1 = source });
        }
    }

    /// <summary>An ordered list of references to objects of type T, owned by one object.</summary>
    public class hkRefMaker<T> : hkRefMakerBase, hkIRefBase where T : class
    {
        public hkRefMaker() : base(true) { }
        hkRefMaker(bool counted) : base(counted) { }

        /// <summary>A reference that does not count as a use, as the asset tree's nodes hold.</summary>
        public static hkRefMaker<T> Weak(hkRefObject target)
        {
            hkRefMaker<T> m = new hkRefMaker<T>(false);
            if (target != null) m.Insert(0, target.ParentNodes);
            return m;
        }

        public void SetOwner(object owner) { Owner = owner; }
        void hkIRefBase.SetOwner(hkBaseNode owner) { Owner = owner; }

        public void AddRef(hkRefEntry target) { Insert(Targets.Count, target); }

        /// <summary>Replaces slot i.</summary>
        public void SetRef(int i, hkRefEntry target)
        {
            RemoveAt(i);
            Insert(i, target);
        }

        public void RemoveRefAt(int i) { RemoveAt(i); }

        public void ClearRefs()
        {
            while (Targets.Count > 0) RemoveAt(Targets.Count - 1);
        }

        public T QuickDeref() { return QuickDeref(0); }
        public T QuickDeref(int i) { return i >= 0 && i < Targets.Count ? Targets[i] as T : null; }
        public object Deref(int i) { return QuickDeref(i); }
        public object DerefObj(int i) { return QuickDeref(i); }

        public List<T> DerefAllToList()
        {
            List<T> list = new List<T>();
            foreach (hkRefObject o in Targets) list.Add(o as T);
            return list;
        }
    }

    /// <summary>A list whose changes the host's undo system records.</summary>
    public class hkList<T> : IEnumerable<T>
    {
        readonly List<T> m_items = new List<T>();
        public int Count { get { return m_items.Count; } }
        public T this[int i] { get { return m_items[i]; } set { m_items[i] = value; } }
        public void Add(T item) { m_items.Add(item); }
        public void Insert(int index, T item) { m_items.Insert(index, item); }
        public int IndexOf(T item) { return m_items.IndexOf(item); }
        public bool Remove(T item) { return m_items.Remove(item); }
        public void Clear() { m_items.Clear(); }
        public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public static class hkUndoSystem
    {
        static int s_depth;
        static bool s_enabled = true;
        static bool s_ending;

        public static bool DoingUndo { get; private set; }

        /// <summary>Turns recording off and returns whether it was on.</summary>
        public static bool Disable()
        {
            bool was = s_enabled;
            s_enabled = false;
            return was;
        }

        public static void Enable() { s_enabled = true; }
        public static void Enable(bool enabled) { s_enabled = enabled; }

        public static void BeginGroup(string name) { s_depth++; }

        /// <summary>
        /// Ends a group; the outermost one tells the program with "EndOuterUndo". Groups that the
        /// receivers of that message make are part of the step that sent it, and send it no more.
        /// </summary>
        public static void EndGroup(string name)
        {
            if (s_depth == 0 || --s_depth > 0 || s_ending) return;
            s_ending = true;
            try { hkMessagePump.Send(null, "EndOuterUndo"); }
            finally { s_ending = false; }
        }

        internal static void Reset() { s_depth = 0; s_enabled = true; s_ending = false; DoingUndo = false; }
    }

    public delegate object hkMessageReceiver(object sender, string message, object parm1, object parm2, object parm3);

    /// <summary>Broadcasts the program's messages to every receiver.</summary>
    public static class hkMessagePump
    {
        static readonly List<hkMessageReceiver> s_receivers = new List<hkMessageReceiver>();

        public static void AddReceiver(hkMessageReceiver receiver) { s_receivers.Add(receiver); }

        public static object Send(object sender, string message) { return Send(sender, message, null, null, null); }
        public static object Send(object sender, string message, object parm1) { return Send(sender, message, parm1, null, null); }

        /// <summary>Every receiver hears the message; the first answer that is not null is returned.</summary>
        public static object Send(object sender, string message, object parm1, object parm2, object parm3)
        {
            object answer = null;
            foreach (hkMessageReceiver r in s_receivers.ToArray())
            {
                object a = r(sender, message, parm1, parm2, parm3);
                if (answer == null) answer = a;
            }
            return answer;
        }

        internal static void Reset() { s_receivers.Clear(); }
    }
}

namespace AssetViewer
{
    using LanroRen;

    /// <summary>While auto-deleting, an object that loses its last reference is deleted.</summary>
    public static class hkRefUtils
    {
        static int s_autoDeleting;
        public static void BeginAutoDeleting() { s_autoDeleting++; }
        public static void EndAutoDeleting() { if (s_autoDeleting > 0) s_autoDeleting--; }

        internal static void Released(hkRefObject target)
        {
            hkBaseNode node = target as hkBaseNode;
            if (s_autoDeleting > 0 && node != null && node.ParentNodes.RefCount == 0)
                hkDataStore.DeleteObject(node);
        }
    }
}
