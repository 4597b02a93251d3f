/*
 * Wires and unwires graph nodes through the flow view, and checks both the data model's references
 * and the tiles that follow them. The constructor expands the project before every test. Unwire
 * arms the disconnect menu and right-clicks the tile. Wire connects a tile to a target, and
 * WhenMenuShows picks a connect-menu item and returns the items offered. The last test calls the
 * view's private socket discovery and filter methods by reflection, on a custom node with one
 * property per socket kind.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using FlowViewExample;
using LanroRen;
using Xunit;

namespace FlowViewTests
{
    /// <summary>Jobs 8 Wire and 9 Unwire.</summary>
    public class WiringTests : HostTest
    {
        public WiringTests() { OpenExpanded(); }

        /// <summary>
        /// The menu has to be armed before the right click that opens it, so that item 0 is chosen
        /// when it appears.
        /// </summary>
        void Unwire(hkBaseNode obj)
        {
            WhenMenuShows("m_disconnectCtxtMenu", 0);
            Click(ScreenPoint(FlowNode(obj), 1), MouseButtons.Right);
        }

        /// <summary>
        /// Reads the selector's i-th parameter as a reference socket. Index 0 is the socket chosen
        /// by menu item 0 in the tests below.
        /// </summary>
        hkRefMaker<hkBaseNode> Socket(int i) { return (hkRefMaker<hkBaseNode>)Project.Custom.CustomNodeParmList.Values[i]; }

        [Fact]
        public void Unwire_from_a_state_leaves_the_subtree_unwired_beside_it()
        {
            // Once unwired, the subtree stands as its own root at its old position moved 5 right
            // and 5 up, and Node no longer finds MoveBlend.
            System.Drawing.PointF was = Pos(FlowNode(Project.Blend));
            Unwire(Project.Blend);
            Assert.Equal(0, Project.MoveState.ChildNode.RefCount);
            Assert.Equal(0, Project.Blend.ParentNodes.RefCount);
            AssetViewerTreeNode unwired = FlowNode(Project.Blend);
            Assert.Null(unwired.Parent);
            Assert.Equal(new System.Drawing.PointF(was.X + 5, was.Y - 5), Pos(unwired));
            Assert.True(View.UnwiredNodesExist());
            Assert.Null(Node("MoveBlend"));
        }

        [Fact]
        public void Wiring_into_a_state_sends_its_old_child_off_as_an_unwired_tree()
        {
            Unwire(Project.Blend);
            // Standing already holds IdleClip, so wiring MoveBlend in replaces it, and IdleClip
            // becomes a parentless tile.
            Wire(FlowNode(Project.Blend), Node("Standing"));
            Assert.Same(Project.Blend, Project.IdleState.ChildNode.QuickDeref(0));
            Assert.Same(Project.Blend, Node("MoveBlend", Node("Standing").Nodes).RefMaker.QuickDeref(0));
            Assert.Null(FlowNode(Project.File.Items.Find(i => i.Name == "IdleClip")).Parent);
        }

        [Fact]
        public void Wiring_into_the_tree_keeps_an_unwired_tree_in_view_when_the_selection_changes()
        {
            Unwire(Project.Blend);
            // Wiring LeanModGen elsewhere and then changing the host selection must not drop the
            // still-unwired MoveBlend tree from the view.
            Wire(Node("LeanModGen"), Node("Standing"));
            SelectInHost(Node("Standing"));
            Assert.NotNull(FlowNode(Project.Blend));
        }

        [Fact]
        public void Wiring_onto_a_blend_appends_and_leaves_the_old_parent()
        {
            // A blend takes any number of children. LeanModGen becomes its third child and leaves
            // Leaning's state empty.
            Wire(Node("LeanModGen"), Node("MoveBlend"));
            Assert.Equal(3, Project.Blend.ChildNodes.RefCount);
            Assert.Same(Project.ModGen, Project.Blend.ChildNodes.QuickDeref(2));
            Assert.Equal(0, Project.ModifiedState.ChildNode.RefCount);
            Assert.NotNull(Node("LeanModGen", Node("MoveBlend").Nodes));
        }

        [Fact]
        public void Wiring_onto_a_modifier_generator_fills_its_generator_or_its_modifier()
        {
            // The kind of child picks the slot. A blend replaces the generator and sends the old
            // clip off parentless, while the unwired modifier fills the modifier slot and leaves
            // the generator alone.
            hkBaseNode leanClip = Project.ModGen.ChildNode.QuickDeref(0), modifier = Project.ModGen.ChildModifier.QuickDeref(0);
            Wire(Node("MoveBlend"), Node("LeanModGen"));
            Assert.Same(Project.Blend, Project.ModGen.ChildNode.QuickDeref(0));
            Assert.Null(FlowNode(leanClip).Parent);

            Unwire(modifier);
            Assert.Equal(0, Project.ModGen.ChildModifier.RefCount);
            Wire(FlowNode(modifier), Node("LeanModGen"));
            Assert.Same(modifier, Project.ModGen.ChildModifier.QuickDeref(0));
            Assert.Same(Project.Blend, Project.ModGen.ChildNode.QuickDeref(0));
        }

        [Fact]
        public void Wiring_onto_a_custom_node_offers_the_sockets_that_fit_and_fills_the_one_picked()
        {
            // Item 1 is picked. Only generator sockets are offered: the single slot is shown with
            // its current content, and the list is offered for appending.
            List<string> offered = WhenMenuShows("m_connectCtxtMenu", 1);
            Wire(Node("LeanModGen"), Node("Selector"));
            Assert.Equal(new[] { "DefaultGenerator   (DefaultClip)", "Generators   ---Append---" }, offered);
            hkList<object> generators = (hkList<object>)Project.Custom.CustomNodeParmList.Values[1];
            Assert.Same(Project.ModGen, ((hkIRefBase)generators[0]).DerefObj(0));

            WhenMenuShows("m_connectCtxtMenu", 0);
            // Wiring into the single slot replaces its content, leaving one reference, and takes
            // MoveBlend away from its state.
            Wire(Node("MoveBlend"), Node("Selector"));
            Assert.Same(Project.Blend, Socket(0).QuickDeref(0));
            Assert.Equal(1, Socket(0).RefCount);
            Assert.Equal(0, Project.MoveState.ChildNode.RefCount);
        }

        [Fact]
        public void Unwiring_from_a_custom_node_drops_its_references_to_the_child()
        {
            WhenMenuShows("m_connectCtxtMenu", 0);
            Wire(Node("LeanModGen"), Node("Selector"));
            Assert.Same(Project.ModGen, Socket(0).QuickDeref(0));

            // Unwiring clears both the socket and the child's parent references. Wiring it back
            // into Leaning leaves no unwired tiles.
            Unwire(Project.ModGen);
            Assert.Equal(0, Socket(0).RefCount);
            Assert.Equal(0, Project.ModGen.ParentNodes.RefCount);
            Assert.Null(FlowNode(Project.ModGen).Parent);

            Wire(FlowNode(Project.ModGen), Node("Leaning"));
            Assert.Same(Project.ModGen, Project.ModifiedState.ChildNode.QuickDeref(0));
            Assert.False(View.UnwiredNodesExist());
        }

        /// <summary>
        /// Gives the filter one property of each socket kind to tell apart. The int property takes
        /// attributes, not Int32 variables.
        /// </summary>
        public class AllSocketsCLI
        {
            public Havok.hkbGenerator Generator { get; set; }
            public Havok.hkbModifier Modifier { get; set; }
            public Havok.hkbTransitionEffect Effect { get; set; }
            public float Real { get; set; }
            public short Short { get; set; }
            public sbyte Byte { get; set; }
            public bool Flag { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Builds the socket list of a fresh custom node over AllSocketsCLI, filters it for the
        /// child, and returns the FullPath of each socket left.
        /// </summary>
        static List<string> Fitting(hkBaseNode child)
        {
            hkCustomNode node = new hkCustomNode("All", new AllSocketsCLI());
            MethodInfo get = typeof(hkFlowView).GetMethod("GetSocketInfos", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo filter = typeof(hkFlowView).GetMethod("FilterSocketInfos", BindingFlags.Static | BindingFlags.NonPublic);
            object sockets = get.Invoke(null, new object[] { node });
            // The filter's return value is ignored and the socket list is read afterwards, so the
            // filtering has to change the list itself.
            filter.Invoke(null, new[] { sockets, child });
            List<string> names = new List<string>();
            foreach (object s in (IList)sockets) names.Add((string)s.GetType().GetField("FullPath").GetValue(s));
            return names;
        }

        [Fact]
        public void The_socket_filter_lets_each_child_kind_into_its_own_sockets()
        {
            // Each variable fits only the socket of its own numeric type. An Int32 variable fits
            // none, since Count is taken by an attribute.
            Assert.Equal(new[] { "Generator" }, Fitting(new hkClip("c")));
            Assert.Equal(new[] { "Modifier" }, Fitting(new hkModifier("m")));
            Assert.Equal(new[] { "Effect" }, Fitting(new hkCustomTransitionEffect("e")));
            Assert.Equal(new[] { "Real" }, Fitting(new hkFloatVariable("v", hkVariableTypeEnum.Real)));
            Assert.Equal(new[] { "Short" }, Fitting(new hkFloatVariable("v", hkVariableTypeEnum.UInt16)));
            Assert.Equal(new[] { "Byte" }, Fitting(new hkFloatVariable("v", hkVariableTypeEnum.Int8)));
            Assert.Equal(new[] { "Flag" }, Fitting(new hkFloatVariable("v", hkVariableTypeEnum.Bool)));
            Assert.Equal(new[] { "Count" }, Fitting(new hkAttribute("a")));
            Assert.Empty(Fitting(new hkFloatVariable("v", hkVariableTypeEnum.Int32)));
        }
    }
}
