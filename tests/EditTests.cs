/*
 * Drives the flow view through its context menus and keys, and answers any dialog it opens with a
 * prepared callback. The tests then check what the project's file, the added objects and the
 * view's root nodes hold. Add is the shared path for creating nodes. It moves the click point
 * down, right-clicks, picks a menu item by name and returns the last parentless root. Pick, Cancel
 * and Answer build the callbacks that close each kind of dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace FlowViewTests
{
    /// <summary>Jobs 10 Add, 11 Delete and 14 Leave.</summary>
    public class EditTests : HostTest
    {
        /// <summary>
        /// Click point used by Add, which moves it 60 pixels down before each click, so the first
        /// added node goes at (120, 150) and the next at (120, 210) within one test.
        /// </summary>
        Point At = new Point(120, 90);

        /// <summary>Right-clicks the empty canvas and picks the menu item; the dialog, if any, is answered.</summary>
        AssetViewerTreeNode Add(string item, Action<Form> answer = null)
        {
            // Registered before the click, because the menu item shows its dialog while
            // PerformClick runs.
            if (answer != null) WhenDialogOpens(answer);
            At = new Point(At.X, At.Y + 60);
            Click(At, MouseButtons.Right);
            // The canvas menu is read from the view's private field by that field's name.
            ContextMenuStrip menu = (ContextMenuStrip)Field(View, "contextMenuStrip1");
            Assert.True(menu.Visible);
            // The indexer finds menu items by their control names, not by their shown text.
            menu.Items[item].PerformClick();
            // Closed so the next Add starts with the menu shut before checking that its
            // right-click showed it.
            menu.Close();
            AssetViewerTreeNode added = null;
            // The last parentless entry of getRootNodes is taken as the new tree. When the dialog
            // was cancelled there is none and the result stays null, which the cancel test relies
            // on.
            foreach (AssetViewerTreeNode root in (System.Collections.Generic.List<AssetViewerTreeNode>)Call(View, "getRootNodes"))
                if (root.Parent == null) added = root;
            return added;
        }

        /// <summary>
        /// Selects every row whose text equals one of the names, in list order rather than argument
        /// order, then presses OK so the dialog keeps those rows as its choice.
        /// </summary>
        static Action<Form> Pick(params string[] names)
        {
            return f =>
            {
                ListBox list = ((hkListForm)f).List;
                for (int i = 0; i < list.Items.Count; i++)
                    if (Array.IndexOf(names, list.Items[i].ToString()) >= 0) list.SetSelected(i, true);
                ((Button)f.AcceptButton).PerformClick();
            };
        }

        /// <summary>
        /// Pressing Cancel closes the dialog with nothing chosen.
        /// </summary>
        static readonly Action<Form> Cancel = f => ((Button)f.CancelButton).PerformClick();

        /// <summary>
        /// Setting DialogResult on a modal form closes it with that result; this is how the Yes/No
        /// confirmation of a delete is answered.
        /// </summary>
        static Action<Form> Answer(DialogResult result) { return f => f.DialogResult = result; }

        [Fact]
        public void Add_behavior_node_makes_a_state_per_animation_each_with_its_clip_at_the_click()
        {
            // Walk and Run are picked, so the graph must get one state per animation, in that
            // order, each holding a clip named after its animation.
            AssetViewerTreeNode added = Add("addBehaviorNodeToolStripMenuItem", Pick("Walk", "Run"));
            hkBehaviorGraph graph = (hkBehaviorGraph)added.RefMaker.QuickDeref(0);
            Assert.Equal(2, graph.States.RefCount);
            Assert.Equal("Walk", graph.States.QuickDeref(0).ChildNode.QuickDeref(0).Name);
            Assert.Equal("Run", graph.States.QuickDeref(1).ChildNode.QuickDeref(0).Name);
            // The point at offset 0 is checked against the click. Its x must be within one pixel
            // of the click, and its y from the click down to one node height scaled by the view's
            // zoom.
            Point corner = ScreenPoint(added, 0);
            Assert.InRange(corner.X, At.X - 1, At.X + 1);
            Assert.InRange(corner.Y - At.Y, 0, (int)Field(View, "m_nodeHeight") * Zoom(View));  // the middle of its left end
            Assert.Contains(graph, Project.File.Items);
        }

        [Fact]
        public void Add_blend_and_clip_nodes_make_clips_of_the_chosen_animations()
        {
            // A blend gets one clip per chosen animation as its children, named Idle and Walk.
            hkBlend blend = (hkBlend)Add("addBlendToolStripMenuItem", Pick("Idle", "Walk")).RefMaker.QuickDeref(0);
            Assert.Equal(new[] { "Idle", "Walk" }, blend.ChildNodes.DerefAllToList().ConvertAll(c => c.Name));

            // Two clips are made, each its own root, and Add returns the last parentless root,
            // which is Run's.
            AssetViewerTreeNode last = Add("addClipToolStripMenuItem", Pick("Idle", "Run"));
            Assert.Equal("Run", last.Text);
            // The blend plus two clips give three new roots; the list holds one more entry, which
            // the minus one removes.
            Assert.Equal(3, ((System.Collections.Generic.List<AssetViewerTreeNode>)Call(View, "getRootNodes")).Count - 1);
            Assert.Same(Project.Run, ((hkClip)last.RefMaker.QuickDeref(0)).Animation.QuickDeref(0));
        }

        [Fact]
        public void Add_other_node_modifier_and_modifier_generator_show_what_the_file_has()
        {
            // The custom generator picked must be the project's existing object itself, not a new
            // one.
            Assert.Same(Project.Custom, Add("addCustomGeneratorToolStripMenuItem", Pick("Selector")).RefMaker.QuickDeref(0));
            Assert.Equal("LeanModifier", Add("addModifierToolStripMenuItem", Pick("LeanModifier")).Text);
            Assert.Equal("LookAtModifier", Add("addModifierToolStripMenuItem", Pick("LookAtModifier")).Text);  // a custom modifier
            // No answer is passed, so this add is expected to open no dialog.
            hkBaseNode modGen = Add("addModifierGeneratorToolStripMenuItem").RefMaker.QuickDeref(0);
            Assert.IsType<hkModifierGenerator>(modGen);
            // Four adds give five roots: the four new trees plus the same extra entry the clip
            // test subtracts.
            Assert.Equal(5, ((System.Collections.Generic.List<AssetViewerTreeNode>)Call(View, "getRootNodes")).Count);
        }

        [Fact]
        public void A_cancelled_dialog_adds_nothing()
        {
            // The count is taken first so the end check shows that none of the cancelled adds left
            // an object in the file.
            int items = Project.File.Items.Count;
            Assert.Null(Add("addBehaviorNodeToolStripMenuItem", Cancel));
            Assert.Null(Add("addClipToolStripMenuItem", Cancel));
            Assert.Null(Add("addModifierToolStripMenuItem", Cancel));
            Assert.Equal(items, Project.File.Items.Count);
            Assert.False(View.UnwiredNodesExist());
        }

        [Fact]
        public void Delete_removes_a_wired_nodes_use_and_deletes_a_state()
        {
            OpenExpanded();
            // walk is appended a second time, so the blend holds it in two slots.
            hkBaseNode walk = Project.Blend.ChildNodes.QuickDeref(0);
            Project.Blend.AddNodeToBlend(walk);
            Click(ScreenPoint(Node("WalkClip")));
            // After the delete the blend must hold exactly walk and then RunClip: one use of the
            // clip is gone, while the clip object stays in the file.
            Assert.True(Key(Keys.Delete));
            Assert.Equal(new[] { walk, Project.Blend.ChildNodes.QuickDeref(1) }, Project.Blend.ChildNodes.DerefAllToList());
            Assert.Equal("RunClip", Project.Blend.ChildNodes.QuickDeref(1).Name);
            Assert.Contains(walk, Project.File.Items);

            // Deleting a state goes further: it leaves the behaviour's states, the file and the
            // view.
            Click(ScreenPoint(Node("Standing")));
            Assert.True(Key(Keys.Delete));
            Assert.DoesNotContain(Project.IdleState, Project.Behavior.States.DerefAllToList());
            Assert.DoesNotContain(Project.IdleState, Project.File.Items);
            Assert.Null(Node("Standing"));
        }

        [Fact]
        public void Deleting_an_unwired_tree_asks_first_No_keeps_it_and_Yes_leaves_the_others()
        {
            // An unwired tree added first, which must survive the delete of the blend.
            hkBaseNode other = Add("addModifierGeneratorToolStripMenuItem").RefMaker.QuickDeref(0);
            hkBaseNode blend = Add("addBlendToolStripMenuItem", Pick("Idle")).RefMaker.QuickDeref(0);
            Click(ScreenPoint(FlowNode(blend)));
            // Answering No at the confirmation keeps the blend, so unwired nodes still exist.
            WhenDialogOpens(Answer(DialogResult.No));
            Assert.True(Key(Keys.Delete));
            Assert.Contains(blend, Project.File.Items);
            Assert.True(View.UnwiredNodesExist());

            // Yes removes only the selected tree; the other unwired tree and the behaviour root
            // stay.
            WhenDialogOpens(Answer(DialogResult.Yes));
            Assert.True(Key(Keys.Delete));
            Assert.DoesNotContain(blend, Project.File.Items);
            Assert.Null(FlowNode(blend));
            Assert.Contains(other, Project.File.Items);
            Assert.NotNull(FlowNode(other));
            Assert.Same(Project.Behavior, Root());
        }

        [Fact]
        public void Deleting_an_unwired_root_from_the_asset_trees_menu_asks_the_same()
        {
            AssetViewerTreeNode root = Add("addModifierGeneratorToolStripMenuItem");
            hkBaseNode modGen = root.RefMaker.QuickDeref(0);
            Click(ScreenPoint(root), MouseButtons.Right);
            WhenDialogOpens(Answer(DialogResult.No));
            // Entry 2 of the root's own menu is used as its delete command, so the test depends on
            // that position.
            root.ContextMenuStrip.Items[2].PerformClick();
            Assert.Contains(modGen, Project.File.Items);

            WhenDialogOpens(Answer(DialogResult.Yes));
            root.ContextMenuStrip.Items[2].PerformClick();
            root.ContextMenuStrip.Close();
            Assert.DoesNotContain(modGen, Project.File.Items);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Leaving_for_the_graph_view_deletes_every_unwired_tree_with_a_warning(int trees)
        {
            // Each pass adds one unwired modifier generator; with trees = 2 the last log line must
            // contain "(2) unwired".
            for (int i = 0; i < trees; i++) Add("addModifierGeneratorToolStripMenuItem");
            View.toolStripFV.Items["toolStripShowBeh"].PerformClick();
            Assert.Same(Form.GraphView, hkLayoutManager.FindControl("Graph View"));
            // Of the modifier generators, only the project's own ModGen may remain.
            Assert.Empty(Project.File.Items.FindAll(n => n is hkModifierGenerator && n != Project.ModGen));
            Assert.Contains("(" + trees + ") unwired", hkDataStore.Log.Messages[hkDataStore.Log.Messages.Count - 1]);

            // F switches back, so the flow view is again the control found as Graph View, showing
            // the behaviour.
            Assert.True(Key(Keys.F));
            Assert.Same(View, hkLayoutManager.FindControl("Graph View"));
            Assert.Same(Project.Behavior, Root());
        }

        [Fact]
        public void Saving_the_project_deletes_the_unwired_trees()
        {
            hkBaseNode clip = Add("addClipToolStripMenuItem", Pick("Walk")).RefMaker.QuickDeref(0);
            // The save notice alone, without leaving the view, removes the unwired clip.
            Send("BeforeProjectSave");
            Assert.DoesNotContain(clip, Project.File.Items);
        }
    }
}
