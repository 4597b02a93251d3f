using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using FlowViewExample;
using LanroRen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowViewTests
{
    /// <summary>Each test starts the example's window afresh: the host, its project and the Flow View.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly MainForm Form;
        protected readonly SampleProject Project;
        protected readonly hkFlowView View;

        protected HostTest()
        {
            hkDataStore.Reset();
            Form = new MainForm();
            Project = Form.Project;
            View = Form.FlowView;
            Form.Show();
            Application.DoEvents();
        }

        readonly System.Collections.Generic.List<Timer> m_timers = new System.Collections.Generic.List<Timer>();

        public void Dispose()
        {
            foreach (Timer t in m_timers) t.Dispose();
            Form.Dispose();
        }

        protected static object Send(string message, object parm1 = null, object parm2 = null, object parm3 = null)
        {
            return hkMessagePump.Send(null, message, parm1, parm2, parm3);
        }

        protected static hkBaseNode Root() { return (hkBaseNode)Send("GetCurrentFVRoot"); }

        /// <summary>The shallowest tree node, in the asset tree or a given subtree, with the text.</summary>
        protected AssetViewerTreeNode Node(string text, TreeNodeCollection nodes = null)
        {
            System.Collections.Generic.Queue<TreeNodeCollection> queue = new System.Collections.Generic.Queue<TreeNodeCollection>();
            queue.Enqueue(nodes ?? Form.AssetViewer.TreeViewCharacters.Nodes);
            while (queue.Count > 0)
                foreach (AssetViewerTreeNode n in queue.Dequeue())
                {
                    if (n.Text == text) return n;
                    queue.Enqueue(n.Nodes);
                }
            return null;
        }

        /// <summary>Where the Flow View laid the node out.</summary>
        protected static PointF Pos(TreeNode n) { return (PointF)n.Tag.GetType().GetField("step").GetValue(n.Tag); }

        /// <summary>Selects the node as a click in the asset tree does.</summary>
        protected void SelectInHost(AssetViewerTreeNode node)
        {
            hkUndoSystem.BeginGroup("Select");
            hkDataStore.Selection.Clear();
            Form.AssetViewer.Selection_AddRef(node.RefMaker == null ? null : node.RefMaker.QuickDeref(0), node);
            hkUndoSystem.EndGroup("Select");
        }

        protected static bool Key(Keys key) { return Send("KeyDown", new KeyEventArgs(key)) is bool; }

        /// <summary>Answers the next modal dialog once it is open.</summary>
        protected void WhenDialogOpens(Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 50 };
            m_timers.Add(timer);
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal)
                    {
                        timer.Stop();
                        answer(f);
                        return;
                    }
            };
            timer.Start();
        }

        /// <summary>The Flow View's node for the object, in any of its trees.</summary>
        protected AssetViewerTreeNode FlowNode(hkBaseNode obj)
        {
            foreach (System.Collections.Generic.List<AssetViewerTreeNode> list in (hkList<System.Collections.Generic.List<AssetViewerTreeNode>>)Field(View, "m_flatListCache"))
                foreach (AssetViewerTreeNode n in list)
                    if (n.RefMaker != null && n.RefMaker.QuickDeref(0) == obj) return n;
            return null;
        }

        /// <summary>
        /// Where on screen a point of a horizontal tile is: its middle, or a layout distance from
        /// its near end (from its far end when negative), halfway down.
        /// </summary>
        protected Point ScreenPoint(AssetViewerTreeNode n, float? along = null)
        {
            object info = n.Tag;
            float length = (float)info.GetType().GetField("NodeLength").GetValue(info);
            PointF p = Pos(n);
            float x = along == null ? length / 2 : along < 0 ? length + along.Value : along.Value;
            object[] args = { p.X + x, p.Y + (int)Field(View, "m_nodeHeight") / 2f, 0f, 0f };
            Call(View, "TransformPointToScreen", args);
            return new Point((int)Math.Round((float)args[2]), (int)Math.Round((float)args[3]));
        }

        protected void Mouse(string what, Point at, MouseButtons button = MouseButtons.Left, int clicks = 1, int delta = 0)
        {
            Call(View, "OnMouse" + what, new MouseEventArgs(button, clicks, at.X, at.Y, delta));
        }

        /// <summary>Holds modifier keys down, as the X keyboard records them, until disposed.</summary>
        protected static IDisposable Hold(Keys modifiers)
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            byte[] table = (byte[])Field(keyboard, "key_state_table");
            int[] keys = { (modifiers & Keys.Shift) != 0 ? 0x10 : 0, (modifiers & Keys.Control) != 0 ? 0x11 : 0, (modifiers & Keys.Alt) != 0 ? 0x12 : 0 };
            foreach (int k in keys) if (k != 0) table[k] |= 0x80;
            return new Release(() => { foreach (int k in keys) if (k != 0) table[k] &= 0x7f; });
        }

        class Release : IDisposable
        {
            readonly Action m_action;
            public Release(Action action) { m_action = action; }
            public void Dispose() { m_action(); }
        }

        protected System.Collections.Generic.List<AssetViewerTreeNode> ViewSelection()
        {
            return (System.Collections.Generic.List<AssetViewerTreeNode>)Field(View, "m_selectedNodes");
        }

        protected static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        }

        /// <summary>Presses and releases a mouse button on the Flow View.</summary>
        protected void Click(Point at, MouseButtons button = MouseButtons.Left)
        {
            Mouse("Down", at, button);
            Mouse("Up", at, button);
        }

        /// <summary>
        /// Once the Flow View's menu (a field) is showing, notes its items' texts, picks one and
        /// closes it, as a click on the item does.
        /// </summary>
        protected System.Collections.Generic.List<string> WhenMenuShows(string menuField, int item)
        {
            System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>();
            Menu menu = (Menu)Field(View, menuField);
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(300);
                if (!View.IsDisposed) View.BeginInvoke((Action)(() =>
                {
                    foreach (MenuItem i in menu.MenuItems) texts.Add(i.Text);
                    menu.MenuItems[item].PerformClick();
                    object tracker = typeof(Menu).GetField("tracker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
                    tracker.GetType().GetMethod("Deactivate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(tracker, null);
                }));
            }).Start();
            return texts;
        }

        /// <summary>Opens the view again with every node expanded.</summary>
        protected void OpenExpanded()
        {
            hkDataStore.Config.SetValue("FlowView.ExpandAllOnOpen", true);
            Send("ConfigLoaded");
            Assert.True(Key(Keys.F));
        }

        /// <summary>Drags from the child's drag handle onto the parent.</summary>
        protected void Wire(AssetViewerTreeNode child, AssetViewerTreeNode parent)
        {
            Point from = ScreenPoint(child, 1), to = ScreenPoint(parent);
            Mouse("Down", from);
            Mouse("Move", new Point(from.X + 8, from.Y + 8));
            Mouse("Move", to);
            Mouse("Up", to);
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        protected static float Zoom(hkFlowView view) { return (float)Field(view, "m_zoom"); }

        protected static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);
        }
    }
}
