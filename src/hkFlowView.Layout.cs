/*
 * Lays out, animates, hit-tests and paints the flow view's node trees. Per-node layout state lives
 * in a NodeInfo object stored in each tree node's Tag and is created on first use. computeLayout
 * runs the passes in a fixed order: measure widths, stack nodes vertically, place columns
 * horizontally, store bounding boxes, rotate or mirror into the chosen orientation, re-anchor on a
 * focal node, then set hidden flags. Animation snapshots the current positions (step) into source
 * and target, and StepNodeAnimation blends between them. Mouse input goes through the inverse
 * zoom/offset transform and then through the per-node hit tests.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace LanroRen {
    public partial class hkFlowView : UserControl, hkIRefMessage, hkIMessageListeningDistance {

        /// <summary>
        /// Does nothing unless the node's referenced object implements hkIWireRenderColor. On OK
        /// the colour is set and enabled between hkUndoSystem.Disable and Enable, unlike
        /// doGhostView, which wraps its toggle in a named undo group.
        /// </summary>
        private void ShowColorPicker(AssetViewerTreeNode avTn) {
            hkBaseNode node = avTn.RefMaker.QuickDeref(0);
            if (!(node is hkIWireRenderColor)) {
                return;
            }

            ColorDialog d = new ColorDialog();
            DialogResult r = d.ShowDialog();
            if (r == DialogResult.OK) {
                hkUndoSystem.Disable();
                (node as hkIWireRenderColor).WireRenderColor = d.Color;
                (node as hkIWireRenderColor).WireRenderColorEnabled = true;
                hkUndoSystem.Enable();
                // The list is only broadcast when the node was newly added. An already listed node
                // still gets the new colour through the Refresh below.
                if (!m_ghostsToRenderList.Contains(node)) {
                    m_ghostsToRenderList.Add(node);
                    hkMessagePump.Send(this, "GhostListToRenderInViewport", m_ghostsToRenderList);
                }
                Refresh();
            }
        }

        /// <summary>
        /// Acts only on the first selected node, toggling whether its wire render colour is enabled
        /// and keeping m_ghostsToRenderList in step with that flag.
        /// </summary>
        private void doGhostView() {
            if (m_selectedNodes.Count == 0) {
                return;
            }
            AssetViewerTreeNode avTn = m_selectedNodes[0];
            if (avTn.RefMaker != null) {
                hkBaseNode node = avTn.RefMaker.QuickDeref(0);
                if (node is hkIWireRenderColor) {
                    hkIWireRenderColor hasColor = node as hkIWireRenderColor;
                    if (hasColor.WireRenderColorEnabled) {
                        // Disabling removes the node from the ghost list. Enabling adds it once,
                        // so repeated toggles never duplicate an entry.
                        m_ghostsToRenderList.Remove(node);
                        hkUndoSystem.BeginGroup("Remove Wire Render Color");
                        hasColor.WireRenderColorEnabled = false;
                        hkUndoSystem.EndGroup("Remove Wire Render Color");
                    } else {
                        if (!m_ghostsToRenderList.Contains(node)) {
                            m_ghostsToRenderList.Add(node);
                        }
                        hkUndoSystem.BeginGroup("Add Wire Render Color");
                        hasColor.WireRenderColorEnabled = true;
                        hkUndoSystem.EndGroup("Add Wire Render Color");
                    }
                    // Broadcast after either branch so listeners always receive the updated list.
                    hkMessagePump.Send(this, "GhostListToRenderInViewport", m_ghostsToRenderList);
                }
            }
        }

        /// <summary>
        /// Sets each node's step position to a blend of source and target. Steps outside 0..1 are
        /// ignored. Reads NodeInfo straight from Tag, so every node in the list needs one already.
        /// </summary>
        private void StepNodeAnimation(List<AssetViewerTreeNode> flatList, float step) {
            if (step < 0.0f || step > 1.0f) {
                return;
            }

            for (int i = 0; i < flatList.Count; i++) {
                NodeInfo info = flatList[i].Tag as NodeInfo;
                // At the final step the target is copied exactly instead of interpolated, so the
                // animation ends precisely on the target layout.
                if (step == 1.0f) {
                    info.step.X = info.target.X;
                    info.step.Y = info.target.Y;
                } else {
                    info.step.X = DoLerp(info.source.X, info.target.X, step);
                    info.step.Y = DoLerp(info.source.Y, info.target.Y, step);
                }
            }
        }

        private void antsTimer_Tick(object sender, EventArgs e) {
            // Counts down and wraps to 1000000 when it goes below zero, so the offset never
            // becomes negative.
            m_antsOffset--;
            if (m_antsOffset < 0) {
                m_antsOffset = 1000000;
            }

            this.Refresh();
        }

        private void animationTimer_Tick(object sender, EventArgs e) {
            Refresh();
        }

        /// <summary>
        /// Sizes the bitmap to win but copies pixels from this control's own device context,
        /// starting at the origin, over win's client rectangle.
        /// </summary>
        private Bitmap CaptureWindowToBitmap(Control win) {
            Graphics windowGraphics = this.CreateGraphics();

            Bitmap bmp = new Bitmap(win.Size.Width, win.Size.Height, windowGraphics);
            Graphics bitmapGraphics = Graphics.FromImage(bmp);

            // Both HDCs must be released before their Graphics objects are disposed. Drawing
            // through a Graphics is not allowed while its HDC is held.
            IntPtr windowDC = windowGraphics.GetHdc();
            IntPtr bitmapDC = bitmapGraphics.GetHdc();

            const int SRCCOPY = 0x00CC0020;
            BitBlt(bitmapDC, 0, 0, win.ClientRectangle.Width, win.ClientRectangle.Height, windowDC, 0, 0, SRCCOPY);
            windowGraphics.ReleaseHdc(windowDC);
            bitmapGraphics.ReleaseHdc(bitmapDC);

            windowGraphics.Dispose();
            bitmapGraphics.Dispose();

            return bmp;
        }

        /// <summary>
        /// Maps a few class types to fixed fill colours. hclBuffer, hkbExpressionCondition and any
        /// unlisted type fall back to white.
        /// </summary>
        private Color GetColorFromClassType(AssetViewerTreeNode avTn, hkClassEnum classType) {
            Color c = Color.White;
            switch (classType) {
                case hkClassEnum.hkbClipGenerator: { c = Color.FromArgb(190, 190, 190); break; }
                case hkClassEnum.hkbStateMachine: { c = Color.FromArgb(209, 229, 253); break; }
                case hkClassEnum.hkbStateMachineStateInfo: { c = Color.FromArgb(255, 210, 160); break; }
                case hkClassEnum.hkbBlenderGenerator: { c = Color.FromArgb(121, 197, 255); break; }
                case hkClassEnum.hkbManualSelectorGenerator: { c = Color.FromArgb(218, 253, 220); break; }
                case hkClassEnum.hkbModifierList: { c = Color.FromArgb(240, 240, 120); break; }
                case hkClassEnum.hkbBehaviorGraph: { c = Color.FromArgb(124, 215, 134); break; }
                case hkClassEnum.hkbRealVariableBindingSet: { c = Color.FromArgb(250, 180, 130); break; }
                case hkClassEnum.hclBuffer:
                case hkClassEnum.hkbExpressionCondition: {
                        break;
                    }
                default: { break; }
            }
            return c;
        }

        float LengthToScreen(float u) {
            return u * m_zoom;
        }

        /// <summary>
        /// Adds the pan offset first and then scales by zoom. Example: offset 10, zoom 2 maps point
        /// (5,5) to (30,30).
        /// </summary>
        void TransformPointToScreen(float xin, float yin, out float xout, out float yout) {
            xout = xin + m_offsetX;
            yout = yin + m_offsetY;
            xout = xout * m_zoom;
            yout = yout * m_zoom;
        }

        /// <summary>
        /// Exact inverse of TransformPointToScreen: divide by zoom, then subtract the offset. With
        /// offset 10 and zoom 2, screen (30,30) gives back (5,5).
        /// </summary>
        void TransformScreenToPoint(int xin, int yin, out float xout, out float yout) {
            xout = xin / m_zoom;
            yout = yin / m_zoom;
            xout = xout - m_offsetX;
            yout = yout - m_offsetY;
        }

        void TransformScreenToPoint(ref float x, ref float y) {
            x = x / m_zoom;
            y = y / m_zoom;
            x = x - m_offsetX;
            y = y - m_offsetY;
        }

        /// <summary>
        /// Returns a point 10 units past p2 along the p1→p2 direction, with each component
        /// truncated to an integer. Example: p1 (0,0), p2 (30,40) has length 50 and direction
        /// (0.6,0.8), giving (36,48).
        /// </summary>
        private void CalculateArrowHead(PointF p1, PointF p2, out PointF a1) {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;

            float segmentLength = (float)Math.Sqrt((dx * dx) + (dy * dy));

            float dirX = dx / segmentLength;
            float dirY = dy / segmentLength;
            dirX *= 10;
            dirY *= 10;

            a1 = new PointF(p2.X + (int)dirX, p2.Y + (int)dirY);
        }

        /// <summary>
        /// Lazily attaches a NodeInfo to the tree node's Tag, so callers always get the same
        /// instance for a node. Returns null only for a null node.
        /// </summary>
        NodeInfo GetNodeInfo(AssetViewerTreeNode avtn) {
            if (avtn == null) {
                return null;
            }
            NodeInfo ni = avtn.Tag as NodeInfo;
            if (ni == null) {
                ni = new NodeInfo();
                avtn.Tag = ni;
            }
            return ni;
        }

        /// <summary>
        /// Nodes for which this returns true are treated as leaves by every traversal here: display
        /// lists, hidden flags and layout all stop at them.
        /// </summary>
        bool IgnoreChildrenOfType(AssetViewerTreeNode avtn) {

            // Do not traverse children of hclBuffer
            if (avtn.classType == hkClassEnum.hclBuffer) {
                return true;
            }

            if (avtn.Text == kClipEvents) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A node reached through expanded ancestors is visible. When it is collapsed, its whole
        /// subtree is marked hidden and collapsed onto its own position by the overload below.
        /// </summary>
        private void ComputeAllHiddenFlags(AssetViewerTreeNode avtn) {
            if (avtn == null) {
                return;
            }

            NodeInfo info = GetNodeInfo(avtn);
            info.hidden = false;

            // The node itself stays visible, but children of ignored types are never visited, so
            // their flags keep whatever they held before.
            if (IgnoreChildrenOfType(avtn))
                return;

            if (avtn.IsExpanded == false) {
                foreach (AssetViewerTreeNode child in avtn.Nodes) {
                    ComputeAllHiddenFlags(child, info);
                }
            } else {
                foreach (AssetViewerTreeNode child in avtn.Nodes) {
                    ComputeAllHiddenFlags(child);
                }
            }
        }

        /// <summary>
        /// Every descendant gets the same copyFrom position and flip, not its parent's. So a
        /// collapsed subtree shrinks onto the one visible ancestor that was collapsed.
        /// </summary>
        private void ComputeAllHiddenFlags(AssetViewerTreeNode avtn, NodeInfo copyFrom) {
            if (avtn == null) {
                return;
            }

            NodeInfo info = GetNodeInfo(avtn);
            info.step.X = copyFrom.step.X;
            info.step.Y = copyFrom.step.Y;
            info.NodeSize.Y = m_nodeHeight;
            info.flip = copyFrom.flip;
            info.hidden = true;

            if (IgnoreChildrenOfType(avtn))
                return;

            foreach (AssetViewerTreeNode child in avtn.Nodes) {
                ComputeAllHiddenFlags(child, copyFrom);
            }
        }

        /// <summary>
        /// Appends children only. Collapsed nodes contribute nothing unless includeHidden is set,
        /// and ignored types contribute nothing either way.
        /// </summary>
        private void GetImmediateChildrenToDisplay(AssetViewerTreeNode avtn, List<AssetViewerTreeNode> list, bool includeHidden) {
            if (avtn == null) return;

            if (IgnoreChildrenOfType(avtn)) {
                return;
            }

            if (!includeHidden)
                if (avtn.IsExpanded == false) {
                    return;
                }

            foreach (AssetViewerTreeNode child in avtn.Nodes) {
                list.Add(child);
            }
        }

        private List<AssetViewerTreeNode> GetImmediateChildrenToDisplay(AssetViewerTreeNode tn, bool includeHidden) {
            List<AssetViewerTreeNode> subnodes = new List<AssetViewerTreeNode>();
            GetImmediateChildrenToDisplay(tn, subnodes, includeHidden);
            return subnodes;
        }

        /// <summary>
        /// Builds a breadth-first list with tn first. The list grows while the index loop walks it,
        /// so each appended child is expanded in turn until no new nodes appear.
        /// </summary>
        private List<AssetViewerTreeNode> GetAllNodesToDisplay(AssetViewerTreeNode tn, bool includeHidden) {
            List<AssetViewerTreeNode> flatList = new List<AssetViewerTreeNode>();
            flatList.Add(tn);

            for (int i = 0; i < flatList.Count; i++) {
                GetImmediateChildrenToDisplay(flatList[i], flatList, includeHidden);
            }

            return flatList;
        }

        /// <summary>
        /// Width is the measured title text plus k_titleBarHeight, clamped up to s_minNodeWidth. A
        /// null node gets 30.
        /// </summary>
        float ComputeNodeWidth(AssetViewerTreeNode avtn) {
            if (avtn == null) {
                return 30;
            }

            string s = avtn.GetNodeTextWithoutDescription();
            SizeF textSize = m_dummyGraphics.MeasureString(s, k_standardFont);
            float nodeWidth = textSize.Width + k_titleBarHeight;
            if (nodeWidth < s_minNodeWidth) {
                nodeWidth = s_minNodeWidth;
            }

            return nodeWidth;
        }

        /// <summary>
        /// Caches each visible node's width in NodeLength. GetNodeWidth only reads that cache, so
        /// this must run before the layout passes.
        /// </summary>
        void ComputeNodeLengths(AssetViewerTreeNode tn) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(tn, false);

            foreach (AssetViewerTreeNode avtn in flatList) {
                NodeInfo info = GetNodeInfo(avtn);
                info.NodeLength = ComputeNodeWidth(avtn);
            }
        }

        float GetNodeWidth(AssetViewerTreeNode tr) {
            if (tr == null) {
                return 30;
            }

            NodeInfo info = GetNodeInfo(tr);

            return info.NodeLength;
        }

        /// <summary>
        /// The returned PointF is a span, not a point: X is the node's top coordinate and Y its
        /// bottom. currentY is a shared cursor that advances past each leaf, so leaves stack in
        /// depth-first order.
        /// </summary>
        private PointF ComputeVerticalPositions(AssetViewerTreeNode tn, ref float currentY, bool tall, bool allowFlip, bool forceFlip, bool isRootNode) {

            List<AssetViewerTreeNode> children = GetImmediateChildrenToDisplay(tn, false);

            NodeInfo info = GetNodeInfo(tn);
            info.flip = false;

            float x = GetNodeWidth(tn);
            float y = m_nodeHeight;
            // A forced-flip node stands on its side, so its vertical extent is its width.
            if (forceFlip) {
                y = x;
            }
            float spacing = s_vertSpacing;
            if (tall) {
                spacing = s_horizSpacingTB;
            }

            // Example: currentY 0, height 20, spacing 10 gives the span (0,20), and the cursor
            // moves to 30.
            if (children.Count == 0) {
                if (forceFlip) {
                    info.flip = true;
                }
                // A leaf node takes the next free slot
                PointF ret = new PointF();
                ret.X = currentY;
                ret.Y = ret.X + y;
                currentY += (y + spacing);

                info.step.Y = ret.X;
                info.NodeSize.Y = ret.Y - ret.X;

                return ret;
            } else {
                // Lay out the children first
                float childSpanStart = currentY;

                float firstChildY = 0;
                float lastChildY = 0;
                for (int i = 0; i < children.Count; i++) {
                    // Only the first child's top and the last child's bottom are kept. The
                    // children's order on the cursor makes these the outer edges of the group.
                    PointF childPosAndSize = ComputeVerticalPositions(children[i], ref currentY, tall, allowFlip, forceFlip, false);
                    if (i == 0) {
                        firstChildY = childPosAndSize.X;
                    }
                    if (i == children.Count - 1) {
                        lastChildY = childPosAndSize.Y;
                    }
                }

                float childSpanEnd = currentY;

                info.ChildrenHeight = lastChildY - firstChildY;

                // When flipping is allowed and the children take up more vertical room than the
                // node's width, the node is turned sideways so its length runs along the children.
                if ((forceFlip == true) || (allowFlip && ((childSpanEnd - childSpanStart) > x))) {
                    info.flip = true;
                    y = x;
                } else {
                    info.flip = false;
                }

                // In tall mode the root is always flipped, whatever the child span.
                if (tall) {
                    if (isRootNode) {
                        info.flip = true;
                        y = x;
                    }
                }

                // A wide group, taller than s_placeNodeAtTopIf, has its parent aligned to the
                // first child's top instead of centred, but only when not tall and not flipped.
                if (!tall && !info.flip && (lastChildY - firstChildY) > s_placeNodeAtTopIf) {
                    PointF ret = new PointF();
                    ret.X = firstChildY;
                    ret.Y = ret.X + y;

                    info.step.Y = ret.X;
                    info.NodeSize.Y = ret.Y - ret.X;

                    return ret;
                } else {
                    // Now center vertically within its children
                    PointF ret = new PointF();
                    // Example: children spanning (0,20) and (30,50) average 25, so a parent of
                    // height 20 spans (15,35).
                    float childAvg = (firstChildY + lastChildY) / 2.0f;
                    ret.X = childAvg - (y / 2);
                    ret.Y = ret.X + y;

                    info.step.Y = ret.X;
                    info.NodeSize.Y = ret.Y - ret.X;

                    return ret;
                }
            }
        }

        /// <summary>
        /// Places each depth right after its parent's own width plus spacing. Siblings share their
        /// x only because they all get the same currentX.
        /// </summary>
        private void ComputeHorizontalPositionsDense(AssetViewerTreeNode tn, float currentX, bool tall) {
            NodeInfo info = GetNodeInfo(tn);
            float x = GetNodeWidth(tn);
            float spacing = s_horizSpacing;
            if (tall) {
                spacing = s_vertSpacingTB;
            }

            if (info.flip) {
                x = m_nodeHeight;
            }

            info.step.X = currentX;
            info.NodeSize.X = x;
            // A flipped node lies sideways, so it takes up m_nodeHeight horizontally instead of
            // its text width.
            currentX = currentX + info.NodeSize.X + spacing;

            List<AssetViewerTreeNode> children = GetImmediateChildrenToDisplay(tn, false);

            for (int i = 0; i < children.Count; i++) {
                ComputeHorizontalPositionsDense(children[i], currentX, tall);
            }
        }
        /// <summary>
        /// maxNeighborWidth is the widest sibling at this depth. Advancing by it keeps the children
        /// of all siblings in one aligned column. The root passes 0, meaning advance by its own
        /// width.
        /// </summary>
        private void ComputeHorizontalPositions(AssetViewerTreeNode tn, float currentX, float maxNeighborWidth, bool tall) {
            // With integer division this rounds the truncated x up to a multiple of s_gridX. With
            // a grid of 10, 23.7 becomes (23+9)/10*10 = 30.
            currentX = ((int)currentX + (s_gridX - 1)) / s_gridX * s_gridX;

            NodeInfo info = GetNodeInfo(tn);
            float ourWidth = info.flip ? m_nodeHeight : GetNodeWidth(tn);
            float spacing = s_horizSpacing;
            if (tall) {
                spacing = s_vertSpacingTB;
            }

            info.step.X = currentX;
            info.NodeSize.X = ourWidth;
            currentX = currentX + (maxNeighborWidth <= 0 ? info.NodeSize.X : maxNeighborWidth) + spacing;

            List<AssetViewerTreeNode> children = GetImmediateChildrenToDisplay(tn, false);

            maxNeighborWidth = 0;
            // The widest child, counting flipped children as m_nodeHeight wide, becomes the shared
            // advance for the next depth down.
            for (int i = 0; i < children.Count; i++) {
                NodeInfo childInfo = GetNodeInfo(children[i]);
                float childWidth = childInfo.NodeLength;
                if (childInfo.flip) {
                    childWidth = m_nodeHeight;
                }
                if (childWidth > maxNeighborWidth) {
                    maxNeighborWidth = childWidth;
                }
            }

            // Determine if we need to add an offset to this set of children so they're adjacent
            if (tall) {
                // Tall groups only get extra room once ChildrenHeight exceeds 2500. For example,
                // 3000 gives a gap of 50.
                float gap = -250.0f + (info.ChildrenHeight) * 0.1f;
                if (gap > 0) {
                    currentX += gap;
                }
            } else {
                // Sideways groups get a gap that grows with the child span, capped at 20.
                float gap = -10.0f + (info.ChildrenHeight) * k_zoomBoundingBoxPad;
                if (gap > 0) {
                    if (gap > 20) gap = 20;
                    currentX += gap;
                }
            }

            for (int i = 0; i < children.Count; i++) {
                ComputeHorizontalPositions(children[i], currentX, maxNeighborWidth, tall);
            }
        }

        /// <summary>
        /// Returns the box around the node and all its displayed descendants. Flipped nodes swap
        /// width and height. It stores the box size, and the node's offset below the box top, on
        /// every node when storeResults is set.
        /// </summary>
        private BBox ComputeChildBoundingBoxes(AssetViewerTreeNode tn, bool storeResults) {
            NodeInfo info = GetNodeInfo(tn);
            BBox box = new BBox();

            box.X1 = info.step.X;
            box.X2 = info.step.X + (info.flip ? m_nodeHeight : info.NodeLength);
            box.Y1 = info.step.Y;
            box.Y2 = info.step.Y + (info.flip ? info.NodeLength : m_nodeHeight);

            List<AssetViewerTreeNode> children = GetImmediateChildrenToDisplay(tn, false);

            foreach (AssetViewerTreeNode child in children) {
                BBox childBox = ComputeChildBoundingBoxes(child, storeResults);
                if (childBox.X1 < box.X1) {
                    box.X1 = childBox.X1;
                }
                if (childBox.X2 > box.X2) {
                    box.X2 = childBox.X2;
                }
                if (childBox.Y1 < box.Y1) {
                    box.Y1 = childBox.Y1;
                }
                if (childBox.Y2 > box.Y2) {
                    box.Y2 = childBox.Y2;
                }
            }

            if (storeResults) {
                info.BBoxYOffs = info.step.Y - box.Y1;
                info.BBoxWidth = box.X2 - box.X1;
                info.BBoxHeight = box.Y2 - box.Y1;
            }

            return box;
        }

        /// <summary>
        /// Layout is computed left-to-right. This rewrites the finished positions into the other
        /// orientations, and must run after bounding boxes are stored, since it swaps their
        /// dimensions.
        /// </summary>
        private void ConvertToTargetLayout(AssetViewerTreeNode topnode, FlowLayout layout) {
            if (layout == FlowLayout.LeftRight)
                return;

            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, false);
            foreach (AssetViewerTreeNode avtn in flatList) {
                NodeInfo info = GetNodeInfo(avtn);
                if (layout == FlowLayout.RightLeft) {
                    // Mirrors about x = 0 while keeping the node's extent. A node at 100 with
                    // width 80 occupied 100..180 and now occupies -180..-100.
                    info.step.X = -info.step.X - (info.flip ? m_nodeHeight : info.NodeLength);
                } else if (layout == FlowLayout.TopBottom) {
                    // Swaps the axes so depth runs downward. Flip is toggled because a node's long
                    // side now runs the other way.
                    float tmp;
                    tmp = info.step.X;
                    info.step.X = info.step.Y;
                    info.step.Y = tmp;
                    tmp = info.BBoxWidth;
                    info.BBoxWidth = info.BBoxHeight;
                    info.BBoxHeight = tmp;

                    info.flip = !info.flip;
                } else if (layout == FlowLayout.BottomTop) {
                    float tmp;
                    tmp = info.step.X;
                    info.step.X = info.step.Y;
                    // Same swap as TopBottom, then the new Y is mirrored so depth runs upward.
                    info.step.Y = -tmp - (info.flip ? m_nodeHeight : info.NodeLength);
                    tmp = info.BBoxWidth;
                    info.BBoxWidth = info.BBoxHeight;
                    info.BBoxHeight = tmp;

                    info.flip = !info.flip;
                }
            }
        }

        private void OffsetEntireTree(AssetViewerTreeNode topnode, float offsx, float offsy) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, false);
            foreach (AssetViewerTreeNode avtn in flatList) {
                NodeInfo info = GetNodeInfo(avtn);
                info.step.X += offsx;
                info.step.Y += offsy;
            }
        }

        /// <summary>
        /// Shifts the whole displayed tree so the focal node lands on (x,y). Example: a focal node
        /// at (0,120) moved to (200,50) shifts everything by (200,-70).
        /// </summary>
        private void CenterAroundFocalNode(AssetViewerTreeNode topnode, AssetViewerTreeNode focalnode, float x, float y) {
            NodeInfo focalInfo = GetNodeInfo(focalnode);

            float focalX = focalInfo.step.X;
            float focalY = focalInfo.step.Y;

            float shiftX = x - focalX;
            float shiftY = y - focalY;

            OffsetEntireTree(topnode, shiftX, shiftY);
        }

        /// <summary>
        /// Walks up Parent links until it reaches a node that ends one of the cached flat lists.
        /// Returns null if none is found.
        /// </summary>
        private AssetViewerTreeNode getFVRootNode(AssetViewerTreeNode node) {
            AssetViewerTreeNode found = node;
            List<AssetViewerTreeNode> rootNodes = getRootNodes();
            while (found != null && !rootNodes.Contains(found)) {
                found = found.Parent;
            }
            return found;
        }

        /// <summary>
        /// Takes the last element of each non-empty cached flat list as a root.
        /// </summary>
        protected List<AssetViewerTreeNode> getRootNodes() {
            List<AssetViewerTreeNode> allRoots = new List<AssetViewerTreeNode>();
            foreach (List<AssetViewerTreeNode> trace in m_flatListCache) {
                if (trace.Count > 0) {
                    allRoots.Add(trace[trace.Count - 1]);
                }
            }

            return allRoots;
        }

        /// <summary>
        /// Collects the referenced objects of every ancestor, nearest parent first. The node itself
        /// is excluded, and ancestors with no RefMaker or a null dereference are skipped.
        /// </summary>
        List<hkBaseNode> BuildTrace(AssetViewerTreeNode node) {
            List<hkBaseNode> foundTrace = new List<hkBaseNode>();

            if (node != null) {
                AssetViewerTreeNode parent = node.Parent;

                if (parent != null) {
                    do {
                        AssetViewerTreeNode f = parent;
                        if (f.RefMaker != null) {
                            hkBaseNode node0 = f.RefMaker.QuickDeref(0);
                            if (node0 != null) {
                                foundTrace.Add(node0);
                            }
                        }
                        parent = parent.Parent;
                    } while (parent != null);
                }
            }

            return foundTrace;
        }

        /// <summary>
        /// Matches by reference and returns the first cached list that holds the node, or null.
        /// </summary>
        List<AssetViewerTreeNode> GetCorrespondingFlatList(AssetViewerTreeNode node) {
            foreach (List<AssetViewerTreeNode> flatList in m_flatListCache) {
                foreach (AssetViewerTreeNode flatNode in flatList) {
                    if (flatNode == node) {
                        return flatList;
                    }
                }
            }
            return null;
        }

        private void computeLayout(AssetViewerTreeNode topnode) {
            computeLayout(topnode, topnode);
        }

        /// <summary>
        /// The focal node's position is read before any pass changes it. The new layout is then
        /// shifted so that node stays where it was on screen.
        /// </summary>
        private void computeLayout(AssetViewerTreeNode topnode, AssetViewerTreeNode focalnode) {
            NodeInfo focalInfo = GetNodeInfo(focalnode);
            float focusX = focalInfo.step.X;
            float focusY = focalInfo.step.Y;

            // Measure the length of each node
            ComputeNodeLengths(topnode);

            bool tallMode = (m_layout == FlowLayout.TopBottom) || (m_layout == FlowLayout.BottomTop);
            // Compute generic layout in vertical mode
            float currentY = 0;
            if (tallMode) {
                ComputeVerticalPositions(topnode, ref currentY, true, true, false, true);
            } else {
                ComputeVerticalPositions(topnode, ref currentY, false, false, false, true);
            }

            // Compute horizontal positions
            if (m_dense) {
                ComputeHorizontalPositionsDense(topnode, 0, tallMode);
            } else {
                ComputeHorizontalPositions(topnode, 0, 0, tallMode);
            }
            ComputeChildBoundingBoxes(topnode, true);

            // Convert to the target layout; LeftRight needs no conversion
            ConvertToTargetLayout(topnode, m_layout);

            // Center around the node position we have selected 
            CenterAroundFocalNode(topnode, focalnode, focusX, focusY);

            // Runs last so collapsed subtrees take their ancestor's final, already shifted
            // position.
            ComputeAllHiddenFlags(topnode);
        }

        /// <summary>
        /// This and the copy helpers below include hidden nodes, so collapsed subtrees also carry
        /// source and target positions for animation.
        /// </summary>
        private void CopyNodePositionsToSource(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.source.X = info.step.X;
                info.source.Y = info.step.Y;
            }
        }

        private void CopyHiddenFlagsToSource(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.sourceHidden = info.hidden;
            }
        }

        private void CopyNodePositionsToTarget(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.target.X = info.step.X;
                info.target.Y = info.step.Y;
            }
        }

        private void CopyHiddenFlagsToTarget(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.targetHidden = info.hidden;
            }
        }

        private void CopyNodePositionsFromSourceToCurrent(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.step.X = info.source.X;
                info.step.Y = info.source.Y;
            }
        }

        private void CopyHiddenFlagsFromSourceToCurrent(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.hidden = info.sourceHidden;
            }
        }

        private void CopyNodePositionsFromTargetToCurrent(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.step.X = info.target.X;
                info.step.Y = info.target.Y;
            }
        }

        private void CopyHiddenFlagsFromTargetToCurrent(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                info.hidden = info.targetHidden;
            }
        }

        /// <summary>
        /// True when any node changes visibility between the source and target snapshots, that is,
        /// when it appears or disappears during the transition.
        /// </summary>
        private bool AnyGreyNodes(AssetViewerTreeNode topnode) {
            List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(topnode, true);
            foreach (AssetViewerTreeNode child in flatList) {
                NodeInfo info = GetNodeInfo(child);
                if (info.sourceHidden != info.targetHidden) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Edges count as inside, and the rectangle needs x1 &lt;= x2 and y1 &lt;= y2.
        /// </summary>
        protected bool PointInRect(float x, float y, float x1, float y1, float x2, float y2) {
            if ((x < x1) || (x > x2) || (y < y1) || (y > y2))
                return false;
            return true;
        }

        protected HitTestEnum HitTestNodeInScreenSpace(AssetViewerTreeNode tn, float mouseX, float mouseY) {
            TransformScreenToPoint(ref mouseX, ref mouseY);
            return HitTestNode(tn, mouseX, mouseY);
        }

        /// <summary>
        /// The checks run in priority order: outside the box, plus/minus button, colour swatch
        /// (wire colour nodes only), drag area (not for clip generators), then the node body. Nodes
        /// under a collapsed parent never hit, except m_rootNode.
        /// </summary>
        protected HitTestEnum HitTestNode(AssetViewerTreeNode avtn, float x, float y) {
            // Returns Empty for any node whose parent is collapsed, unless the node is m_rootNode
            // itself.
            if (avtn.Parent != null && !avtn.Parent.IsExpanded && avtn != m_rootNode) {
                return HitTestEnum.Empty;
            }
            NodeInfo ni = GetNodeInfo(avtn);

            bool flip = ni.flip;

            float x1, y1, x2, y2;
            GetBoundingBox(ni, out x1, out y1, out x2, out y2);

            if (!PointInRect(x, y, x1, y1, x2, y2)) {
                return HitTestEnum.Empty;
            }

            float sx, sy;
            float r = s_plusMinusRadius;
            getTilePlusMinusPosition(flip, x1, y1, x2, y2, out sx, out sy, false);
            if (PointInRect(x, y, sx - r, sy - r, sx + r, sy + r)) {
                return HitTestEnum.PlusMinus;
            }

            hkBaseNode node = null;
            if ((avtn != null) && (avtn.RefMaker != null)) {
                node = avtn.RefMaker.QuickDeref(0);
            }
            hkIWireRenderColor ghostNode = node as hkIWireRenderColor;
            if (ghostNode != null) {
                r = k_colorPickerRadius;
                getTileColorPickerPosition(flip, x1, y1, x2, y2, out sx, out sy, false);
                if (PointInRect(x, y, sx - r, sy - r, sx + r, sy + r)) {
                    return HitTestEnum.ColorSwatch;
                }
            }

            // Clip generators have no drag area
            if (avtn.classType != hkClassEnum.hkbClipGenerator) {
                r = k_whiteDragRegionRadius;
                getWhiteDragRegionPosition(flip, x1, y1, x2, y2, out sx, out sy, false);
                if (PointInRect(x, y, sx - r, sy - r, sx + r, sy + r)) {
                    return HitTestEnum.DragArea;
                }
            }

            return HitTestEnum.Node;
        }

        protected HitTestEnum HitTestAllNodesInScreenSpace(float mouseX, float mouseY, out AssetViewerTreeNode hitNode) {
            TransformScreenToPoint(ref mouseX, ref mouseY);
            return HitTestAllNodes(mouseX, mouseY, out hitNode);
        }

        /// <summary>
        /// Roots are checked from last to first, and each tree breadth-first. The first non-Empty
        /// result wins and sets hitNode.
        /// </summary>
        protected HitTestEnum HitTestAllNodes(float x, float y, out AssetViewerTreeNode hitNode) {
            List<AssetViewerTreeNode> roots = getRootNodes();
            for (int i = roots.Count - 1; i >= 0; i--) {
                List<AssetViewerTreeNode> flatList = GetAllNodesToDisplay(roots[i], false);
                foreach (AssetViewerTreeNode node in flatList) {
                    HitTestEnum ht = HitTestNode(node, x, y);
                    if (ht != HitTestEnum.Empty) {
                        hitNode = node;
                        return ht;
                    }
                }
            }

            hitNode = null;
            return HitTestEnum.Empty;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Below zoom 0.05, anti-aliasing is turned off in favour of speed.
            if (m_zoom < .05) {
                g.SmoothingMode = SmoothingMode.HighSpeed;
            } else {
                g.SmoothingMode = SmoothingMode.AntiAlias;
            }
            // Exceptions from drawNodes are swallowed, so the overlays below are still painted.
            try {
                drawNodes(g);
            } catch (Exception) {
            }
            // Each overlay paints in turn over the nodes, with the selection rectangle on top.
            drawHookupLineFromChildToParent(g);
            drawTitle(g);
            if (m_toolTip.m_active) {
                drawToolTip(g);
            }
            if (m_mouseState.GetState() == MouseControlStateEnum.DrawingSelectionRectangle) {
                drawSelectionRect(g, k_dragSelectionPen, m_mouseState.SelectionRectangleP1, m_mouseState.SelectionRectangleP2);
            }
        }
    }
}
