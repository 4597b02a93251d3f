// Plain stand-in for the host program: its data store (project files, selection, settings, log),
// its layout manager and its options form.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
    /// <summary>The viewport's mode; its Play button runs the simulation.</summary>
    public enum hkPlaybackControlModeEnum { CONTROL_STOPPED, CONTROL_PLAYBACK, CONTROL_SIMULATING, Play = CONTROL_SIMULATING }

    public static class hkDataStore
    {
        public static hkConfig Config { get; private set; }
        public static hkLog Log { get; private set; }
        public static hkSelection Selection { get; private set; }
        public static hkBehaviorRegistry Behaviors { get; private set; }
        public static hkPlaybackControlModeEnum ViewportState { get; set; }
        /// <summary>The project's files; the first is where new characters go.</summary>
        public static readonly List<hkRefFile> Files = new List<hkRefFile>();

        static hkDataStore() { Reset(); }

        /// <summary>Starts the program afresh: no project, no receivers, default settings.</summary>
        public static void Reset()
        {
            hkMessagePump.Reset();
            hkUndoSystem.Reset();
            hkLayoutManager.Reset();
            Files.Clear();
            Config = new hkConfig();
            Log = new hkLog();
            Selection = new hkSelection();
            Behaviors = new hkBehaviorRegistry();
            ViewportState = hkPlaybackControlModeEnum.CONTROL_STOPPED;
        }

        /// <summary>Puts a new object into the file.</summary>
        public static T Add<T>(hkRefFile file, T node) where T : hkBaseNode
        {
            node.ParentFile.File = file;
            file.Items.Add(node);
            return node;
        }

        /// <summary>Creates an object of a class kind; clip generators are the kind asked for.</summary>
        public static object CreateObject(hkClassEnum classType, hkRefFile file, int unused)
        {
            return classType == hkClassEnum.ClipGenerator ? CreateObject(typeof(hkClip), file, unused) : null;
        }

        /// <summary>Creates an object of the type, named after it, in the file.</summary>
        public static object CreateObject(Type type, hkRefFile file, int unused)
        {
            string name = type.Name.Substring(2);
            int n = 1;
            while (file.LooselyEnumItems(typeof(hkBaseNode), "").Exists(i => i.Name == name + n)) n++;
            return Add(file, (hkBaseNode)Activator.CreateInstance(type, name + n));
        }

        /// <summary>Adds a new state to the behaviour; x and y place it in the host's graph view.</summary>
        public static hkState CreateState(hkBehaviorGraph graph, int x, int y, bool select)
        {
            hkState state = Add(graph.ParentFile.QuickDeref(0), new hkState("State" + (graph.States.RefCount + 1)));
            graph.States.AddRef(state.ParentNodes);
            if (select)
            {
                Selection.Clear();
                Selection.Selections.AddRef(state.ParentNodes);
            }
            return state;
        }

        /// <summary>Raised with each object deleted from the project.</summary>
        internal static event Action<object> ObjectDeleted;

        /// <summary>
        /// Removes the object from the project: from its parents, its file, and its children. It reads
        /// "Unknown" from then on, as the Flow View takes a deleted object to read.
        /// </summary>
        public static void DeleteObject(hkBaseNode node)
        {
            node.Name = "Unknown";
            hkRefFile file = node.ParentFile.QuickDeref(0);
            if (file != null) file.Items.Remove(node);
            node.ParentFile.File = null;
            node.ParentNodes.ClearRefs();
            global::AssetViewer.hkRefUtils.BeginAutoDeleting();
            foreach (hkRefMakerBase slot in new List<hkRefMakerBase>(node.Slots()))
                while (slot.RefCount > 0) slot.RemoveAt(slot.RefCount - 1);
            global::AssetViewer.hkRefUtils.EndAutoDeleting();
            if (ObjectDeleted != null) ObjectDeleted(node);
        }

        /// <summary>Removes one use of the child under the parent; a child left unused is deleted.</summary>
        public static void RemoveThisUse(hkBaseNode child, hkBaseNode parent)
        {
            for (int i = child.ParentNodes.RefCount - 1; i >= 0; i--)
            {
                if (child.ParentNodes.DerefObj(i) == parent)
                {
                    child.ParentNodes.RemoveRefAt(i);
                    break;
                }
            }
            if (child.ParentNodes.RefCount == 0) DeleteObject(child);
        }

        public static void DoConfigForm(string page)
        {
            using (CommonDialog.hkOptionsForm form = new CommonDialog.hkOptionsForm(page))
                form.ShowDialog();
        }
    }

    /// <summary>Enumerates the behaviour graphs of every project file.</summary>
    public class hkBehaviorRegistry
    {
        public List<hkIRefFileItem> EnumItems(int fileIdx, Type type, string filter, int unused1, int unused2)
        {
            List<hkIRefFileItem> list = new List<hkIRefFileItem>();
            for (int i = 0; i < hkDataStore.Files.Count; i++)
                if (fileIdx < 0 || fileIdx == i) list.AddRange(hkDataStore.Files[i].LooselyEnumItems(type, filter));
            return list;
        }
    }

    public class hkLog
    {
        public readonly List<string> Messages = new List<string>();
        public event Action<string> MessageAdded;
        public void AddWarning(string text) { Add("Warning: " + text); }
        public void AddError(string text) { Add("Error: " + text); }
        void Add(string text)
        {
            Messages.Add(text);
            if (MessageAdded != null) MessageAdded(text);
        }
    }

    /// <summary>The program's selection: the selected objects, and the asset tree's nodes for them.</summary>
    public class hkSelection : hkRefObject
    {
        /// <summary>The selected objects; being selected is no use of an object.</summary>
        public readonly hkRefMaker<hkBaseNode> Selections = hkRefMaker<hkBaseNode>.Weak(null);
        internal readonly List<TreeNode> TreeNodes = new List<TreeNode>();

        public hkSelection() { Selections.SetOwner(this); }

        /// <summary>Lets a ref maker watch the selection.</summary>
        public hkRefEntry Connections { get { return ParentNodes; } }

        public void Clear()
        {
            TreeNodes.Clear();
            Selections.ClearRefs();
        }

        /// <summary>The asset tree's nodes that show an object; the asset viewer sets it.</summary>
        internal static Func<hkBaseNode, List<TreeNode>> TreeNodesOf;

        /// <summary>Selects the objects, and the asset tree's nodes that show them.</summary>
        public void SelectFromScratch(List<hkBaseNode> nodes, object unused)
        {
            Clear();
            foreach (hkBaseNode n in nodes)
            {
                if (n == null) continue;
                if (TreeNodesOf != null) TreeNodes.AddRange(TreeNodesOf(n));
                Selections.AddRef(n.ParentNodes);
            }
        }
    }

    public abstract class hkConfigAttrib { }
    public class hkExposeToUserAttrib : hkConfigAttrib { }
    public class hkMachineAttrib : hkConfigAttrib { }
    public class hkDescriptionAttrib : hkConfigAttrib
    {
        public readonly string Text;
        public hkDescriptionAttrib(string text) { Text = text; }
    }
    public class hkDefaultAttrib : hkConfigAttrib
    {
        public readonly object Value;
        public hkDefaultAttrib(bool value) { Value = value; }
        public hkDefaultAttrib(string value) { Value = value; }
    }
    public class hkEnumAttrib : hkConfigAttrib
    {
        public readonly string[] Names;
        public hkEnumAttrib(string[] names) { Names = names; }
    }

    /// <summary>The program's settings: registered keys with their attributes and values.</summary>
    public class hkConfig
    {
        readonly Dictionary<string, hkConfigAttrib[]> m_attribs = new Dictionary<string, hkConfigAttrib[]>();
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public hkConfig()
        {
            SetAttributes("General.ReverseZoomDirection", new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("Reverses the direction of mouse zooming."), new hkDefaultAttrib(false));
            SetAttributes("AutoRenameForm.PersistentlyRenameUsingAnims", new hkDefaultAttrib(true));
            SetAttributes("AutoRenameForm.RenameClipNodes", new hkDefaultAttrib(true));
        }

        /// <summary>Registers a key; its default becomes its value unless it has one.</summary>
        public void SetAttributes(string key, params hkConfigAttrib[] attribs)
        {
            m_attribs[key] = attribs;
            foreach (hkConfigAttrib a in attribs)
                if (a is hkDefaultAttrib && !m_values.ContainsKey(key)) m_values[key] = ((hkDefaultAttrib)a).Value;
        }

        public T GetAttribute<T>(string key) where T : hkConfigAttrib
        {
            hkConfigAttrib[] attribs;
            if (m_attribs.TryGetValue(key, out attribs))
                foreach (hkConfigAttrib a in attribs)
                    if (a is T) return (T)a;
            return null;
        }

        public IEnumerable<string> Keys { get { return m_attribs.Keys; } }

        public object GetValue(string key) { return this[key]; }

        public object GetValueAsEnum(string key, Type enumType) { return Enum.Parse(enumType, (string)GetValue(key)); }

        public void SetValue(string key, object value) { m_values[key] = value; }

        /// <summary>The key's value, or null when the key is unknown.</summary>
        public object this[string key]
        {
            get
            {
                object v;
                return m_values.TryGetValue(key, out v) ? v : null;
            }
        }
    }

    /// <summary>The program's window layout: one slot, "Graph View", holding the main view.</summary>
    public static class hkLayoutManager
    {
        static Control s_current;
        /// <summary>The panel that shows the slot's control; the host sets it.</summary>
        public static Control Slot;

        public static void Attach(Control c)
        {
            if (s_current != c)
            {
                s_current = c;
                if (Slot != null)
                {
                    Slot.Controls.Clear();
                    c.Dock = DockStyle.Fill;
                    Slot.Controls.Add(c);
                }
            }
            hkMessagePump.Send(null, "LayoutControlAttached", c);
        }

        public static Control FindControl(string name) { return name == "Graph View" ? s_current : null; }

        internal static void Reset() { s_current = null; }
    }
}

namespace CommonDialog
{
    using LanroRen;

    /// <summary>The options form: one page of the settings whose keys start with the page name.</summary>
    public class hkOptionsForm : Form
    {
        readonly Dictionary<string, Control> m_editors = new Dictionary<string, Control>();

        public hkOptionsForm(string page)
        {
            Text = page + " Options";
            Width = 460;
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            foreach (string key in hkDataStore.Config.Keys)
            {
                if (!key.StartsWith(page + ".") || hkDataStore.Config.GetAttribute<hkExposeToUserAttrib>(key) == null) continue;
                object value = hkDataStore.Config[key];
                hkEnumAttrib names = hkDataStore.Config.GetAttribute<hkEnumAttrib>(key);
                Control editor;
                if (names != null)
                {
                    ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                    box.Items.AddRange(names.Names);
                    box.SelectedItem = value;
                    editor = box;
                }
                else if (value is bool)
                    editor = new CheckBox { Checked = (bool)value };
                else
                    editor = new TextBox { Text = Convert.ToString(value), Width = 200 };
                editor.Name = key;
                m_editors[key] = editor;
                table.Controls.Add(new Label { Text = key.Substring(page.Length + 1), AutoSize = true });
                table.Controls.Add(editor);
            }
            Controls.Add(table);
            hkListForm.AddOkCancel(this);
            Height = 80 + 30 * m_editors.Count;
        }

        /// <summary>The editor of one setting, by key.</summary>
        public Control Editor(string key) { return m_editors[key]; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult != DialogResult.OK) return;
            foreach (KeyValuePair<string, Control> p in m_editors)
            {
                if (p.Value is ComboBox) hkDataStore.Config.SetValue(p.Key, ((ComboBox)p.Value).SelectedItem);
                else if (p.Value is CheckBox) hkDataStore.Config.SetValue(p.Key, ((CheckBox)p.Value).Checked);
                else hkDataStore.Config.SetValue(p.Key, p.Value.Text);
            }
            hkMessagePump.Send(this, "ConfigEdited");
        }
    }
}
