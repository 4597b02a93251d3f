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

        public void Dispose() { Form.Dispose(); }

        protected static object Send(string message, object parm1 = null, object parm2 = null, object parm3 = null)
        {
            return hkMessagePump.Send(null, message, parm1, parm2, parm3);
        }

        protected static hkBaseNode Root() { return (hkBaseNode)Send("GetCurrentFVRoot"); }

        /// <summary>The first tree node, in the asset tree or a given subtree, with the text.</summary>
        protected AssetViewerTreeNode Node(string text, TreeNodeCollection nodes = null)
        {
            foreach (AssetViewerTreeNode n in nodes ?? Form.AssetViewer.TreeViewCharacters.Nodes)
            {
                if (n.Text == text) return n;
                AssetViewerTreeNode found = Node(text, n.Nodes);
                if (found != null) return found;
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
        protected static void WhenDialogOpens(Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 50 };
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

        /// <summary>Where on screen a point of the node's tile is, given as fractions of its size.</summary>
        protected Point ScreenPoint(AssetViewerTreeNode n, float fx = 0.5f, float fy = 0.5f)
        {
            object info = n.Tag;
            float length = (float)info.GetType().GetField("NodeLength").GetValue(info);
            PointF p = Pos(n);
            object[] args = { p.X + length * fx, p.Y + (int)Field(View, "m_nodeHeight") * fy, 0f, 0f };
            Call(View, "TransformPointToScreen", args);
            return new Point((int)(float)args[2], (int)(float)args[3]);
        }

        /// <summary>Presses and releases a mouse button on the Flow View.</summary>
        protected void Click(Point at, MouseButtons button = MouseButtons.Left)
        {
            Call(View, "OnMouseDown", new MouseEventArgs(button, 1, at.X, at.Y, 0));
            Call(View, "OnMouseUp", new MouseEventArgs(button, 1, at.X, at.Y, 0));
        }

        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        protected static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);
        }
    }
}
