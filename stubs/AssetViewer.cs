// Plain stand-in for the host program: its asset viewer, a tree of the project's characters built
// from the object model, and the tree nodes the Flow View reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanroRen
{
    /// <summary>
    /// Shows the project's characters in a WinForms tree: AddCharacter builds a node per object
    /// through BuildItem, and Fill and Reconcile bring each node's children in line with
    /// ChildItems, reusing nodes whose object or group name still matches and inserting the rest in
    /// order. Every node built for an object is recorded in m_shown, so when
    /// hkRefMakerBase.AnySlotChanged or hkDataStore.ObjectDeleted passes an object, OnSlotChanged
    /// refreshes each of its nodes and raises CharactersTreeDirtyEvent. Selection lives in
    /// hkDataStore.Selection.TreeNodes rather than in the tree: hkTreeView.SelectedNode gives null
    /// once that list drops the node, and setting it raises the Selecting flag so OnAfterSelect
    /// ignores the tree's own echo. Selections not made by code go through a "Select" undo group
    /// and a SelectionChange message, while expanding and collapsing reach listeners only when done
    /// by the user or from the context menu.
    /// </summary>
    public class AssetViewerTreeNode : TreeNode
    {
        public hkRefMaker<hkBaseNode> RefMaker;
        public hkClassEnum classType;
        public hkTreeView avTv;

        public AssetViewerTreeNode(hkIRefFileItem item)
        {
            if (item != null) Text = item.Name;
        }

        public new AssetViewerTreeNode Parent { get { return base.Parent as AssetViewerTreeNode; } }

        public bool Selected { get { return hkDataStore.Selection.TreeNodes.Contains(this); } }

        public bool ReferencedNode
        {
            get
            {
                hkTreeView tv = (TreeView as hkTreeView) ?? avTv;
                return tv != null && tv.ReferencedNodes.Contains(this);
            }
        }

        hkBaseNode Object { get { return RefMaker == null ? null : RefMaker.QuickDeref(0); } }

        AssetViewerTreeNode Climb(AssetViewerTreeNode from, hkClassEnum kind)
        {
            for (AssetViewerTreeNode n = from; n != null; n = n.Parent)
                if (n.classType == kind) return n;
            return null;
        }

        public AssetViewerTreeNode GetParentCharacter() { return Climb(this, hkClassEnum.Character); }

        /// <summary>The nearest behaviour, this node included.</summary>
        public AssetViewerTreeNode GetParentBehavior() { return Climb(this, hkClassEnum.BehaviorGraph); }

        /// <summary>A character's behaviour, or the behaviour a qualified state leads to.</summary>
        public AssetViewerTreeNode GetChildBehavior()
        {
            if (classType != hkClassEnum.Character && classType != (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_QualifiedState)
                return null;
            foreach (AssetViewerTreeNode n in Nodes)
                if (n.classType == hkClassEnum.BehaviorGraph) return n;
            return null;
        }

        public bool IsSelectable() { return Object != null; }

        public AssetViewerTreeNode GetSelectableParent()
        {
            for (AssetViewerTreeNode n = Parent; n != null; n = n.Parent)
                if (n.IsSelectable()) return n;
            return null;
        }

        public bool IsBelowBehavior() { return GetParentBehavior() != null; }

        public bool IsParentOf(AssetViewerTreeNode node)
        {
            for (AssetViewerTreeNode n = node == null ? null : node.Parent; n != null; n = n.Parent)
                if (n == this) return true;
            return false;
        }

        /// <summary>Generators and modifiers may be unwired from their parents.</summary>
        public bool CanDisconnect()
        {
            hkBaseNode o = Object;
            return (o is hkIGeneratorCLI || o is hkIModifierCLI) && o.ClassType != hkClassEnum.BehaviorGraph;
        }

        /// <summary>States, blends, modifier generators and custom nodes let their children go.</summary>
        public bool CanDisconnectChildren()
        {
            hkBaseNode o = Object;
            return o is hkState || o is hkBlend || o is hkModifierGenerator || o is hkICustomNode;
        }

        public string GetNodeTextWithoutDescription()
        {
            int i = Text.IndexOf(" (", StringComparison.Ordinal);
            return i < 0 ? Text : Text.Substring(0, i);
        }
    }

    public class hkTreeView : TreeView
    {
        AssetViewerTreeNode m_selected;
        internal bool Selecting;
        public readonly List<AssetViewerTreeNode> ReferencedNodes = new List<AssetViewerTreeNode>();

        public new AssetViewerTreeNode SelectedNode
        {
            // The program's selection decides: no node once the selection no longer holds it.
            get { return hkDataStore.Selection.TreeNodes.Contains(m_selected) ? m_selected : null; }
            set
            {
                m_selected = value;
                Selecting = true;
                try { base.SelectedNode = value != null && value.TreeView == this ? value : null; }
                finally { Selecting = false; }
            }
        }

        /// <summary>Every selected tree node.</summary>
        public List<TreeNode> SelectedNodes { get { return hkDataStore.Selection.TreeNodes; } }
    }

    public class hkAssetViewer : UserControl
    {
        public delegate bool BeforeDeleteDelegate(AssetViewerTreeNode node);

        public event BeforeDeleteDelegate BeforeDeleteEvent;
        public event EventHandler ExpandedOrCollapsedEvent;
        public event EventHandler ExpandedEvent;
        public event EventHandler ExpandAllEvent;
        public event EventHandler CollapsedEvent;
        public event EventHandler CharactersTreeDirtyEvent;

        public readonly hkTreeView TreeViewCharacters = new hkTreeView();
        public readonly ImageList imageListAll = new ImageList();
        readonly Dictionary<hkBaseNode, List<AssetViewerTreeNode>> m_shown = new Dictionary<hkBaseNode, List<AssetViewerTreeNode>>();

        public AssetViewerTreeNode FVSelectionNode { get; set; }
        public AssetViewerTreeNode RightClickNode { get; set; }
        public AssetViewerTreeNode LastClickNode { get; set; }

        public hkAssetViewer()
        {
            foreach (Array values in new Array[] { Enum.GetValues(typeof(hkClassEnum)), Enum.GetValues(typeof(CharacterToolsDllNative.hkClassEnum)) })
                foreach (object v in values)
                {
                    string key = ((hkClassEnum)Convert.ToInt32(v)).ToString();
                    if (!imageListAll.Images.ContainsKey(key)) imageListAll.Images.Add(key, new Bitmap(16, 16));
                }
            TreeViewCharacters.Dock = DockStyle.Fill;
            TreeViewCharacters.HideSelection = false;
            TreeViewCharacters.ImageList = imageListAll;
            TreeViewCharacters.AfterSelect += OnAfterSelect;
            TreeViewCharacters.ItemDrag += OnItemDrag;
            TreeViewCharacters.AfterExpand += delegate (object s, TreeViewEventArgs e) { OnExpandedOrCollapsed(e, ExpandedEvent); };
            TreeViewCharacters.AfterCollapse += delegate (object s, TreeViewEventArgs e) { OnExpandedOrCollapsed(e, CollapsedEvent); };
            Controls.Add(TreeViewCharacters);
            hkRefMakerBase.AnySlotChanged += OnSlotChanged;
            hkDataStore.ObjectDeleted += OnSlotChanged;
            // Once a step of the program leaves the selected node out of its selection, the tree shows none.
            hkMessagePump.AddReceiver(delegate (object sender, string message, object parm1, object parm2, object parm3)
            {
                if (message == "EndOuterUndo" && TreeViewCharacters.SelectedNode == null) TreeViewCharacters.SelectedNode = null;
                return null;
            });
            hkSelection.TreeNodesOf = obj =>
            {
                List<AssetViewerTreeNode> shown;
                m_shown.TryGetValue(obj, out shown);
                return (shown ?? new List<AssetViewerTreeNode>()).FindAll(n => n.TreeView == TreeViewCharacters).ConvertAll(n => (TreeNode)n);
            };
        }

        protected override void Dispose(bool disposing)
        {
            hkRefMakerBase.AnySlotChanged -= OnSlotChanged;
            hkDataStore.ObjectDeleted -= OnSlotChanged;
            base.Dispose(disposing);
        }

        /// <summary>The character of the selection, or the only character.</summary>
        public AssetViewerTreeNode CurrentCharacter
        {
            get
            {
                AssetViewerTreeNode sel = TreeViewCharacters.SelectedNode;
                if (sel != null && sel.TreeView == TreeViewCharacters) return sel.GetParentCharacter();
                return TreeViewCharacters.Nodes.Count == 1 ? (AssetViewerTreeNode)TreeViewCharacters.Nodes[0] : null;
            }
        }

        public TreeView GetCurrentTreeView() { return TreeViewCharacters; }

        /// <summary>Shows a character, opened, at the end of the tree.</summary>
        public AssetViewerTreeNode AddCharacter(hkCharacter character)
        {
            AssetViewerTreeNode node = new AssetViewerTreeNode(character);
            BuildItem(node, character, true);
            TreeViewCharacters.Nodes.Add(node);
            node.Expand();
            return node;
        }

        /// <summary>Fills the node from the item: its text, kind, image and, when recursive, children.</summary>
        public void BuildItem(AssetViewerTreeNode node, hkIRefFileItem item, bool recursive)
        {
            hkBaseNode obj = item as hkBaseNode;
            node.Text = item.Name;
            node.RefMaker = hkRefMaker<hkBaseNode>.Weak(obj);
            node.classType = KindOf(obj);
            node.ImageKey = node.SelectedImageKey = node.classType.ToString();
            List<AssetViewerTreeNode> list;
            if (!m_shown.TryGetValue(obj, out list)) m_shown[obj] = list = new List<AssetViewerTreeNode>();
            if (!list.Contains(node)) list.Add(node);
            if (recursive) Fill(node);
        }

        static hkClassEnum KindOf(hkBaseNode obj)
        {
            hkState state = obj as hkState;
            if (state != null && state.ChildNode.QuickDeref(0) is hkBehaviorGraph)
                return (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_QualifiedState;
            return obj.ClassType;
        }

        /// <summary>What the tree shows under an object: objects, and named groups of objects.</summary>
        static List<object> ChildItems(hkBaseNode obj)
        {
            List<object> items = new List<object>();
            hkCharacter character = obj as hkCharacter;
            hkBehaviorGraph graph = obj as hkBehaviorGraph;
            if (character != null)
            {
                items.AddRange(character.Behaviors.DerefAllToList().ToArray());
                items.Add(new Group("Animations", character.Animations.DerefAllToList().ConvertAll(a => (hkBaseNode)a)));
            }
            else if (graph != null)
            {
                items.Add(new Group("States", graph.States.DerefAllToList().ConvertAll(a => (hkBaseNode)a)));
                items.Add(new Group("Transitions", graph.Transitions.DerefAllToList().ConvertAll(a => (hkBaseNode)a)));
            }
            else if (obj is hkClip)
                items.Add(new Group("Clip Events", new List<hkBaseNode>()));
            else
                items.AddRange(obj.Children().ToArray());
            return items;
        }

        /// <summary>A tree node with no object of its own, such as "States".</summary>
        class Group
        {
            public readonly string Name;
            public readonly List<hkBaseNode> Items;
            public Group(string name, List<hkBaseNode> items) { Name = name; Items = items; }
        }

        /// <summary>Brings the node's children in line with its object, keeping the nodes that stay.</summary>
        void Fill(AssetViewerTreeNode node)
        {
            hkBaseNode obj = node.RefMaker == null ? null : node.RefMaker.QuickDeref(0);
            if (obj == null) return;
            Reconcile(node, ChildItems(obj));
        }

        void Reconcile(TreeNode node, List<object> items)
        {
            List<AssetViewerTreeNode> old = new List<AssetViewerTreeNode>();
            foreach (AssetViewerTreeNode n in node.Nodes) old.Add(n);
            List<AssetViewerTreeNode> result = new List<AssetViewerTreeNode>();
            foreach (object item in items)
            {
                hkBaseNode obj = item as hkBaseNode;
                AssetViewerTreeNode child = old.Find(n => obj != null ? n.RefMaker != null && n.RefMaker.QuickDeref(0) == obj
                                                                      : n.RefMaker == null && n.Text == ((Group)item).Name);
                if (child != null) old.Remove(child);
                else if (obj != null) BuildItem(child = new AssetViewerTreeNode(obj), obj, true);
                else child = new AssetViewerTreeNode(null) { Text = ((Group)item).Name, ImageKey = "None", SelectedImageKey = "None" };
                if (obj == null) Reconcile(child, ((Group)item).Items.ConvertAll(o => (object)o));
                result.Add(child);
            }
            foreach (AssetViewerTreeNode n in old)
            {
                node.Nodes.Remove(n);
                // A node that leaves the tree leaves the tree's selection too.
                hkDataStore.Selection.TreeNodes.RemoveAll(t => t == n || n.IsParentOf(t as AssetViewerTreeNode));
                if (TreeViewCharacters.SelectedNode == n || n.IsParentOf(TreeViewCharacters.SelectedNode)) TreeViewCharacters.SelectedNode = null;
            }
            for (int i = 0; i < result.Count; i++)
            {
                if (i < node.Nodes.Count && node.Nodes[i] == result[i]) continue;
                if (result[i].Parent != null) result[i].Remove();
                node.Nodes.Insert(i, result[i]);
            }
        }

        void OnSlotChanged(object owner)
        {
            hkBaseNode obj = owner as hkBaseNode;
            List<AssetViewerTreeNode> nodes;
            if (obj == null || !m_shown.TryGetValue(obj, out nodes)) return;
            foreach (AssetViewerTreeNode n in nodes.ToArray())
            {
                n.classType = KindOf(obj);
                Fill(n);
            }
            if (CharactersTreeDirtyEvent != null) CharactersTreeDirtyEvent(this, EventArgs.Empty);
        }

        /// <summary>Adds an object, with its tree node, to the program's selection.</summary>
        public void Selection_AddRef(hkBaseNode obj, AssetViewerTreeNode node)
        {
            hkDataStore.Selection.TreeNodes.Add(node);
            if (obj != null) hkDataStore.Selection.Selections.AddRef(obj.ParentNodes);
            TreeViewCharacters.SelectedNode = node;
        }

        void OnAfterSelect(object sender, TreeViewEventArgs e)
        {
            AssetViewerTreeNode node = e.Node as AssetViewerTreeNode;
            if (TreeViewCharacters.Selecting || node == null || e.Action == TreeViewAction.Unknown) return;
            hkUndoSystem.BeginGroup("Select");
            hkDataStore.Selection.Clear();
            Selection_AddRef(node.RefMaker == null ? null : node.RefMaker.QuickDeref(0), node);
            hkMessagePump.Send(this, "SelectionChange");
            hkUndoSystem.EndGroup("Select");
        }

        /// <summary>An animation dragged out of the tree carries its ref maker, which the Flow View takes.</summary>
        void OnItemDrag(object sender, ItemDragEventArgs e)
        {
            AssetViewerTreeNode node = e.Item as AssetViewerTreeNode;
            if (node != null && node.RefMaker != null && node.RefMaker.QuickDeref(0) is hkAnimation)
                TreeViewCharacters.DoDragDrop(node.RefMaker, DragDropEffects.Copy);
        }

        /// <summary>Only the user's own expanding and collapsing in the tree is reported.</summary>
        void OnExpandedOrCollapsed(TreeViewEventArgs e, EventHandler specific)
        {
            // Mono reports a click on the tree's plus as Unknown, like a call of Expand.
            bool byMouse = MouseButtons != MouseButtons.None && TreeViewCharacters.ClientRectangle.Contains(TreeViewCharacters.PointToClient(MousePosition));
            if (e.Action == TreeViewAction.Unknown && !byMouse) return;
            Report(e.Node as AssetViewerTreeNode, specific);
        }

        /// <summary>Tells the listeners of the user's own expanding or collapsing of the node.</summary>
        void Report(AssetViewerTreeNode node, EventHandler specific)
        {
            LastClickNode = node;
            if (specific != null) specific(this, EventArgs.Empty);
            if (ExpandedOrCollapsedEvent != null) ExpandedOrCollapsedEvent(this, EventArgs.Empty);
        }

        /// <summary>Deletes the node's object unless a BeforeDeleteEvent handler says no.</summary>
        public bool DeleteNode(AssetViewerTreeNode node)
        {
            if (BeforeDeleteEvent != null)
                foreach (BeforeDeleteDelegate d in BeforeDeleteEvent.GetInvocationList())
                    if (!d(node)) return false;
            hkBaseNode obj = node.RefMaker == null ? null : node.RefMaker.QuickDeref(0);
            if (obj == null) return false;
            hkUndoSystem.BeginGroup("Delete");
            hkDataStore.Selection.Clear();
            hkDataStore.DeleteObject(obj);
            hkUndoSystem.EndGroup("Delete");
            return true;
        }

        /// <summary>Gives the node the tree's context menu.</summary>
        public void treeView_OnBeforeContextMenu(AssetViewerTreeNode node)
        {
            node.ContextMenuStrip = Menu(new List<AssetViewerTreeNode> { node });
        }

        /// <summary>Gives the right-clicked node a context menu that acts on every selected node.</summary>
        public void DoSaveCtxt()
        {
            List<AssetViewerTreeNode> nodes = new List<AssetViewerTreeNode>();
            foreach (TreeNode n in TreeViewCharacters.SelectedNodes) nodes.Add((AssetViewerTreeNode)n);
            if (RightClickNode != null) RightClickNode.ContextMenuStrip = Menu(nodes);
        }

        ContextMenuStrip Menu(List<AssetViewerTreeNode> nodes)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Expand All", null, delegate { foreach (AssetViewerTreeNode n in nodes) { n.ExpandAll(); Report(n, ExpandAllEvent); } });
            menu.Items.Add("Collapse", null, delegate { foreach (AssetViewerTreeNode n in nodes) { n.Collapse(); Report(n, CollapsedEvent); } });
            menu.Items.Add("Delete", null, delegate { foreach (AssetViewerTreeNode n in nodes) DeleteNode(n); });
            return menu;
        }

        /// <summary>Writes the expansion of the nodes and their descendants, one character each.</summary>
        public void SaveTreeExpansionState(TreeNodeCollection nodes, ref string state)
        {
            foreach (TreeNode n in nodes)
            {
                state += n.IsExpanded ? "1" : "0";
                SaveTreeExpansionState(n.Nodes, ref state);
            }
        }

        public void LoadTreeExpansionState(TreeNodeCollection nodes, string state, ref int index)
        {
            foreach (TreeNode n in nodes)
            {
                if (index >= state.Length) return;
                if (state[index++] == '1') n.Expand(); else n.Collapse();
                LoadTreeExpansionState(n.Nodes, state, ref index);
            }
        }
    }
}
