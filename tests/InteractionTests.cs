/*
 * Drives the flow view with simulated mouse and key input, then checks the layout, zoom,
 * selection, tooltip and menus it ends up with, reading private members by name through helpers
 * inherited from HostTest. Each test finds tiles by asset-tree name and turns them into screen
 * points with ScreenPoint, whose second argument picks a spot on the tile. It sends Down, Move,
 * Up, Wheel or DoubleClick events at those points. It then compares world positions from Pos, the
 * zoom factor from Zoom and the selection as seen by the view, the host data store and the asset
 * tree. The hit-test test at the end shows which offsets land on which widget.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace FlowViewTests
{
    /// <summary>Jobs 3 Expand and collapse, 4 Navigate, 5 Select, 6 Tooltip, 7 Move and 16 Node menu.</summary>
    public class InteractionTests : HostTest
    {
        /// <summary>
        /// Passes the point to the view's private screen-space hit test as two floats plus a null
        /// third argument, and returns the result as text, such as PlusMinus, ColorSwatch,
        /// DragArea, Node or Empty.
        /// </summary>
        string HitAt(Point p)
        {
            object[] args = { (float)p.X, (float)p.Y, null };
            return Call(View, "HitTestAllNodesInScreenSpace", args).ToString();
        }

        [Fact]
        public void Plus_minus_expands_and_double_click_collapses_with_the_children_folding_into_the_parent()
        {
            AssetViewerTreeNode states = Node("States"), standing = Node("Standing");
            // Offset -2 lands on the plus/minus widget, so this click expands States and lays its
            // children out to its right.
            Click(ScreenPoint(states, -2));
            Assert.True(states.IsExpanded);
            Assert.True(Pos(standing).X > Pos(states).X);

            // A single click comes before the double click, as with a real double click. After
            // collapsing, Standing must sit exactly on the parent's position, which is what
            // folding in means here.
            Click(ScreenPoint(states));
            Mouse("DoubleClick", ScreenPoint(states), clicks: 2);
            Assert.False(states.IsExpanded);
            Assert.Equal(Pos(states), Pos(standing));
        }

        [Fact]
        public void Expanding_in_the_asset_tree_animates_the_view_and_tracking_follows()
        {
            // The tracking mode only takes effect once ConfigEdited is sent, so the message has to
            // precede the expand.
            hkDataStore.Config.SetValue("FlowView.NodeTracking", "ZoomExtents");
            Send("ConfigEdited");
            float zoom = Zoom(View);
            AssetViewerTreeNode transitions = Node("Transitions");
            transitions.Expand();
            // Expanding the node alone raises nothing the view sees. The asset tree's
            // OnAfterExpand handler is invoked by reflection, and the view then follows it:
            // LastClickNode becomes Transitions, the children unfold and the zoom changes.
            Call(Form.AssetViewer.TreeViewCharacters, "OnAfterExpand", new TreeViewEventArgs(transitions, TreeViewAction.Expand));

            Assert.Same(transitions, Form.AssetViewer.LastClickNode);
            Assert.True(Pos(Node("Standing to Moving")).X > Pos(transitions).X);
            Assert.NotEqual(zoom, Zoom(View));
        }

        [Fact]
        public void Wheel_and_right_drag_zoom_about_the_pointer_and_middle_drag_pans()
        {
            Point p = ScreenPoint(Node("States"));
            float zoom = Zoom(View);
            // A delta of 120 is one notch toward zooming in. Zooming about the pointer keeps the
            // tile under it on exactly the same screen point.
            Mouse("Wheel", p, MouseButtons.None, 0, 120);
            Assert.True(Zoom(View) > zoom);
            Assert.Equal(p, ScreenPoint(Node("States")));

            zoom = Zoom(View);
            // Dragging down 40 pixels with the right button zooms out and shows the zoom cursor
            // during the move. The X of States may then drift by a pixel from rounding, hence the
            // range.
            Mouse("Down", p, MouseButtons.Right);
            Mouse("Move", new Point(p.X, p.Y + 40), MouseButtons.Right);
            Assert.Same(Field(View, "kZoomCursor"), View.Cursor);
            Mouse("Up", new Point(p.X, p.Y + 40), MouseButtons.Right);
            Assert.True(Zoom(View) < zoom);
            Point after = ScreenPoint(Node("States"));
            Assert.InRange(after.X, p.X - 1, p.X + 1);

            // A 60-pixel middle drag in two steps pans the view. Asking only for more than 20
            // pixels of movement leaves room for rounding.
            Mouse("Down", p, MouseButtons.Middle);
            Mouse("Move", new Point(p.X + 30, p.Y), MouseButtons.Middle);
            Mouse("Move", new Point(p.X + 60, p.Y), MouseButtons.Middle);
            Mouse("Up", new Point(p.X + 60, p.Y), MouseButtons.Middle);
            Assert.True(ScreenPoint(Node("States")).X > after.X + 20);
        }

        [Fact]
        public void Zoom_stops_at_its_limits()
        {
            Point p = ScreenPoint(Node("States"));
            // Sixty steps of 1000 each way are enough to reach both limits. Exact equality with 25
            // and 0.002 shows the zoom is clamped, not just approached.
            for (int i = 0; i < 60; i++) Mouse("Wheel", p, MouseButtons.None, 0, 1000);
            Assert.Equal(25f, Zoom(View));
            for (int i = 0; i < 60; i++) Mouse("Wheel", p, MouseButtons.None, 0, -1000);
            Assert.Equal(0.002f, Zoom(View));
        }

        [Fact]
        public void Zoomed_out_past_the_narrow_tiles_the_wider_root_is_still_drawn()
        {
            hkDataStore.Config.SetValue("FlowView.Layout", "TopBottom");   // States and Transitions stand upright, m_nodeHeight wide
            Send("ConfigEdited");
            // Zooms out around the root until m_nodeHeight, the width of the upright tiles, covers
            // less than 0.2 screen pixels, so those tiles are too small to draw.
            Point p = ScreenPoint(Node("Locomotion"));
            while (Zoom(View) * (int)Field(View, "m_nodeHeight") >= 0.2f) Mouse("Wheel", p, MouseButtons.None, 0, -1000);

            Bitmap shot = new Bitmap(View.Width, View.Height);
            View.DrawToBitmap(shot, new Rectangle(0, 0, View.Width, View.Height));
            // The bottom-right pixel is taken as background. Any different pixel from row 50 down
            // counts as drawn, which keeps the top strip above the canvas out of the count.
            int background = shot.GetPixel(View.Width - 2, View.Height - 2).ToArgb(), drawn = 0;
            for (int x = 0; x < shot.Width; x++)
                for (int y = 50; y < shot.Height; y++)
                    if (shot.GetPixel(x, y).ToArgb() != background) drawn++;
            Assert.True(drawn > 0);
        }

        [Fact]
        public void Zoom_extents_frames_every_tree_and_zoom_extents_selected_the_selection()
        {
            // Eight notches of zoom-in push tiles out of frame first. Key must report Shift+Z as
            // handled, and every listed tile, including deep ones, must then lie inside the canvas
            // below the 46-pixel top strip.
            OpenExpanded();
            for (int i = 0; i < 8; i++) Mouse("Wheel", ScreenPoint(Node("Locomotion")), MouseButtons.None, 0, 1000);
            Assert.True(Key(Keys.Z | Keys.Shift));
            Rectangle canvas = new Rectangle(0, 46, View.Width, View.Height - 46);
            foreach (string name in new[] { "Locomotion", "Standing", "AttackClip", "Moving to Standing" })
                Assert.True(canvas.Contains(ScreenPoint(Node(name))), name);

            float all = Zoom(View);
            // Framing a single leaf covers less area than framing every tree, so its zoom must be
            // greater.
            Click(ScreenPoint(Node("IdleClip")));
            View.toolStripFV.Items["zoomExtentsSelectedToolStripButton"].PerformClick();
            Assert.True(Zoom(View) > all);
            Assert.True(canvas.Contains(ScreenPoint(Node("IdleClip"))));
        }

        [Fact]
        public void A_click_selects_in_the_view_the_host_and_the_asset_tree()
        {
            int changes = 0;
            // Counts SelectionChange messages on the host pump to show that the click was
            // broadcast, not only applied inside the view.
            hkMessagePump.AddReceiver((s, m, a, b, c) => { if (m == "SelectionChange") changes++; return null; });
            AssetViewerTreeNode states = Node("States"), root = Node("Locomotion");
            Click(ScreenPoint(root));
            Assert.Equal(new[] { root }, ViewSelection());
            // The root tile stands for the behaviour graph itself, so the host's selection holds
            // Project.Behavior.
            Assert.Equal(new hkBaseNode[] { Project.Behavior }, hkDataStore.Selection.Selections.DerefAllToList());
            Assert.Contains(root, Form.AssetViewer.TreeViewCharacters.SelectedNodes);
            Assert.Same(root, Form.AssetViewer.FVSelectionNode);
            Assert.True(changes > 0);

            Click(ScreenPoint(states));
            Assert.Equal(new[] { states }, ViewSelection());
        }

        [Fact]
        public void Control_toggles_shift_adds_and_alt_removes()
        {
            AssetViewerTreeNode root = Node("Locomotion"), states = Node("States"), transitions = Node("Transitions");
            Click(ScreenPoint(root));
            // Control toggles, adding States and then removing the root. Shift on Transitions
            // twice leaves one copy, so adding ignores duplicates. Alt removes States.
            using (Hold(Keys.Control)) Click(ScreenPoint(states));
            Assert.Equal(new[] { root, states }, ViewSelection());
            using (Hold(Keys.Control)) Click(ScreenPoint(root));
            Assert.Equal(new[] { states }, ViewSelection());
            using (Hold(Keys.Shift)) Click(ScreenPoint(transitions));
            using (Hold(Keys.Shift)) Click(ScreenPoint(transitions));
            Assert.Equal(new[] { states, transitions }, ViewSelection());
            using (Hold(Keys.Alt)) Click(ScreenPoint(states));
            Assert.Equal(new[] { transitions }, ViewSelection());
        }

        [Fact]
        public void Rubber_band_and_ctrl_A_select_many()
        {
            // The band starts at row 50, below the top strip, and reaches the far corner. Band
            // moves 20 pixels before going to its end point.
            Point from = new Point(3, 50), to = new Point(View.Width - 3, View.Height - 3);
            void Band(Point end)
            {
                Mouse("Down", from);
                Mouse("Move", new Point(from.X + 20, from.Y + 20));
                Mouse("Move", end);
                Mouse("Up", end);
            }
            Band(to);
            // Three tiles fall under the band, yet only the behaviour graph reaches the host's
            // selection.
            Assert.Equal(3, ViewSelection().Count);
            Assert.Equal(new hkBaseNode[] { Project.Behavior }, hkDataStore.Selection.Selections.DerefAllToList());

            Assert.True(Key(Keys.A | Keys.Control));
            Assert.True(ViewSelection().Count > 10);
            // After Ctrl+A the host holds exactly as many references as there are selected tiles
            // with a RefMaker, so tiles without one are left out there.
            Assert.Equal(ViewSelection().FindAll(n => n.RefMaker != null).Count, hkDataStore.Selection.Selections.RefCount);

            // Shift+Alt takes what the band covers, here the root, out of the selection and keeps the rest.
            int all = ViewSelection().Count;
            // The band ends three pixels right of the root's -1 point and 30 pixels lower, so it
            // covers only the root.
            Point rootEnd = ScreenPoint(Node("Locomotion"), -1);
            using (Hold(Keys.Shift | Keys.Alt)) Band(new Point(rootEnd.X + 3, rootEnd.Y + 30));
            Assert.Equal(all - 1, ViewSelection().Count);
            Assert.DoesNotContain(Node("Locomotion"), ViewSelection());
        }

        [Fact]
        public void A_selection_made_in_the_host_is_followed()
        {
            // A host selection moves the view's selection and keeps the main behaviour as the
            // root.
            SelectInHost(Node("Standing"));
            Assert.Equal(new[] { Node("Standing") }, ViewSelection());
            Assert.Same(Project.Behavior, Root());

            // Adds a second character with its own behaviour graph to the data store and the asset
            // tree. Selecting that graph in the host must make it the view's root.
            hkCharacter sidekick = hkDataStore.Add(Project.File, new hkCharacter("Sidekick"));
            hkBehaviorGraph graph = hkDataStore.Add(Project.File, new hkBehaviorGraph("SidekickBehavior"));
            sidekick.Behaviors.AddRef(graph.ParentNodes);
            Form.AssetViewer.AddCharacter(sidekick);
            SelectInHost(Node("SidekickBehavior"));
            Assert.Same(graph, Root());
        }

        [Fact]
        public void Parent_behaviour_button_and_a_qualified_states_plus_move_between_behaviours()
        {
            OpenExpanded();
            // The plus/minus of Fighting opens the combat behaviour as the view's root instead of
            // expanding in place. The parent button then returns to the main behaviour.
            Click(ScreenPoint(Node("Fighting"), -2));
            Assert.Same(Project.CombatBehavior, Root());

            View.toolStripFV.Items["goToParentToolStripButton"].PerformClick();
            Assert.Same(Project.Behavior, Root());
        }

        [Fact]
        public void Hovering_a_node_shows_its_name()
        {
            // Activation, focus and a short pump let the view receive mouse moves. Starting 20
            // pixels to the left makes the second move an entry onto the tile, and the longer pump
            // gives the tooltip time to show.
            Form.Activate();
            View.Focus();
            Pump(50);
            Point p = ScreenPoint(Node("Transitions"));
            Mouse("Move", new Point(p.X - 20, p.Y), MouseButtons.None);
            Mouse("Move", p, MouseButtons.None);
            Pump(400);
            object tip = Field(View, "m_toolTip");
            Assert.True((bool)Field(tip, "m_active"));
            Assert.Equal("Transitions", Field(tip, "m_text"));
        }

        [Fact]
        public void Dragging_a_node_moves_its_whole_tree()
        {
            AssetViewerTreeNode root = Node("Locomotion"), states = Node("States");
            PointF rootAt = Pos(root), statesAt = Pos(states);
            Point p = ScreenPoint(states);
            Mouse("Down", p);
            Mouse("Move", new Point(p.X + 30, p.Y + 20));
            Mouse("Move", new Point(p.X + 60, p.Y + 40));
            Mouse("Up", new Point(p.X + 60, p.Y + 40));
            // The root moves by the screen drag divided by the zoom, so dx times zoom should be
            // about 60 and dy about 40, give or take a pixel. States moves by exactly the same
            // world offset, so the whole tree shifts together.
            float dx = Pos(root).X - rootAt.X, dy = Pos(root).Y - rootAt.Y;
            Assert.InRange(dx * Zoom(View), 59, 61);
            Assert.InRange(dy * Zoom(View), 39, 41);
            Assert.Equal(new PointF(statesAt.X + dx, statesAt.Y + dy), Pos(states));
        }

        [Fact]
        public void Right_clicking_a_node_shows_the_asset_trees_menu_for_it()
        {
            AssetViewerTreeNode root = Node("Locomotion"), states = Node("States");
            // A right click records RightClickNode and opens the node's own asset-tree menu. The
            // Delete item is looked up by key, with index 2 as the fallback.
            Click(ScreenPoint(root), MouseButtons.Right);
            Assert.Same(root, Form.AssetViewer.RightClickNode);
            Assert.True(root.ContextMenuStrip.Visible);
            Assert.NotNull(root.ContextMenuStrip.Items["Delete"] ?? root.ContextMenuStrip.Items[2]);
            root.ContextMenuStrip.Close();

            // With States added by Control, a right click on it keeps both tiles selected instead
            // of replacing the selection.
            using (Hold(Keys.Control)) Click(ScreenPoint(states));
            Click(ScreenPoint(states), MouseButtons.Right);
            Assert.Equal(2, ViewSelection().Count);
            Assert.True(states.ContextMenuStrip.Visible);
            states.ContextMenuStrip.Close();

            // Its Expand All and Collapse are followed by the view: the children unfold and fold back.
            AssetViewerTreeNode moving = Node("Moving"), blend = Node("MoveBlend");
            Click(ScreenPoint(states, -2));
            Click(ScreenPoint(moving), MouseButtons.Right);
            // Item 0 expands everything, so WalkClip lies right of MoveBlend, which lies right of
            // Moving. Item 1 then puts MoveBlend back on Moving's position.
            moving.ContextMenuStrip.Items[0].PerformClick();
            Assert.True(Pos(Node("WalkClip")).X > Pos(blend).X && Pos(blend).X > Pos(moving).X);
            moving.ContextMenuStrip.Items[1].PerformClick();
            moving.ContextMenuStrip.Close();
            Assert.Equal(Pos(moving), Pos(blend));
        }

        [Fact]
        public void The_hit_test_tells_the_widgets_from_the_tile_and_the_canvas()
        {
            OpenExpanded();
            // Offset -2 hits plus/minus, -6 the colour swatch and 1 the drag area. The same offset
            // 1 on a clip lands on the node, and (2, 50) is empty canvas.
            Assert.Equal("PlusMinus", HitAt(ScreenPoint(Node("States"), -2)));
            Assert.Equal("ColorSwatch", HitAt(ScreenPoint(Node("MoveBlend"), -6)));
            Assert.Equal("DragArea", HitAt(ScreenPoint(Node("MoveBlend"), 1)));
            Assert.Equal("Node", HitAt(ScreenPoint(Node("IdleClip"), 1)));   // clips have no drag area
            Assert.Equal("Node", HitAt(ScreenPoint(Node("Locomotion"))));
            Assert.Equal("Empty", HitAt(new Point(2, 50)));
        }
    }
}
