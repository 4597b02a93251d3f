/*
 * Handles editing in the behavior graph's flow view. Asset-viewer events re-sync the cached flat
 * lists and the view tracking, and the menu and drag-drop handlers create unwired nodes at the
 * pointer. The attach helpers rewire a child tree node onto a blend, state, modifier generator or
 * custom-node parent. Each rewiring runs inside an undo group, moves any displaced child tree
 * aside, and then regenerates the flat-list entries of both the new root and the old root.
 * Custom-node sockets are collected into SocketInfo records and filtered against the child's type,
 * and an index into that filtered list picks the socket that AssignChild fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;

using Havok;


namespace LanroRen
{
    public partial class hkFlowView
    {
        #region MESSAGING

        /// <summary>
        /// Returns whether the asset viewer may go ahead with deleting nodeToBeDeleted; true means
        /// proceed. It asks only when the node is the first selected one and is the root of its own
        /// flow-view tree while not being the mapped root m_rootNode, which makes it an unwired
        /// tree. A No answer vetoes the delete. Example: a free-floating clip whose getFVRootNode
        /// is itself prompts, while a clip under the main tree returns true silently.
        /// </summary>
        bool AvEvent_BeforeDelete(AssetViewerTreeNode nodeToBeDeleted)
        {
            // With the view hidden or nothing selected, there is nothing here to guard, so
            // deletion proceeds.
            if (IsFlowViewShowing() == false || m_selectedNodes.Count == 0)
            {
                return true;
            }
            // User wants to delete an unwired node in Generator mode
            bool unwiredSelected = false;
            if (nodeToBeDeleted == m_selectedNodes[0])
            {
                AssetViewerTreeNode treeRoot = getFVRootNode(m_selectedNodes[0]);
                // A tree root equal to the selected node means the node has no flow-view parent.
                // Excluding m_rootNode keeps the main displayed tree from counting as unwired.
                if (treeRoot != m_rootNode 
                    && (treeRoot == m_selectedNodes[0]))
                {
                    unwiredSelected = true;
                }
            }
            if (unwiredSelected)
            {
                DialogResult res = MessageBox.Show(this, kMsgUnwired, kConfirmDel,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res == DialogResult.No)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A characters-tree change invalidates every cached flat list. The handler does nothing
        /// while m_ignoreAVMessages is set or while the view is hidden.
        /// </summary>
        void AvEvent_CharactersTreeDirty(object obj, EventArgs e)
        {
            if (m_ignoreAVMessages || IsFlowViewShowing() == false)
            {
                return;
            }
            // flush all cached trees
            rebuildFlatListCache(true);
        }

        /// <summary>
        /// After a plain expand or collapse in the asset viewer, rebuilds the main tree's flat
        /// list, applies the tracking mode and then repaints. Track-current passes the last clicked
        /// node to ExpandCollapseCommon, zoom-extents fits everything using the expand/collapse
        /// animation setting, and any other mode leaves the view alone.
        /// </summary>
        void AvEvent_NodesExpandedOrCollapsed(object obj, EventArgs e)
        {
            if (IsFlowViewShowing() == false)
            {
                return;
            }
            // Without a mapped root there is no main list to rebuild, but tracking and the repaint
            // still run.
            if (m_rootNode != null) // if mapped to FV
            {
                rebuildMainTreeInFlatListCache();
            }

            // update tracking
            if (m_tracking == NodeTracking.TrackCurrentNodeOnly)
            {
                if (NodeExistsInFlowView(m_assetViewer.LastClickNode))
                {
                    ExpandCollapseCommon(m_assetViewer.LastClickNode, true);
                }
            }
            // NOTE: When tracking mode is off, do nothing.
            else if (m_tracking == NodeTracking.ZoomExtents)
            {
                ZoomExtentsAll(m_expandCollapseAnimation);
            }

            // force update/paint
            Refresh();
        }

        /// <summary>
        /// The animated handlers set m_currControlState first, so it already reads NodesExpanding
        /// or NodesCollapsing when ExpandCollapseCommon runs. This handler and the collapse handler
        /// pass false as the second argument, while expand-all passes true.
        /// </summary>
        void AvEvent_NodesExpandedWithAnim(object obj, EventArgs e)
        {
            if (IsFlowViewShowing() == false)
            {
                return;
            }
            m_currControlState = ControlState.NodesExpanding;
            // The last clicked node may lie outside the mapped trees; in that case only the
            // control state changes.
            if (NodeExistsInFlowView(m_assetViewer.LastClickNode))
            {
                ExpandCollapseCommon(m_assetViewer.LastClickNode, false);
            }
        }

        void AvEvent_ExpandAllWithAnim(object obj, EventArgs e)
        {
            if (IsFlowViewShowing() == false)
            {
                return;
            }
            m_currControlState = ControlState.NodesExpanding;
            if (NodeExistsInFlowView(m_assetViewer.LastClickNode))
            {
                ExpandCollapseCommon(m_assetViewer.LastClickNode, true);
            }
        }

        void AvEvent_NodesCollapsedWithAnim(object obj, EventArgs e)
        {
            if (IsFlowViewShowing() == false)
            {
                return;
            }
            m_currControlState = ControlState.NodesCollapsing;
            if (NodeExistsInFlowView(m_assetViewer.LastClickNode))
            {
                ExpandCollapseCommon(m_assetViewer.LastClickNode, false);
            }
        }

        /// <summary>
        /// Each add-node menu item needs a mapped root whose reference resolves to a data object.
        /// The new unwired node is placed at the last recorded mouse position, and the view is then
        /// repainted.
        /// </summary>
        private void addClipToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredClipNodesFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        private void addBlendToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredBlendWithClipsFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        private void addModifierGeneratorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredModifierGeneratorFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        private void addBehaviorNodeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredBehaviorNodeFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        private void addModifierToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredModifierFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        private void addCustomGeneratorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if ((m_rootNode == null) || (m_rootNode.RefMaker.QuickDeref(0) == null))
            {
                return;
            }
            addUnwiredCustomGeneratorFromPrompt(m_lastMouseX, m_lastMouseY);
            Refresh();
        }

        /// <summary>
        /// Both zoom menu items always animate. m_expandCollapseAnimation only governs the zoom
        /// that follows an expand or collapse.
        /// </summary>
        private void zoomExtentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ZoomExtentsAll(true);
        }

        private void zoomExtentsSelectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ZoomExtentsSelected(true);
        }

        /// <summary>
        /// Dropping an asset-viewer animation creates a clip for it as a new unwired tree at the
        /// drop point. Data of another type, or a reference that does not resolve to an
        /// hkAnimation, is ignored.
        /// </summary>
        private void FlowView_DragDrop(object sender, DragEventArgs e)
        {
            // If the data is from the asset viewer, it is an animation
            hkRefMaker<hkBaseNode> data = e.Data.GetData(typeof(hkRefMaker<hkBaseNode>))
                as hkRefMaker<hkBaseNode>;
            if (data == null)
            {
                return;
            }
            hkAnimation animData = data.QuickDeref(0) as hkAnimation;
            if (animData == null)
            {
                return;
            }

            // Convert point m_FlowView coords and get the logical coords
            Point coords = this.PointToClient(new Point(e.X, e.Y));
            // The drag coordinates arrive in screen space. PointToClient moves them into this
            // control, and TransformScreenToPoint turns them into the logical coordinates that
            // createScratchTreeLogicCoords expects.
            float x = coords.X, y = coords.Y;
            TransformScreenToPoint(ref x, ref y);

            // Create the default clip with the new animation
            hkUndoSystem.BeginGroup(kAddClip);
            // Creating the clip, binding its animation and building its tree share one undo group,
            // so a single undo removes the whole drop.
            hkClip newClip = hkDataStore.CreateObject(typeof(hkClip), 
                GetFileFromRootNode(), 50) as hkClip;
            // Wiring passes the target's ParentNodes list to AddRef, the same pattern the connect
            // helpers use when a parent references a child.
            newClip.Animation.AddRef(animData.ParentNodes);

            // Create the clip tree
            createScratchTreeLogicCoords(newClip, x, y);
            hkUndoSystem.EndGroup(kAddClip);
            Invalidate();
        }

        /// <summary>
        /// Every allowed effect is accepted here. Unsupported payloads are filtered out only when
        /// the drop handler runs.
        /// </summary>
        private void FlowView_DragEffect(object sender, DragEventArgs e)
        {
            // Accept all input for now
            e.Effect = e.AllowedEffect;
        }

        private void OptionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            hkDataStore.DoConfigForm("FlowView");
        }

        private void goToParentToolStripButton_Click(object sender, EventArgs e)
        {
            reRootToParentBehavior();
        }

        private void toolStripShowBeh_Click(object sender, EventArgs e)
        {
            // send message to main app
            hkMessagePump.Send(this, "ShowGraphView");
        }

        /// <summary>
        /// Shift alone, with no other modifier, roots the view at the current selection. Shift
        /// combined with Ctrl, or no modifier at all, starts at the parent behavior instead.
        /// </summary>
        private void toolStripShowFView_Click(object sender, EventArgs e)
        {
            if (Control.ModifierKeys == Keys.Shift)
            {
                startFlowView(StartConfig.RootToSelected);
            }
            else
            {
                startFlowView(StartConfig.RootToParentBehavior);
            }
        }

        /// <summary>
        /// Uses slot index -1, which for a blend parent appends the child instead of replacing a
        /// slot.
        /// </summary>
        protected void attachChildToParentHelper(AssetViewerTreeNode childNode, 
            AssetViewerTreeNode parentNode)
        {
            attachChildToParentHelper(childNode, parentNode, -1);
        }

        // Mechanism to make real connections and update UI
        protected void attachChildToParentHelper(AssetViewerTreeNode childNode, 
            AssetViewerTreeNode parentNode, int parentSlotIdx)
        {
            // A child with no tree parent is an unwired root. This flag decides below whether its
            // cached list is dropped and whether an old parent must be detached. oldParent is
            // captured before any connection is made, because it is needed afterwards to detach
            // the child.
            bool unwired = (childNode.Parent == null);
            NodeInfo childInfo = childNode.Tag as NodeInfo;

            AssetViewerTreeNode oldParent = childNode.Parent;

            // If the child has children, save their state
            hkBaseNode parentBaseNode = parentNode.RefMaker.QuickDeref(0);
            hkBaseNode childBaseNode = childNode.RefMaker.QuickDeref(0);
            string childExpansion = "";

            // If the child node is expanded, encode it's expansion list as a string
            if (childNode.IsExpanded)
            {
                // Expansion is kept as an encoded string because loadChildExpansion later finds
                // the child under the new parent by its text, not through this childNode object.
                m_assetViewer.SaveTreeExpansionState(childNode.Nodes, ref childExpansion);
            }

            // Only one branch handles a given pair, tested in order. Modifier generators take
            // generators or modifiers, blenders and state machines take generators only, and any
            // custom node defers to its socket filter. Any other pairing leaves this false, and
            // the UI is left untouched.
            bool connectionMade = false;

            // Modifier generator
            if (parentBaseNode.ClassType == hkClassEnum.hkbModifierGenerator &&
                (childBaseNode is hkIGeneratorCLI || childBaseNode is hkIModifierCLI))
            {
                connectToModifierGenerator(parentBaseNode, parentNode, childBaseNode, 
                    childInfo);
                connectionMade = true;
            }
            // Handle blend connections
            else if (parentBaseNode.ClassType == hkClassEnum.hkbBlenderGenerator && 
                childBaseNode is hkIGeneratorCLI)
            {
                connectToBlend(parentBaseNode, parentSlotIdx, childBaseNode, parentNode, 
                    childInfo);
                connectionMade = true;
            }
            // Handle state connections
            else if (parentBaseNode.ClassType == hkClassEnum.hkbStateMachine && 
                childBaseNode is hkIGeneratorCLI)
            {
                connectToState(parentBaseNode, parentNode, childInfo, childBaseNode);
                connectionMade = true;
            }
            else if (parentBaseNode is hkICustomNode)
            {
                connectToCustomNode(parentBaseNode, parentNode, childBaseNode, childNode, 
                    parentSlotIdx);
                connectionMade = true;
            }


            // Update UI to reflect the connections
            if (connectionMade)
            {
                // If node was an unconnected root, remove it from the flat list
                if(unwired)
                {
                    // Once the unwired child joins another tree, its own root entry in
                    // m_flatListCache is stale, so that list is removed.
                    AssetViewerTreeNode rNode = getFVRootNode(childNode);
                    List<AssetViewerTreeNode> list = findInFlatListCache(rNode);
                    m_flatListCache.Remove(list);
                }

                // Expand the node and update the flat list
                parentNode.Expand();

                // Load expansion of former child
                loadChildExpansion(childNode, parentNode, childExpansion);

                // The new parent's root list is regenerated after expanding, so it includes the
                // freshly attached, expanded child.
                AssetViewerTreeNode pRootNode = getFVRootNode(parentNode);
                generateFlatListEntry(pRootNode, true, true);


                // Update the old parent node
                if (unwired == false)
                {
                    // For a previously wired child, the old link is cut only after the new one
                    // exists, and then the old root's list is rebuilt. Example: moving a clip from
                    // blend A to blend B adds it to B, removes it from A's ChildNodes, and
                    // regenerates both roots.
                    hkBaseNode oldParentBaseNode = oldParent.RefMaker.QuickDeref(0);
                    detachChildBaseNodeFromParentBaseNode(oldParentBaseNode, childBaseNode);

                    AssetViewerTreeNode oldRootNode = getFVRootNode(oldParent);
                    generateFlatListEntry(oldRootNode, true, true);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the original node was expanded. Otherwise it expands the first child
        /// under the new parent whose text matches, then replays the saved string with a counter
        /// starting at zero. Two siblings with equal text resolve to the earlier one.
        /// </summary>
        private void loadChildExpansion(AssetViewerTreeNode childNode, 
            AssetViewerTreeNode parentNode, string expansionList)
        {
            if (childNode.IsExpanded == true)
            {
                foreach (AssetViewerTreeNode child in parentNode.Nodes)
                {
                    if (child.Text == childNode.Text)
                    {
                        child.Expand();
                        int count = 0;
                        m_assetViewer.LoadTreeExpansionState(child.Nodes, expansionList, 
                            ref count);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a state's single child inside one undo group. An existing child tree is first
        /// moved aside using the incoming child's step coordinates, then ChildNode references the
        /// new generator.
        /// </summary>
        private void connectToState(hkBaseNode parentBaseNode, AssetViewerTreeNode parentNode, 
            NodeInfo childInfo, hkBaseNode childBaseNode)
        {
            hkUndoSystem.BeginGroup(kAddNodeToState);
            
            // Cast types
            hkState stateMachine = (parentBaseNode as hkState);

            // Delete oldChild off to the side
            if (stateMachine.ChildNode.RefCount > 0 && parentNode.Nodes.Count > 0)
            {
                // Both the reference count and the tree node count are checked, because the old
                // child is taken as the first tree node under the state.
                AssetViewerTreeNode oldChildNode = parentNode.Nodes[0] as 
                    AssetViewerTreeNode;
                detachChildTree(oldChildNode, childInfo.step.X, childInfo.step.Y);
            }

            // Make connection - this happens after the name is recorded
            // if an old child exists
            stateMachine.ChildNode.AddRef(childBaseNode.ParentNodes);

            hkUndoSystem.EndGroup(kAddNodeToState);
        }
                            
        /// <summary>
        /// A negative slot appends the child through AddNodeToBlend. A slot index replaces the
        /// generator at that slot instead. The old child's tree node is found by its ItemName, the
        /// slot is re-pointed, and a framework data change is broadcast. The displaced subtree is
        /// then rebuilt as a scratch tree offset by kToolTipDeadZone in both axes from the new
        /// child's step.
        /// </summary>
        private void connectToBlend(hkBaseNode parentBaseNode, int parentSlotIdx, 
            hkBaseNode childBaseNode, AssetViewerTreeNode parentNode, NodeInfo childInfo)
        {
            hkUndoSystem.BeginGroup(kAddNodeToBlend);

            hkBlend blend = (parentBaseNode as hkBlend);
            if (parentSlotIdx < 0)
            {
                blend.AddNodeToBlend(childBaseNode);
            }
            else
            {
                hkBaseNode oldChildBaseNode = blend.ChildNodes.QuickDeref(parentSlotIdx);

                AssetViewerTreeNode oldChild = null;
                // Matching is by display text, so the first sibling whose text equals the old
                // child's ItemName is taken.
                foreach (AssetViewerTreeNode curr in parentNode.Nodes)
                {
                    if (curr.Text == oldChildBaseNode.ItemName)
                    {
                        oldChild = curr;
                        break;
                    }
                }

                // Set reference
                blend.ChildNodes.SetRef(parentSlotIdx, childBaseNode.ParentNodes);

                // Let there be Heavy Handed updates
                hkMessagePump.Send(this, "FrameworkDataChange", this, "BlendCLI", -1);
                hkMessagePump.Send(this, "FrameworkDataChangeEnd");

                // Remove child off to the side
                createScratchTree(oldChild,
                    childInfo.step.X + kToolTipDeadZone,
                    childInfo.step.Y + kToolTipDeadZone);
            }

            hkUndoSystem.EndGroup(kAddNodeToBlend);
        }

        /// <summary>
        /// A modifier generator holds one generator side and one modifier side. The incoming child
        /// replaces whichever side its type matches, and the current occupant's tree is moved aside
        /// at the child's step position first. getModGenTreeNodes supplies the existing tree nodes;
        /// either may be null when that side is empty, in which case nothing is moved.
        /// </summary>
        private void connectToModifierGenerator(hkBaseNode parentBaseNode, 
            AssetViewerTreeNode parentNode, hkBaseNode childBaseNode, NodeInfo childInfo)
        {
            hkUndoSystem.BeginGroup(kAddNodeToModGen);

            // cast types
            hkModifierGenerator modGen = parentBaseNode as hkModifierGenerator;

            // Get child nodes of the modifier gen
            AssetViewerTreeNode generatorTreeNode;
            AssetViewerTreeNode modifierTreeNode;
            getModGenTreeNodes(modGen, parentNode, out modifierTreeNode, 
                out generatorTreeNode);

            if (childBaseNode is hkIGeneratorCLI)
            {
                // If the oldgraph exists, remove it
                // Do not worry about whether the it has a parent since
                // we are marking the new generator as an unattached root
                if (generatorTreeNode != null)
                {
                    detachChildTree(generatorTreeNode, 
                        childInfo.step.X, childInfo.step.Y);
                }
                modGen.AssignGenerator(childBaseNode);
            }
            else if (childBaseNode is hkIModifierCLI)
            {
                if (modifierTreeNode != null)
                {
                    detachChildTree(modifierTreeNode, 
                        childInfo.step.X, childInfo.step.Y);
                }
                modGen.AssignModifier(childBaseNode);
            }

            hkUndoSystem.EndGroup(kAddNodeToModGen);
        }

        /// <summary>
        /// idx indexes the socket list after it is filtered against this child, so it must be a
        /// valid index into that same filtered list. If the child already hangs under this parent
        /// as a tree node, the first such node is moved aside before AssignChild writes the chosen
        /// socket.
        /// </summary>
        private void connectToCustomNode(hkBaseNode parentBaseNode, 
            AssetViewerTreeNode parentNode, hkBaseNode childBaseNode, 
            AssetViewerTreeNode childNode, int idx)
        {
            // cast types
            hkUndoSystem.BeginGroup(kAddNodeToCustom);
            hkICustomNode cnode = parentBaseNode as hkICustomNode;

            // if not a custom node, bale
            if (cnode == null)
            {
                return;
            }

            List<SocketInfo> socketInfos = GetSocketInfos(cnode);
            FilterSocketInfos(socketInfos, childBaseNode);

            // Filtering is repeated here with the same child, so the index lines up with the list
            // the socket was chosen from.
            SocketInfo socketInfo = socketInfos[idx];
            

            foreach (AssetViewerTreeNode node in parentNode.Nodes)
            {
                if (node.RefMaker.QuickDeref(0) == childBaseNode)
                {
                    NodeInfo childInfo = node.Tag as NodeInfo;
                    detachChildTree(node, childInfo.step.X, childInfo.step.Y);
                    break;
                }
            }

            AssignChild(parentBaseNode, childBaseNode, socketInfo);

            hkUndoSystem.EndGroup(kAddNodeToCustom);
        }

        /// <summary>
        /// Removes the data link between parent and child according to the parent's kind. A blend
        /// drops the slot holding the child, and a modifier generator clears the side matching the
        /// child's type. A state clears its child. For a custom node, every ParentNodes entry of
        /// the child that points at this parent is removed.
        /// </summary>
        private void detachChildBaseNodeFromParentBaseNode(hkBaseNode parent, hkBaseNode child)
        {
            if (parent is hkBlend)
            {
                hkBlend blendNode = parent as hkBlend;
                int count = 0;
                // The search stops at the first slot holding the child, so a generator blended in
                // several slots loses only that first slot.
                for(; count < blendNode.ChildNodes.RefCount; count++)
                {
                    hkBaseNode curr = blendNode.ChildNodes.QuickDeref(count);
                    if (curr == child)
                    {
                        break;
                    }
                }
                blendNode.ChildNodes.RemoveRefAt(count);
            }
            else if (parent is hkModifierGenerator)
            {
                hkModifierGenerator mod = parent as hkModifierGenerator;
                if (child is hkIGeneratorCLI)
                {
                    mod.ChildNode.ClearRefs();
                }
                else if (child is hkIModifierCLI)
                {
                    mod.ChildModifier.ClearRefs();
                }
            }
            else if (parent is hkState)
            {
                hkState state = parent as hkState;
                state.ChildNode.ClearRefs();
            }
            else if (parent is hkICustomNode)
            {
                // The walk starts at the last entry; counting down lets RemoveRefAt drop entries
                // without shifting the ones still to visit.
                for (int count = child.ParentNodes.RefCount - 1; count >= 0; count--)
                {
                    hkICustomNode refer = child.ParentNodes.DerefObj(count) as hkICustomNode;
                    if (refer != null && refer == parent)
                    {
                        child.ParentNodes.RemoveRefAt(count);
                    }
                }
            }
        }

        /// <summary>
        /// Asks only when the state already has a child. Returns true on Yes or when there is
        /// nothing to replace, and false on No.
        /// </summary>
        private bool ConfirmAttachChildToState(hkState state)
        {
            // If the state needs to be replaced, verify that they are okay with that
            if (state.ChildNode.RefCount > 0)
            {
                string msg = "This will delete the state's currently assigned node. " +
                    "Are you sure you want to do this?";
                DialogResult res = MessageBox.Show(this, msg, "Confirm Node Replacement",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (res == DialogResult.Yes)
                {
                    return true;
                }
                return false;
            }
            return true;
        }
        #endregion
        #region EDIT METHODS



        /// <summary>
        /// Each selected node is handled by where it sits. A parentless node that is not a state
        /// machine is deleted outright when nothing references it; otherwise it is only dropped
        /// from the view's cache. A state machine is deleted as an object. Any other node loses
        /// just its use under its tree parent, and a failure there is logged rather than thrown.
        /// Nodes without a RefMaker are skipped. Both selection lists are cleared at the end.
        /// </summary>
        protected void deleteSelectedNodes()
        {
            foreach (AssetViewerTreeNode node in m_selectedNodes)
            {
                if (node.RefMaker != null)
                {
                    // We should only have one object here, but do the 
                    // deref that allows it not to crash if it doesn't
                    hkBaseNode child = node.RefMaker.QuickDeref(0);

                    // If it's unwired, its already removed from the flat list when unparented
                    if (node.Parent == null && (child == null || child.ClassType != hkClassEnum.hkbStateMachine))
                    {
                        // If it's not in the project, delete it
                        if (child != null && child.ParentNodes.RefCount == 0)
                        {
                            hkDataStore.DeleteObject(child);
                        }
                        else
                        {
                            // Otherwise, we can remove it from fview
                            List<AssetViewerTreeNode> list = findInFlatListCache(node);
                            // findInFlatListCache can return null when the node is not a cached
                            // root, so the removal is guarded.
                            if (list != null)
                            {
                                m_flatListCache.Remove(list);
                            }
                        }
                    }
                    else
                    {
                        // If deleting a state, just delete the object
                        if (child != null && child.ClassType == hkClassEnum.hkbStateMachine)
                        {
                            // A state machine is deleted as an object rather than unlinked from
                            // one parent, whether or not it has a tree parent.
                            hkDataStore.DeleteObject(child);
                        }
                        else
                        {
                            // The catch is you can blend/switch to the same generator multiple times
                            // so this object may have multiple children...
                            try
                            {
                                // Reaching this branch means node.Parent is non-null. Parentless
                                // nodes take the first branch unless they are state machines, and
                                // those are deleted just above.
                                hkBaseNode parent = node.Parent.RefMaker.QuickDeref(0);
                                hkDataStore.RemoveThisUse(child, parent);
                            }
                            catch (Exception)
                            {
                                hkDataStore.Log.AddError("Error deleting node " + node.Name);
                            }
                        }
                    }
                }
            }
            
            // Clear node and Asset Viewer lists for next deletion
            m_selectedNodes.Clear();
            hkDataStore.Selection.Clear();
        }

        /// <summary>
        /// True only for a node that roots its own flow-view tree, is not the mapped main root, and
        /// is not a state machine. Any exception while resolving the root's object yields false.
        /// </summary>
        private bool isNodeUnwired(AssetViewerTreeNode node)
        {
            try
            {
                AssetViewerTreeNode treeRoot = getFVRootNode(node);
                hkBaseNode child = treeRoot.RefMaker.QuickDeref(0);

                // You can never delete the actual root node or state machines that are
                // not current the root
                return (treeRoot != m_rootNode) && (treeRoot == node) 
                    && (child.ClassType != hkClassEnum.hkbStateMachine);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region SOCKET HELPER FUNCTIONS

        /// <summary>
        /// Removes, in place, every socket the child cannot fill, walking backwards so that
        /// RemoveAt never shifts entries still to be visited. A null child leaves the list
        /// unchanged. Exact scripting-type matches are tried first. After those come bindable
        /// variables matched by property type, boolean sockets and integer sockets.
        /// </summary>
        private static void FilterSocketInfos(List<SocketInfo> list, hkBaseNode child)
        {
		    // Filter out illegal connections
            if (child == null)
            {
                return;
            }
            for ( int i = list.Count-1; i >= 0; i--)
            {
                SocketInfo info = list[i];
                bool keep = false;
                switch (info.SocketType)
                {
                // Only these three socket kinds can accept a child. Any other SocketType leaves
                // keep false, and the entry is removed.
                case SocketTypeEnum.Array: 
                case SocketTypeEnum.ArrayElement: 
                case SocketTypeEnum.Property:
                    // exact mapping to scripting classes
                    if ( (info.ValType == typeof(Havok.hkbGenerator) && child is hkIGeneratorCLI) ||
                         (info.ValType == typeof(Havok.hkbRegisteredGenerator) && child is hkIGeneratorCLI) ||
                         (info.ValType == typeof(Havok.hkbModifier) && child is hkIModifierCLI) ||
                         (info.ValType == typeof(Havok.hkbTransitionEffect) && child is hkCustomTransitionEffect) ||
                         (info.ValType == typeof(Havok.hkbEventPayload) && child is hkCustomEventPayload) ||
                         (info.ValType == typeof(Havok.hkbCondition) && child is hkCustomCondition))
                    {
                        keep = true;
                    }

                    // generic variable compatibility checks
                    else if (info.ItemType == hkCustomParameterListIterator.ItemTypeEnum.AssignableByBinding)
                    {
                        // drill down into the variable type
                        hkFloatVariable variable = child as hkFloatVariable;
                        if (variable != null)
                        {
                            Type propType = info.PropInfo.PropertyType;
                            // Signed and unsigned variants share one property type. For example, a
                            // UInt16 variable keeps only a socket whose property is short, so a
                            // ushort property is rejected. Any other VariableType leaves keep
                            // false.
                            switch (variable.VariableType)
                            {
                            case hkVariableTypeEnum.Real:
                                keep = (propType == typeof(float));
                                break;
                            case hkVariableTypeEnum.Bool:
                                keep = (propType == typeof(bool));
                                break;
                            case hkVariableTypeEnum.Int8:
                            case hkVariableTypeEnum.UInt8:
                                keep = (propType == typeof(sbyte));
                                break;
                            case hkVariableTypeEnum.Int16:
                            case hkVariableTypeEnum.UInt16:
                                keep = (propType == typeof(short));
                                break;
                            case hkVariableTypeEnum.Int32:
                            case hkVariableTypeEnum.UInt32:
                                keep = (propType == typeof(int));
                                break;
                            }
                        }
                    }
                    // bool
                    else if (info.ItemType == hkCustomParameterListIterator.ItemTypeEnum.Boolean)
                    {
                        // A boolean socket takes a variable only when its VariableType is Bool. An
                        // integer socket takes any hkAttribute.
                        keep = (child is hkFloatVariable) &&
                            (child as hkFloatVariable).VariableType == hkVariableTypeEnum.Bool;
                    }
                    else if (info.ItemType == hkCustomParameterListIterator.ItemTypeEnum.Integer)
                    {
                        keep = (child is hkAttribute);
                    }
                    break;
                }
                if (keep == false)
                {
                    // not a connection it can make so remove it from the list
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Builds the label from the socket's full path. Array sockets get an append marker.
        /// Element and property sockets append the current occupant's Name in parentheses when the
        /// value is a reference that resolves to a node. Example: a property at path P holding node
        /// N reads "P   (N)".
        /// </summary>
        private static string GetSocketInfoDisplayText(SocketInfo info)
        {
		    // prepare the description text
            String text = info.FullPath;
            switch (info.SocketType)
            {
            case SocketTypeEnum.Array:
                text += "   ---Append---";
                break;
            case SocketTypeEnum.ArrayElement:
            case SocketTypeEnum.Property:
                // show the name of the child in the text if it exists
                if (info.Val is hkIRefBase)
                {
                    hkBaseNode val = (info.Val as hkIRefBase).DerefObj(0) as hkBaseNode;
                    if (val != null)
                    {
                        text += "   (" + val.Name + ")";
                    }
                }
                break;
            }
            return text;
        }

        /// <summary>
        /// Returns an empty list when the custom node, its CLI object or its parameter list is
        /// missing. Otherwise RecursiveEnum calls GetSocketInfosCallback for each visited
        /// parameter, passing the list as the first optional data argument.
        /// </summary>
        private static List<SocketInfo> GetSocketInfos(hkICustomNode cnode)
        {
            // simple accessor for reuseable use
            List<SocketInfo> list = new List<SocketInfo>();
            if (cnode != null && cnode.CustomNodeCLI != null && cnode.CustomNodeParmList != null)
            {
                // create an array of socket infos
                hkCustomParameterListIterator.RecursiveEnum(cnode.CustomNodeParmList, cnode.CustomNodeCLI,
                    GetSocketInfosCallback, list, null, null);
            }
            return list;
        }

        /// <summary>
        /// Turns a visited parameter into one SocketInfo. An array seen as a whole (idx -1) becomes
        /// an Array socket for appending, each existing element becomes an ArrayElement socket, and
        /// a call with no array outside that case becomes a Property socket. A call with an array
        /// but a negative idx outside the whole-array case adds nothing.
        /// </summary>
        private static void GetSocketInfosCallback(
            hkCustomParameterList parms, hkCustomParameterListIterator iter,
            hkList<object> array, int idx, 
            object topNode, string fullPath,
            Havok.hkbBindable bindableObj, string bindablePath, 
            object val,
            object optData1, object optData2, object optData3)
        {
            // The list travels through optData1; without it, the callback records nothing.
            List<SocketInfo> list = optData1 as List<SocketInfo>;
            if (list == null)
            {
                return;
            }

            if (iter.IsArray && idx == -1)
            {
                // get_Item is the indexer's getter, so its return type gives the element type
                // rather than the collection type.
                MethodInfo mi = iter.Prop.PropertyType.GetMethod("get_Item");
                Type itemType = mi.ReturnType;
                hkbRoleAttribute attrib = hkAttributeCache.GetCustomAttribute(iter.Prop.PropertyType, typeof(hkbRoleAttribute)) as hkbRoleAttribute;
                
                SocketInfo info = new SocketInfo();
                info.SocketType = SocketTypeEnum.Array;
                info.PropInfo = iter.Prop;
                info.FullPath = fullPath;
                info.ParamList = iter.ParamList;
                info.ParamListIdx = iter.ParamListIdx;
                // The Array socket keeps the parameter-list slot rather than an element, because
                // AssignChild appends a new element to the list stored there.
                info.Array = null;
                info.ArrayIdx = -1;
                info.ValType = itemType;
                info.Val = iter.ParamList.Values[iter.ParamListIdx];
                info.RoleAttrib = attrib;
                info.ItemType = iter.ItemType;
                list.Add(info);
            }
            else if (array != null)
            {
                if (idx >= 0)
                {
                    // type
                    MethodInfo mi = iter.Prop.PropertyType.GetMethod("get_Item");
                    Type itemType = mi.ReturnType;
                    hkbRoleAttribute attrib = hkAttributeCache.GetCustomAttribute(iter.Prop.PropertyType, typeof(hkbRoleAttribute)) as hkbRoleAttribute;
                    
                    SocketInfo info = new SocketInfo();
                    info.SocketType = SocketTypeEnum.ArrayElement;
                    info.PropInfo = iter.Prop;
                    info.FullPath = fullPath;
                    // Element sockets keep the array and the index instead, which AssignChild uses
                    // to reach the reference it re-points.
                    info.ParamList = null;
                    info.ParamListIdx = -1;
                    info.Array = array;
                    info.ArrayIdx = idx;
                    info.ValType = itemType;
                    info.Val = array[idx];
                    info.RoleAttrib = attrib;
                    info.ItemType = iter.ItemType;
                    list.Add(info);
                }
            }
            else
            {
                Type propType = iter.Prop.PropertyType;
                hkbRoleAttribute attrib = hkAttributeCache.GetCustomAttribute(iter.Prop.PropertyType, typeof(hkbRoleAttribute)) as hkbRoleAttribute;
                
                SocketInfo info = new SocketInfo();
                info.SocketType = SocketTypeEnum.Property;
                info.PropInfo = iter.Prop;
                info.FullPath = fullPath;
                info.ParamList = iter.ParamList;
                info.ParamListIdx = iter.ParamListIdx;
                info.Array = null;
                info.ArrayIdx = -1;
                info.ValType = propType;
                info.Val = iter.ParamList.Values[iter.ParamListIdx];
                info.RoleAttrib = attrib;
                info.ItemType = iter.ItemType;
                list.Add(info);
            }
        }

        /// <summary>
        /// Writes the child into the chosen socket and reports success. Array sockets get a newly
        /// created reference of the element type, owned by parent and pointing at child, appended
        /// to the list. Element and property sockets re-point their existing reference, after first
        /// removing the old occupant's ParentNodes entries for this parent. Returns false for a
        /// null socket or child, or for a value that is not a list or a reference. It also returns
        /// false when the new element is not a reference, or when the socket type is unknown.
        /// </summary>
        private bool AssignChild(hkBaseNode parent, hkBaseNode child, SocketInfo info)
        {
            if (info == null || child == null)
            {
                return false;
            }
            switch (info.SocketType)
            {
            case SocketTypeEnum.Array:
                hkList<object> list = info.ParamList.Values[info.ParamListIdx] as hkList<object>;
                if (list != null)
                {
                    object obj = hkCustomParameterListIterator.CreateHighLevelObjectOfType(info.ValType, info.PropInfo);
                    if (obj != null)
                    {
                        hkIRefBase r = obj as hkIRefBase;
                        if (r != null)
                        {
                            list.Add(r);
                            r.SetOwner(parent);
                            r.AddRef(child.ParentNodes);
                            return true;
                        }
                    }
                }
                return false;
            case SocketTypeEnum.ArrayElement:
                {
                    // detach reference to parent - if the element to be replaced is really an array,
                    // and is not empty, then the replacement node might be different
                    hkIRefBase r = info.Array[info.ArrayIdx] as hkIRefBase;
                    if (r != null)
                    {
                        // The old occupant's back-links to this parent are removed before AddRef,
                        // so the replaced node no longer lists the parent. An empty reference
                        // gives null, and the detach step then does nothing.
                        hkBaseNode oldchild = r.DerefObj(0) as hkBaseNode;
                        DetachAllReferencesToSpecificChild(parent, oldchild);
                        
                        // do the assignment
                        r.AddRef(child.ParentNodes);
                        return true;
                    }
                }
                return false;
            case SocketTypeEnum.Property:
                {
                    // detach reference to parent
                    // if the element to be replaced is really an array, and is not empty, then the 
                    // replacement node might be different
                    hkIRefBase r = info.ParamList.Values[info.ParamListIdx] as hkIRefBase;
                    if (r != null)
                    {
                        hkBaseNode oldchild = r.DerefObj(0) as hkBaseNode;
                        DetachAllReferencesToSpecificChild(parent, oldchild);

                        // do the assignment
                        r.AddRef(child.ParentNodes);
                        return true;
                    }
                }
                return false;
            default:
                return false;
            }
        }

        /// <summary>
        /// Removes every entry in oldchild's ParentNodes whose object is this parent, leaving
        /// entries from other parents intact. A null oldchild does nothing.
        /// </summary>
        private void DetachAllReferencesToSpecificChild(hkBaseNode parent, hkBaseNode oldchild)
        {
            if (oldchild != null)
            {
                // Like the custom-node branch of the detach helper, this starts at the last entry
                // and counts down, so removals at h never shift the indices still to be checked.
                for (int h = oldchild.ParentNodes.RefCount - 1; h >= 0; h--)
                {
                    hkICustomNode c = oldchild.ParentNodes.DerefObj(h) as hkICustomNode;
                    if (c != null && c == parent)
                    {
                        oldchild.ParentNodes.RemoveRefAt(h);
                    }
                }
            }
        }
        #endregion
       
        #region GENERATOR CREATION METHODS

        /// <summary>
        /// Shows the animation chooser modally and returns its selection. It returns null when the
        /// dialog closes with anything other than OK, and the form is disposed in both cases.
        /// </summary>
        private List<hkAnimation> getAnimsFromUserSelection()
        {
            List<hkAnimation> selectedAnims = null;
            hkChooseAnimationForm choose = new hkChooseAnimationForm("", true);

            // if the user hit ok, then store the selection
            if (choose.ShowDialog() == DialogResult.OK)
            {
                selectedAnims = choose.GetAnimSelection();
            }
            choose.Dispose();

            return selectedAnims;
        }

        /// <summary>
        /// Prompts for animations, then builds clips from them and lays them out as an unwired tree
        /// at (x, y), all inside one undo group. Cancelling the prompt creates nothing and opens no
        /// undo group.
        /// </summary>
        private void addUnwiredClipNodesFromPrompt(int x, int y)
        {
            // get anims
            List<hkAnimation> anims = getAnimsFromUserSelection();
            
            // if the user has selected anything...
            if (anims == null)
            {
                return;
            }

            // from those selected anims create the required clips
            hkUndoSystem.BeginGroup(kAddClip);

            // now create a clip and add it to its respective parent
            List<hkClip> clips = createClipsFromAnims(anims);

            // create a unattached tree from the animations
            addUnwiredClipTreeNodes(x, y, clips);
            
            hkUndoSystem.EndGroup(kAddClip);
        }
        #endregion

    }
}
