#define ANTS
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using LanroRen.AssetViewer;

namespace LanroRen
{
    public partial class hkFlowView : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        public void RebuildActiveItems()
        {
            m_allActiveItems.Clear();
            List<hkIRefFileItem> activeItems = hkDataStore.Behaviors.EnumItems(-1, typeof(LanroRen.AssetViewer.hkBehaviorGraph), "", 1, -1);
            foreach (hkBehaviorGraph behavior in activeItems)
            {
                if (behavior.IsInTransitionCLI)
                {
                    int transitionIdx = behavior.GetActiveTransitionIdx();
                    if (transitionIdx > -1 && transitionIdx < behavior.Transitions.RefCount)
                    {
                        m_allActiveItems[behavior] = behavior.Transitions.Deref(transitionIdx);
                    }
                }
                else if (behavior.ActiveStateIdxCLI != -1)
                {
                    int stateIdx = behavior.GetActiveStateIdx();
                    if (stateIdx != -1 && stateIdx < behavior.States.RefCount)
                    {
                        m_allActiveItems[behavior] = behavior.States.Deref(stateIdx);
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.Focus();                                          //capture focus!
            m_origMouseX = e.X;
            m_origMouseY = e.Y;
            m_lastMouseX = e.X;
            m_lastMouseY = e.Y;
            TransformScreenToPoint(e.X, e.Y, out m_origMouseXi, out m_origMouseYi);
            m_lastMouseXi = m_origMouseXi;
            m_lastMouseYi = m_origMouseYi;

            // stop tooltip timer ...
            m_hoverTimer.Stop();
            m_toolTip.m_active = false;

            AssetViewerTreeNode hitNode;
            HitTestEnum hit = HitTestAllNodes(m_lastMouseXi, m_lastMouseYi, out hitNode);
            if (hit == HitTestEnum.None)
            {
                m_mouseState.SetStateNone(e.X, e.Y);                      // or we enter into an area selection state ...
            }
            else if (hit == HitTestEnum.ColorSwatch)
            {
                m_mouseState.SetState(MouseControlStateEnum.InColorPicker, hitNode);
            }
            else if (hit == HitTestEnum.PlusMinus)
            {
                m_mouseState.SetState(MouseControlStateEnum.HitPlusMinus, hitNode);
            }
            else if (hit == HitTestEnum.DragArea)
            {
                if (!hitNode.CanDisconnect())
                    m_mouseState.SetState(MouseControlStateEnum.None, hitNode);
                else if (e.Button == MouseButtons.Left)
                    m_mouseState.SetState(MouseControlStateEnum.DrawingConnectionLine, hitNode);
            }
            else
                m_mouseState.SetState(MouseControlStateEnum.None, hitNode);

            Refresh();
        }


        private void keyControlMouseSelection(AssetViewerTreeNode clickedNode, ref List<AssetViewerTreeNode> selnList)
        {
            if (Control.ModifierKeys == Keys.Control) // xor 
            {
                if (selnList.Contains(clickedNode))
                    selnList.Remove(clickedNode);
                else
                    selnList.Add(clickedNode);
            }
            else if (Control.ModifierKeys == Keys.Shift) // or
            {
                if (!selnList.Contains(clickedNode))
                    selnList.Add(clickedNode);

            }
            else if (Control.ModifierKeys == Keys.Alt) // and
            {
                if (selnList.Contains(clickedNode)) 
                    selnList.Remove(clickedNode);

            }
            else if (Control.ModifierKeys != (Keys.Control)
                    && Control.ModifierKeys != (Keys.Shift | Keys.Alt)
                    && Control.ModifierKeys != (Keys.Shift))
            {
                selnList.Clear();
                selnList.Add(clickedNode);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            this.Cursor = Cursors.Default;
            if (m_mouseState.GetState() == MouseControlStateEnum.PanZoom)
            {
#if ANTS
                m_antsTimer.Stop();
                m_lineP2 = null;
#endif
                this.Refresh();
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                //if + sign, expand/collapse
                // plus inside or not?
                AssetViewerTreeNode hitNode;
                float hx, hy;
                TransformScreenToPoint(e.X, e.Y, out hx, out hy);
                HitTestEnum hit = HitTestAllNodes(hx, hy, out hitNode);
                if (hit == HitTestEnum.PlusMinus)
                {
                    // is this node linked to another node?
                    if (hitNode.classType == (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_QualifiedState)
                    {
                        AssetViewerTreeNode childBehavior = hitNode.GetChildBehavior();
                        if (childBehavior != null)
                        {
                            selectNode(childBehavior);
                            startFlowView(StartConfig.RootToSelected);
                        }
                    }
                    else
                    {
                        if (hitNode.IsExpanded)
                            CollapseNode(hitNode);
                        else
                            ExpandNode(hitNode);
                    }
                }
                else if (hit == HitTestEnum.ColorSwatch && !MouseMoved(e))
                {
                    clearSelectedNodes();
                    m_selectedNodes.Add(hitNode);
                    doGhostView();
                }
                else if ((m_mouseState.GetState() == MouseControlStateEnum.DrawingConnectionLine) && hitNode != null)
                {
                   clearSelectedNodes();
                   AssetViewerTreeNode nodeFromParent = m_mouseState.GetNode();
                   this.attachChildToParent(e, ref nodeFromParent, ref hitNode);
                   m_selectedNodes.Add(hitNode);
                   m_selectedNodes.Add(nodeFromParent);
                   m_selectionDirty = true;

                   localToGlobalSelection();
                }
                else if (m_mouseState.GetState() == MouseControlStateEnum.DrawingSelectionRectangle)
                {
                   m_mouseState.SetSelectionP2(e.X, e.Y);
                   getSelectedNodesFromRect();
                   localToGlobalSelection();
                }
                else if (hitNode != null && !MouseMoved(e))
                {
                    keyControlMouseSelection(hitNode, ref m_selectedNodes);
                    localToGlobalSelection();
                }
                else if (!(Control.ModifierKeys == Keys.Control)
                    && !(Control.ModifierKeys == (Keys.Shift | Keys.Alt))
                    && !(Control.ModifierKeys == Keys.Shift)&& (m_mouseState.GetState() != MouseControlStateEnum.DraggingTree))
                {
                    clearSelection();
                }

            }
            else if (e.Button == MouseButtons.Right)
            {
                m_hoverTimer.Stop();

                AssetViewerTreeNode hitNode;
                float hx, hy;
                TransformScreenToPoint(e.X, e.Y, out hx, out hy);
                HitTestEnum hit = HitTestAllNodes(hx, hy, out hitNode);

                if (hit == HitTestEnum.ColorSwatch)
                {
                    if (hitNode.RefMaker != null)
                    {
                        ShowColorPicker(hitNode);
                    }
                    keyControlMouseSelection(hitNode, ref m_selectedNodes);
                    localToGlobalSelection();
                }
                else if (hit == HitTestEnum.DragArea)
                {
                    if (!m_selectedNodes.Contains(hitNode))
                    {
                        m_selectedNodes.Clear();
                        m_selectedNodes.Add(hitNode);
                        localToGlobalSelection();
                    }

                    AssetViewerTreeNode child = hitNode;                        // selectedNode got hijacked by hkDataStore.Selection!
                    AssetViewerTreeNode parent = child.Parent;
                    if (parent.CanDisconnectChildren() && child.CanDisconnect())
                    {
                        showDisconnectMenu(e);
                    }
                }
                else if (hitNode != null)
                {
                    if (!m_selectedNodes.Contains(hitNode))
                    {
                        m_selectedNodes.Clear();
                        m_selectedNodes.Add(hitNode);
                        localToGlobalSelection();
                    }
                    showContextMenu(e);
                }
                else
                {
                    clearSelectedNodes();
                    showBlankAreaMenu(e);
                    localToGlobalSelection();
                }              
            }

            this.m_mouseState.SetState(MouseControlStateEnum.None, null);
#if ANTS
            m_antsTimer.Stop();
            m_lineP2 = null;
#endif
            this.Refresh();
        }

        private void getSelectedNodesFromRect() 
        {
            if (!(Control.ModifierKeys == Keys.Control)
                    && !(Control.ModifierKeys == Keys.Shift)
                    && !(Control.ModifierKeys == Keys.Alt)
                    && !(Control.ModifierKeys == (Keys.Shift | Keys.Alt)))
            {
                clearSelectedNodes();
            }

            foreach (List<AssetViewerTreeNode> lavtn in m_flatListCache)
            {
                foreach (AssetViewerTreeNode tn in lavtn)
                {
                    if (CheckInBoundsRect(tn, m_mouseState.SelectionRectangleP1, m_mouseState.SelectionRectangleP2))
                    {
                        //ctrl -> toggle selection. shiftonly -> add to selection
                        // shift+alt -> remove from selection
                        if (Control.ModifierKeys == Keys.Control)
                        {
                            if (!m_selectedNodes.Contains(tn))
                                m_selectedNodes.Add(tn);
                            else
                                m_selectedNodes.Remove(tn);
                        }
                        else if (Control.ModifierKeys == Keys.Shift)
                        {
                            if (!m_selectedNodes.Contains(tn))
                                m_selectedNodes.Add(tn);
                        }
                        else if (Control.ModifierKeys == (Keys.Shift | Keys.Alt))
                        {
                            if (m_selectedNodes.Contains(tn))
                                m_selectedNodes.Remove(tn);
                        }
                        else if (!m_selectedNodes.Contains(tn))
                        {
                            m_selectedNodes.Add(tn);
                        }                       
                    }
                }
            }
        
        }


        protected void localToGlobalSelection()
        {
            //- - - - -update our global hkDataStore.Selection herein - - - - - - - - - 
            hkUndoSystem.BeginGroup("Select States");

            hkDataStore.Selection.Clear();
            m_assetViewer.TreeViewCharacters.ReferencedNodes.Clear();

            if (m_rootNode != null)
            {
                List<hkBaseNode> allSelectedItems = new List<hkBaseNode>();
                for (int i = 0; i < m_selectedNodes.Count; i++)
                {
                    AssetViewerTreeNode atn = m_selectedNodes[i];
                    if (atn.RefMaker != null)
                    {
                        hkBaseNode bn = atn.RefMaker.QuickDeref(0);
                        if (bn != null)
                        {
                            if (!allSelectedItems.Contains(bn))
                            {
                                m_assetViewer.FVSelectionNode = atn;
                                m_assetViewer.Selection_AddRef(bn, atn);
                                allSelectedItems.Add(bn);
                            }
                            else
                            {
                                m_selectedNodes.RemoveAt(i);
                                --i;
                            }
                        }
                    }
                }
            }

            m_selectionDirty = false;

            hkMessagePump.Send(this, "SelectionChange");
            hkUndoSystem.EndGroup("Select States");

            this.Refresh();
        }

        //  true if the mouse moved beyond a small threshold from orig position
        public bool MouseMoved(MouseEventArgs e)
        {                       
            return ((m_origMouseX - e.X)*(m_origMouseX - e.X) + (m_origMouseY - e.Y)*(m_origMouseY - e.Y) > kMouseMoveDeadZone);              
        }

        private void OnHoverTimer(Object obj, EventArgs ea)
        {
            // get mouse position, aggregate, and calculate a tooltip ...
            float fx, fy;
            TransformScreenToPoint(m_ToolX, m_ToolY, out fx, out fy);
            calculateToolTip(fx, fy, m_ToolX, m_ToolY);
            m_hoverTimer.Stop();
        }

        private void handleToolTip(MouseEventArgs e)
        {
            if (m_ToolX == -1)
            {
                m_ToolX = e.X;
                m_ToolY = e.Y;
            }
            if ((m_ToolX - e.X) * (m_ToolX - e.X) + (m_ToolY - e.Y) * (m_ToolY - e.Y) > kToolTipDeadZone)
            {
                if (this.Focused)
                {
                    m_ToolX = e.X;            // changed so do a new tip ...
                    m_ToolY = e.Y;
                    m_hoverTimer.Stop();
                    m_hoverTimer.Interval = kHoverInterval;
                    m_hoverTimer.Start();
                }
                else
                    m_hoverTimer.Stop();
            }
        }


        protected override void OnMouseMove(MouseEventArgs e)
        {
            handleToolTip(e);

            if (!MouseMoved(e))
                return;                 //button is pressed so the assumption is that this is a click, not a drag.
            
            if (e.Button == MouseButtons.Left)
            {
                this.Cursor = Cursors.Default;                
                // move selected .. or ... line from socket?
                if (m_mouseState.GetState() == MouseControlStateEnum.DrawingConnectionLine && MouseMoved(e))
                {
                    m_selectedNodes.Clear();
                    m_selectedNodes.Add(m_mouseState.GetNode());
#if ANTS
                    m_lineP2 = new Point(e.X, e.Y);
#endif
                }
                else if (m_mouseState.GetState() == MouseControlStateEnum.DrawingSelectionRectangle)
                {
                    m_mouseState.SetSelectionP2(e.X, e.Y);
                }
                else if (m_mouseState.GetNode() == null && m_mouseState.GetState() == MouseControlStateEnum.None)
                {
                    m_mouseState.SetDrawingSelectionRectangle(e.X, e.Y);
                }
                // tree dragging
                else if (m_mouseState.GetState() == MouseControlStateEnum.DraggingTree)
                {
                    moveSubTree(e, ref m_selectedNodes);
                    m_lastMouseX = e.X;
                    m_lastMouseY = e.Y;
                }
                // grabbing selected tree and moving it
                else if (m_mouseState.GetState() == MouseControlStateEnum.None && m_mouseState.GetNode() != null)
                {
                    // turn off tooltip if we're moving trees around ...
                    m_toolTip.m_active = false;

                    AssetViewerTreeNode atn = m_mouseState.GetNode();

                    if (!m_selectedNodes.Contains(atn))
                    {
                        m_selectedNodes.Clear();
                        m_selectedNodes.Add(atn);
                        localToGlobalSelection();
                    }
                    moveSubTree(e, ref m_selectedNodes);


                    m_mouseState.SetState(MouseControlStateEnum.DraggingTree, null);
                    m_lastMouseX = e.X;
                    m_lastMouseY = e.Y;
                }
                this.Refresh();
            }
            else if (e.Button == (MouseButtons.Middle) || e.Button == (MouseButtons.Left | MouseButtons.Right))
            {
                this.Cursor = Cursors.NoMove2D;
                
                // stop tooltip timer ...
                m_hoverTimer.Stop();
                m_toolTip.m_active = false;

                m_offsetX += m_lastMouseXi - m_origMouseXi;
                m_offsetY += m_lastMouseYi - m_origMouseYi;

                TransformScreenToPoint(e.X, e.Y, out m_lastMouseXi, out m_lastMouseYi);

                m_mouseState.SetState(MouseControlStateEnum.PanZoom, null);
                this.Refresh();
            }
            else if (e.Button == MouseButtons.Right)           //zooming
            {
                this.Cursor = kZoomCursor;



                // stop tooltip timer ...
                m_hoverTimer.Stop();
                m_toolTip.m_active = false;

                           
                float zoomChange = e.Y - m_lastMouseY;

                // calculates zoom at mouse down point, not at current point, so it's more intuitive
                Zoom(zoomChange, e.X, e.Y, false);

                m_lastMouseY = e.Y;
                m_mouseState.SetState(MouseControlStateEnum.PanZoom, null);
                this.Invalidate();
            }
        }

        private void moveSubTree(System.Windows.Forms.MouseEventArgs e, ref List<AssetViewerTreeNode> nodesList) 
        {
            float x, y;
            TransformScreenToPoint(e.X, e.Y, out x, out y);
            float prevx, prevy;
            TransformScreenToPoint(m_lastMouseX, m_lastMouseY, out prevx, out prevy);
            float diffx = x - prevx;
            float diffy = y - prevy;

            // apply change
            List<AssetViewerTreeNode> nodesToUpdate = new List<AssetViewerTreeNode>();
            foreach (AssetViewerTreeNode clickedNode in nodesList)
            {
                AssetViewerTreeNode rootNode = this.getFVRootNode(clickedNode);
                List<AssetViewerTreeNode> rootFlatList =
                    this.findInFlatListCache(rootNode);
                if (rootFlatList != null)
                {
                    foreach (AssetViewerTreeNode flatNode in rootFlatList)
                    {
                        if (!nodesToUpdate.Contains(flatNode))
                        {
                            nodesToUpdate.Add(flatNode);
                            NodeInfo ni = flatNode.Tag as NodeInfo;
                            ni.step.X += diffx;
                            ni.step.Y += diffy;
                        }
                    }
                }
            }
            this.Refresh();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || MouseMoved(e) || m_selectedNodes.Count == 0)
            {
                return;
            }
            AssetViewerTreeNode hitTreeNode = m_selectedNodes[m_selectedNodes.Count-1];
            if ((m_mouseState.GetState() != MouseControlStateEnum.HitPlusMinus) && // make sure click is not by pluse/minus box
                (hitTreeNode.classType == (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_QualifiedState))
            {
                AssetViewerTreeNode childBehavior = hitTreeNode.GetChildBehavior();
                if (childBehavior != null)
                {
                    selectNode(childBehavior);
                    startFlowView(StartConfig.RootToSelected);
                    m_mouseState.SetState(MouseControlStateEnum.None, null);
                    return;
                }
            }
            else if ((m_mouseState.GetState() != MouseControlStateEnum.HitPlusMinus) &&
                (hitTreeNode.classType != (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_QualifiedState))
            {
                if (hitTreeNode.IsExpanded)
                    CollapseNode(hitTreeNode);
                else
                    ExpandNode(hitTreeNode);
            }
        }

        private bool RectsIntersect(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
        {
            if (((ax + aw) < bx) ||
                ((ay + ah) < by) ||
                (ax > (bx + bw)) ||
                (ay > (by + bh))) return false;

            return true; // in all other situations, there must be intersection ..
        }

        private bool CheckInBoundsRect(AssetViewerTreeNode tn, Point p1, Point p2)
        {
            // flow
            if (tn.Parent != null && (!(tn.Parent).IsExpanded))
            {
                return false;
            }

            // unproject points into the space (this only works if it's not in a flow expansion ...
            float wx1;
            float wy1;
            TransformScreenToPoint(p1.X, p1.Y, out wx1, out wy1);

            float wx2;
            float wy2;
            TransformScreenToPoint(p2.X, p2.Y, out wx2, out wy2);

            float rectX, rectY;
            // check for max and min (or min and max)
            rectX = ((wx1 < wx2) ? wx1 : wx2);
            rectY = ((wy1 < wy2) ? wy1 : wy2);

            // calculate deltas
            float rectHeight = Math.Abs(wy2 - wy1);
            float rectWidth = Math.Abs(wx2 - wx1);


            // import the node's position and width
            NodeInfo info = tn.Tag as NodeInfo;
            PointF pos = info.step;
            float nodeWidth = GetNodeWidth(tn);

            if (RectsIntersect(pos.X, pos.Y, nodeWidth, m_nodeHeight, rectX, rectY, rectWidth, rectHeight))
            {
                return true;
            }
            return false;
        }


        private void attachChildToParent(MouseEventArgs e, ref AssetViewerTreeNode avChildNode, ref AssetViewerTreeNode avParentNode)
        {
            if (avParentNode == null || avChildNode == null)
                return;

            if (avChildNode == avParentNode        // cannot attach node to itself!
                || avChildNode.Parent == avParentNode || avChildNode.classType == (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_RootState
                || avParentNode.classType == (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_Rule || avChildNode.classType == (hkClassEnum)CharacterToolsDllNative.hkClassEnum.HKCT_Condition
                || avChildNode.RefMaker == null || avParentNode.RefMaker == null)
                return;


            hkBaseNode  bnParent = avParentNode.RefMaker.QuickDeref(0);
            hkBaseNode bnChild = avChildNode.RefMaker.QuickDeref(0);
            
            // custom node?
            if (bnParent is LanroRen.AssetViewer.hkICustomNode)
            {
                this.attachChildToCustomNode(avChildNode, bnChild, avParentNode, bnParent, e);
            }
            // blend?
            else if (bnParent is LanroRen.AssetViewer.hkBlend)
            {
                this.attachChildToBlend(avChildNode, bnChild, avParentNode, bnParent, e);
            }            
            else //not a  special node so do it normally
            {
                m_assetViewer.GetCurrentTreeView().BeginUpdate();
                m_ignoreAVMessages = true;

                hkUndoSystem.BeginGroup(kReparentChild);
                this.attachChildToParentHelper(avChildNode, avParentNode);
                
                m_ignoreAVMessages = false;
                m_assetViewer.GetCurrentTreeView().EndUpdate();
                hkUndoSystem.EndGroup(kReparentChild);
            }
        }
        
        private void attachChildToCustomNode(AssetViewerTreeNode avChildNode, 
                                            hkBaseNode childBaseNode,
                                            AssetViewerTreeNode avParentNode,
                                            hkBaseNode parentBaseNode,
                                            MouseEventArgs e)
        {

            hkICustomNode customNode = parentBaseNode as LanroRen.AssetViewer.hkICustomNode;
            if (customNode == null) 
            {
                return;
            }


            List<SocketInfo> socketInfos = GetSocketInfos(customNode);
            FilterSocketInfos(socketInfos, childBaseNode);
            if (socketInfos.Count == 0)
            {
                return;
            }

            this.m_connectCtxtMenu.MenuItems.Clear();
            this.m_connectCtxtMenu.Tag = new hkConnectionData(avChildNode, avParentNode);
            // e.g., if there are 3 allowable sockets to drag to, we should give 3 options starting at index 0
            for (int i = 0; i < socketInfos.Count; i++)
            {
                string menuItemText = GetSocketInfoDisplayText(socketInfos[i]);
                m_connectCtxtMenu.MenuItems.Add(menuItemText, new EventHandler(OnConnectCtxtMenu));
                m_connectCtxtMenu.MenuItems[i].Tag = i;
            }

            Point screenPt = new Point(e.X, e.Y);
            m_connectCtxtMenu.Show(this, screenPt);
        }
        private void attachChildToBlend(AssetViewerTreeNode avChildNode, 
                                            hkBaseNode childBaseNode,  
                                            AssetViewerTreeNode avParentNode,
                                            hkBaseNode parentBaseNode,
                                            MouseEventArgs e)
        {
            this.m_connectCtxtMenu.MenuItems.Clear();
            this.m_connectCtxtMenu.Tag = new hkConnectionData(avChildNode, avParentNode);

            m_assetViewer.GetCurrentTreeView().BeginUpdate();
            m_ignoreAVMessages = true;

            hkUndoSystem.BeginGroup(kReparentChild);
            this.attachChildToParentHelper(avChildNode, avParentNode);

            m_ignoreAVMessages = false;
            m_assetViewer.GetCurrentTreeView().EndUpdate();
            hkUndoSystem.EndGroup(kReparentChild);
        }

        private void OnConnectCtxtMenu(Object sender, EventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            int idx = (int)menuItem.Tag;
            Menu menu = menuItem.Parent;
            hkConnectionData connection = menu.Tag as hkConnectionData;
            AssetViewerTreeNode avParentNode = connection.m_parentNode;
            AssetViewerTreeNode avChildNode = connection.m_childNode;
            
            hkUndoSystem.BeginGroup(kReparentChild);
            m_assetViewer.GetCurrentTreeView().BeginUpdate();
            m_ignoreAVMessages = true;
         
            this.attachChildToParentHelper(avChildNode, avParentNode, idx);
                                        
            m_ignoreAVMessages = false;
            m_assetViewer.GetCurrentTreeView().EndUpdate();
            hkUndoSystem.EndGroup(kReparentChild);
        }

     
        private void connectIntoBlendIndex(int idx, 
                                            AssetViewerTreeNode avParentNode,
                                            AssetViewerTreeNode avChildNode) 
        {
            hkBaseNode bnParent = avParentNode.RefMaker.QuickDeref(0);
            hkBlend bnBlend = bnParent as hkBlend;
            hkBaseNode bnAffected = bnBlend.ChildNodes.QuickDeref(idx);
            AssetViewerTreeNode lastAffectedAVTN = null;
            foreach (AssetViewerTreeNode atn in avParentNode.Nodes)
            {
                if (atn.Text == bnAffected.ItemName)
                {
                    lastAffectedAVTN = atn;
                    break;
                }
            }            
            this.m_assetViewer.GetCurrentTreeView().BeginUpdate();
            m_ignoreAVMessages = true;
            {
                hkBaseNode bnChild = avChildNode.RefMaker.QuickDeref(0);
                bnBlend.ChildNodes.SetRef(idx, bnChild.ParentNodes);
                hkMessagePump.Send(this, "FrameworkDataChange", this, "BlendCLI", -1);
                hkMessagePump.Send(this, "FrameworkDataChangeEnd");     // causes actual rebuild of the decompressed animation, etc
           
                createScratchTree(lastAffectedAVTN, (lastAffectedAVTN.Tag as NodeInfo).step.X, (lastAffectedAVTN.Tag as NodeInfo).step.Y);

                m_ignoreAVMessages = false;
                m_assetViewer.GetCurrentTreeView().EndUpdate();
                hkUndoSystem.EndGroup(kReparentChild);

            }
        }

        private void detachChildTree(AssetViewerTreeNode childAvNode, 
                                    Nullable<float> newX, Nullable<float> newY) 
        {
            if (childAvNode == null || childAvNode.Parent == null)
                return;

            AssetViewerTreeNode parentNode = childAvNode.Parent;
            hkBaseNode bnChild = childAvNode.RefMaker.QuickDeref(0);

            if (parentNode.CanDisconnectChildren())
            {
                hkUndoSystem.BeginGroup(kDetachChildFromParent);
                this.detachChildBaseNodeFromParentBaseNode(parentNode.RefMaker.QuickDeref(0), bnChild);
                // by default, the newx and newy used in this function are nullable -- so on the call side, we expand the new tree's position from the old one ...
                // hence, the first branch is on the new tree from "disconnect menu" being disconnected and expanded..., second is when it's already parentless and due for renovation
                if (newX != null && newY != null)
                {
                    createScratchTree(childAvNode, (float)newX, (float)newY);
                }
                else
                {
                    createScratchTree(childAvNode,
                        (childAvNode.Tag as NodeInfo).step.X + 5,
                        (childAvNode.Tag as NodeInfo).step.Y - 5
                        );
                }
                hkUndoSystem.EndGroup(kDetachChildFromParent);
            }
        }

        private void showDisconnectMenu(MouseEventArgs e)
        {   
            Point screenPt = new Point(e.X, e.Y);
            this.m_disconnectCtxtMenu.Show(this, screenPt);
        }



        private void showContextMenu(MouseEventArgs e)
        {
            if (m_selectedNodes.Count > 0)
            {
                AssetViewerTreeNode hitTreeNode = m_selectedNodes[m_selectedNodes.Count - 1];
             
                m_assetViewer.RightClickNode = hitTreeNode;
                m_assetViewer.LastClickNode = hitTreeNode; // this should not interfere with anything else as this node is coming directly from our m_treeView.
                if (m_selectedNodes.Count > 1)
                {
                    m_assetViewer.DoSaveCtxt();
                }
                else
                {
                    m_assetViewer.treeView_OnBeforeContextMenu(hitTreeNode);
                }
                
                if (hitTreeNode.ContextMenuStrip != null)
                {
                    hitTreeNode.ContextMenuStrip.Show(this, e.X, e.Y);
                }
            }

        }

        private void showBlankAreaMenu(MouseEventArgs e)
        {
            contextMenuStrip1.Show(this, e.X, e.Y);
        }

        private void OnDisconnectCtxtMenu(Object sender, EventArgs e)
        {
            foreach (AssetViewerTreeNode clickedOnNode in m_selectedNodes)
            {
                if (clickedOnNode.Parent != null)
                {
                    AssetViewerTreeNode parentNode = clickedOnNode.Parent;
                    if (parentNode.CanDisconnectChildren())
                    {
                        this.detachChildTree(clickedOnNode, null, null);
                    }
                }
            }
        }
        private void Zoom(float zoomChange, int mouseX, int mouseY, bool wheel)
        {
            float x1, y1;
            if (wheel)
            {
                TransformScreenToPoint(mouseX, mouseY, out x1, out y1);
            }
            else
            {
                TransformScreenToPoint(m_origMouseX, m_origMouseY, out x1, out y1);
            }
            if (!m_reverseZoomDirection)
                zoomChange = -zoomChange;
            if (!wheel)
                zoomChange = zoomChange / 250.0f;
            if (zoomChange > 0.5f)
                zoomChange = 0.5f;
            if (zoomChange < -0.5f)
                zoomChange = -0.5f;

            // weight zoomFactor, and cap zooming
            zoomChange = 1.0f + zoomChange;
            m_zoom *= zoomChange;
            if (m_zoom > 25.0f)
                m_zoom = 25.0f;
            if (m_zoom < 0.002f)
                m_zoom = 0.002f;                                //so we can't zoom in reverse ...


            // project back into the space coordinates
            float x2, y2;
            if (wheel)
            {
                TransformScreenToPoint(mouseX, mouseY, out x2, out y2);
            }
            else
            {
                TransformScreenToPoint(m_origMouseX, m_origMouseY, out x2, out y2);
            }

            // move the zoom center back to where it needs to be for that point to remain where it is.
            m_offsetX += x2 - x1;
            m_offsetY += y2 - y1;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            float zoomChange = e.Delta * -0.001f;
            Zoom(zoomChange, e.X, e.Y, true);

            this.Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {   // this is not used
        }

        protected bool OnGlobalKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F && e.Alt == false && e.Control == false && e.Shift == false)
            {
                startFlowView(StartConfig.RootToParentBehavior);
                return true;
            }
            else if (e.KeyCode == Keys.F && e.Alt == false && e.Control == false && e.Shift == true)
            {
                startFlowView(StartConfig.RootToSelected);
                return true;
            }


            // limit scope to just within the flowview!
            if (!this.IsFlowViewShowing())
                return false;

            //- - - - - -- - - - - - -- - - - - -- - - - - -- - - - - -- - - - - -- - - - - -

            if (e.KeyCode == Keys.Delete)
            {
                if (m_selectedNodes.Count == 0)
                    return false;
                else
                {
                    foreach (AssetViewerTreeNode node in m_selectedNodes)
                    {

                        if (isNodeUnwired(node))
                        {
                            DialogResult buttonPressed = MessageBox.Show(this, kMsgUnwired, kConfirmDel, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            if (buttonPressed == DialogResult.No)
                            {
                                e.Handled = true;           // we need to set this here, since it takes effect before we show the dialog, so the reset won't catch
                                return true;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    //delete with callout for undo ...
                    hkUndoSystem.BeginGroup("Delete Selected Nodes");
                    this.deleteSelectedNodes();
                    hkUndoSystem.EndGroup("Delete Selected Nodes");
                    e.Handled = true;                               // without this, the treeView takes the focus back, and the Selection update doesn't go through!!!!!!                   
                    return true;
                }
            }

            // zoom extents
            if (e.KeyCode == Keys.Z && e.Shift == true && e.Alt == false && e.Control == false)
            {
                ZoomExtentsAll(true);
                e.Handled = true;
                return true;
            }
            else if (e.KeyCode == Keys.Z && (e.Modifiers & Keys.Alt) != 0)
            {
                ZoomExtentsSelected(true);
                e.Handled = true;
                return true;
            }
            // select all
            if ((e.KeyCode == Keys.A)
                && ((e.Modifiers & Keys.Control) != 0))
            {
                this.SelectAll();
                e.Handled = true;
                return true;
            }


            return false;
        }
    }
}
