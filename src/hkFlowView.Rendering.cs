/*
 * Paints the flow view's node graph onto a Graphics surface. Each node's layout-space position
 * comes from GetNodeInfo (step, NodeLength, flip) and is converted to pixels with
 * TransformPointToScreen. drawNodes walks m_flatListCache and first lays down level-of-detail
 * boxes (drawLODs/drawLOD) when a node is selected. It then draws, for each node, its connection
 * splines, then the tile (drawTileRect via drawRoundRect), then widgets, icon and text. Shared
 * brushes and pens such as m_nodeBrush, m_textBrush and m_nodeShadowBrush are recoloured per tile,
 * so each draw sets its colour before use. The geometry helpers map a node box plus the current
 * FlowLayout to edge anchors and widget positions.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace LanroRen
{
    public partial class hkFlowView : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        #region rendering

        /// <summary>
        /// Draws one full frame. The background fill comes first so every later shape lands on top.
        /// The two fonts are created once per call, shared by all tiles, and disposed at the end.
        /// </summary>
        private void drawNodes(Graphics g)
        {
            g.FillRectangle(k_backGroundBrush, this.ClientRectangle);

            Font fontReg;
            Font fontItalic;

            float xScreen;
            float xScreen2;
            float yScreen;
            float yScreen2;

            // Text scales with zoom; for example, zoom 2 gives 6.6-point Arial.
            float fontSize = 3.3f * m_zoom;
            fontReg = new Font(k_arial, fontSize, FontStyle.Regular);
            fontItalic = new Font(k_arial, fontSize, FontStyle.Italic);

            // draw LODs first
            if (m_currControlState == ControlState.NodeSelected)
            {
                // Only the last node of each cached list is handed to drawLODs, which recurses
                // through that node's displayed children. Each list must hold at least one node,
                // or the index becomes -1.
                foreach (IList<AssetViewerTreeNode> nodeList in m_flatListCache)
                {
                    var lastNode = nodeList[nodeList.Count - 1];
                    this.drawLODs(lastNode, g);
                }
            }

            foreach (IList<AssetViewerTreeNode> nodeList in m_flatListCache)
            {
                foreach (AssetViewerTreeNode avtn in nodeList)
                {
                    NodeInfo ni = GetNodeInfo(avtn);
                    // Hidden nodes are skipped only while a node is selected; in other states they
                    // still reach the checks below.
                    if ((m_currControlState == ControlState.NodeSelected) && (ni.hidden))
                    {
                        continue;
                    }

                    // During a collapse or expand animation, a node hidden both before and after
                    // is skipped. A node whose hidden state changes is marked transitioning on the
                    // next line and gets only its splines and rectangle.
                    if ((m_currControlState == ControlState.NodesCollapsing ||
                        m_currControlState == ControlState.NodesExpanding) && ni.sourceHidden && ni.targetHidden)
                    {
                        continue;
                    }

                    bool transitioning = (m_currControlState == ControlState.NodesCollapsing ||
                                            m_currControlState == ControlState.NodesExpanding) && (ni.sourceHidden !=
                                                                                                    ni.targetHidden);

                    // Builds the tile's layout-space box: NodeLength along X and m_nodeHeight
                    // along Y. For example, step (10,20), length 80 and height 12 give
                    // (10,20)-(90,32); with flip it becomes (10,20)-(22,100).
                    PointF pt = ni.step;
                    float length = ni.NodeLength;
                    float screenX1 = pt.X;
                    float screenY1 = pt.Y;
                    float screenX2 = screenX1 + length;
                    float screenY2 = screenY1 + m_nodeHeight;
                    if (ni.flip)
                    {
                        screenX2 = screenX1 + m_nodeHeight;
                        screenY2 = screenY1 + length;
                    }
                    TransformPointToScreen(screenX1, screenY1, out xScreen, out yScreen);
                    TransformPointToScreen(screenX2, screenY2, out xScreen2, out yScreen2);

                    // Only the on-screen width is tested, so a flipped tile is judged by its
                    // scaled m_nodeHeight.
                    if (xScreen2 - xScreen < k_minNodeSize)
                    {
                        // A tile narrower on screen than k_minNodeSize is skipped; the remaining
                        // tiles and lists are still drawn.
                        continue;
                    }

                    // A child whose step equals its parent's exactly would be painted on top of
                    // the parent, so it is skipped. childNi is the same lookup as ni.
                    if ((avtn.Parent != null) && (avtn != m_rootNode))
                    {
                        NodeInfo parentNi = GetNodeInfo(avtn.Parent);
                        NodeInfo childNi = GetNodeInfo(avtn);
                        if ((parentNi != null) && (childNi != null) &&
                            (childNi.step.X == parentNi.step.X) && (childNi.step.Y == parentNi.step.Y))
                        {
                            continue;
                        }
                    }

                    // Forces the pen fully opaque while keeping its RGB.
                    m_blackPen2.Color = Color.FromArgb(255, m_blackPen2.Color);

                    // Splines are drawn before the viewport cull below. This lets links from an
                    // off-screen parent to visible children still appear; drawSplines does its own
                    // clipping. Curves are requested only outside dense mode.
                    drawSplines(!m_dense, g, avtn);

                    // These four tests drop any tile whose screen box lies wholly outside the
                    // client area.
                    if (yScreen > ClientRectangle.Bottom)
                    {
                        continue;
                    }
                    if (xScreen > ClientRectangle.Right)
                    {
                        continue;
                    }
                    if (xScreen2 < ClientRectangle.Left)
                    {
                        continue;
                    }
                    if (yScreen2 < ClientRectangle.Top)
                    {
                        continue;
                    }

                    // then normal nodes
                    drawTileRect(255, avtn, g, xScreen, yScreen, yScreen2, xScreen2, avtn);

                    if (transitioning)
                    {
                        continue;
                    }

                    // Below zoom 1 only the tile body is drawn, with no widgets, icon or text.
                    if (m_zoom < 1)
                    {
                        continue;
                    }

                    // The drag region is added only for nodes that are both selectable and
                    // disconnectable.
                    if (avtn.IsSelectable() && avtn.CanDisconnect())
                    {
                        drawWhiteDragRegion(avtn, ref g, xScreen, yScreen, xScreen2, yScreen2, ni.flip);
                    }

                    drawTileColorPicker(avtn, ref g, 255, xScreen, yScreen, xScreen2, yScreen2, ni.flip);
                    drawTilePlusMinus(avtn, avtn, ref g, xScreen, yScreen, xScreen2, yScreen2, ni.flip);

                    drawTileIcon(avtn, ref g, xScreen, yScreen, xScreen2, yScreen2, ni.flip);

                    if (fontSize > 0)
                    {
                        drawTileText(avtn, ref g, ref fontReg, ref fontItalic, 255, xScreen, yScreen, xScreen2, yScreen2, ni.flip);
                    }
                }
            }

            fontItalic.Dispose();
            fontReg.Dispose();
        }

        // top of the screen [title bar]
        private void drawTitle(Graphics g)
        {
            // With nothing cached or no root there is no title to show.
            if (m_flatListCache.Count == 0 || m_rootNode == null)
            {
                return;
            }

            // Anti-aliasing is turned off for the crisp bar and then set back to HighQuality,
            // whatever mode was active before.
            g.SmoothingMode = SmoothingMode.None;

            using (Font fontReg = new Font(k_arial, 9))
            {
                using (Brush titleBkBrush = new SolidBrush(Color.Blue))
                {
                    using (Brush titleTextBrush = new SolidBrush(Color.White))
                    {
                        g.FillRectangle(titleBkBrush, 0, k_buttonBarHeight, Width, k_titleBarHeight);

                        g.DrawString(m_rootNode.Text, fontReg, titleTextBrush, 0, k_buttonBarHeight);
                    }
                }
            }

            g.SmoothingMode = SmoothingMode.HighQuality;
        }

        /// <summary>
        /// Recursive, post-order pass that returns true when this node or any descendant drew an
        /// LOD box. Nothing is drawn at zoom 1.75 or above, and a hidden node stops the recursion
        /// for its whole subtree.
        /// </summary>
        private bool drawLODs(AssetViewerTreeNode root, Graphics g)
        {
            if (m_zoom >= 1.75f)
            {
                return false;
            }

            NodeInfo ni = GetNodeInfo(root);
            if (ni.hidden)
            {
                return false;
            }

            List<AssetViewerTreeNode> children = GetImmediateChildrenToDisplay(root, false);
            var foundLOD = new bool[children.Count];
            bool foundAnyLOD = false;
            for (int i = 0; i < children.Count; i++)
            {
                foundLOD[i] = drawLODs(children[i], g);
                if (foundLOD[i])
                {
                    foundAnyLOD = true;
                }
            }

            int j;
            // Once any child drew a box, every sibling that did not is given its own box. The node
            // then returns true without drawing its own, so boxes appear at the deepest levels
            // that qualified.
            if (foundAnyLOD)
            {
                // drawLOD only the indirect levels (ones with childn
                for (j = 0; j < children.Count; j++)
                {
                    if (!foundLOD[j])
                    {
                        drawLOD(children[j], GetNodeInfo(children[j]), g, false);
                    }
                }
                return true;
            }

            float layoutScale = 1;
            string s = root.GetNodeTextWithoutDescription();
            // Nodes whose plain text is "States" or "Transitions" get a scale of 0, so their
            // height is 0 and they never draw their own box here. They can still be drawn as a
            // sibling in the loop above.
            if (s == "States" || s == "Transitions")
            {
                layoutScale = 0;
            }

            // Example: BBoxHeight 40 at zoom 1.5 is 60 screen units, which passes the 50 limit.
            // With an unflipped node height of 12, 40 > 24, so the box is drawn.
            float lodScreenHeight = ni.BBoxHeight * m_zoom * layoutScale;
            if (lodScreenHeight > 50)
            {
                // if the lod's bounding box is greater than 2 full nodes draw the lod
                if (ni.BBoxHeight > 2 * (ni.flip ? ni.NodeLength : m_nodeHeight))
                {
                    drawLOD(root, GetNodeInfo(root), g, false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills a node's subtree bounding box and labels it with the node's text. wireRenderColor
        /// is also switched on when the referenced object implements hkIWireRenderColor with its
        /// colour enabled.
        /// </summary>
        private void drawLOD(AssetViewerTreeNode avtn, NodeInfo ni, Graphics g, bool wireRenderColor)
        {
            hkIWireRenderColor ghost = avtn.RefMaker == null ? null : avtn.RefMaker.QuickDeref(0) as hkIWireRenderColor;
            wireRenderColor |= ghost != null && ghost.WireRenderColorEnabled;

            Color color;

            // In wire-colour mode the box uses the object's own colour. The method returns without
            // drawing if there is no reference, the interface is absent, the colour is disabled,
            // or the colour is exactly (255,0,0).
            if (wireRenderColor)
            {
                var refMaker = avtn.RefMaker;
                hkBaseNode node = null;
                if (refMaker != null)
                {
                    node = refMaker.QuickDeref(0);
                }
                if (node == null) return;
                var prc = node as hkIWireRenderColor;
                if (prc == null) return;

                if (prc.WireRenderColorEnabled == false)
                {
                    return;
                }

                color = prc.WireRenderColor;
                if ((color.R == 255) && (color.G == 0) && (color.B == 0))
                {
                    return;
                }

            }
            else
            {
                Color lodColor = GetColorFromClassType(avtn, avtn.classType);
                const float lodColorWeighting = 0.3f;
                // Otherwise the colour is 30% of the way from the background toward the class
                // colour, giving a faint tint.
                color = LerpColor(k_backGroundBrush.Color, lodColor, lodColorWeighting);
            }

            // Default placement suits LeftRight: the box starts at the tile's left edge and
            // extends BBoxYOffs above the tile. The layout branches below reposition it.
            float x1 = ni.step.X;
            float x2 = x1 + ni.BBoxWidth;
            float y1 = ni.step.Y - ni.BBoxYOffs;
            float y2 = y1 + ni.BBoxHeight;

            if (m_layout == FlowLayout.RightLeft)
            {
                // RightLeft right-aligns the box with the tile's far X edge. The tile's X extent
                // is m_nodeHeight when flipped, otherwise NodeLength.
                x1 = ni.step.X + (ni.flip ? m_nodeHeight : ni.NodeLength) - ni.BBoxWidth;
                x2 = x1 + ni.BBoxWidth;
            }
            if (m_layout == FlowLayout.TopBottom)
            {
                // In vertical layouts BBoxYOffs shifts the box along X instead of Y. BottomTop
                // also bottom-aligns it with the tile's far Y edge.
                x1 = ni.step.X - ni.BBoxYOffs;
                x2 = x1 + ni.BBoxWidth;
                y1 = ni.step.Y;
                y2 = y1 + ni.BBoxHeight;
            }
            if (m_layout == FlowLayout.BottomTop)
            {
                x1 = ni.step.X - ni.BBoxYOffs;
                x2 = x1 + ni.BBoxWidth;
                y1 = ni.step.Y + (ni.flip ? ni.NodeLength : m_nodeHeight) - ni.BBoxHeight;
                y2 = y1 + ni.BBoxHeight;
            }

            float xs, xs2, ys, ys2;
            TransformPointToScreen(x1, y1, out xs, out ys);
            TransformPointToScreen(x2, y2, out xs2, out ys2);
            using (var p = new SolidBrush(color))
            {
                g.FillRectangle(p, xs, ys, xs2 - xs, ys2 - ys);
            }

            using (Font fontReg = new Font(k_arial, 9))
            {
                string s = avtn.GetNodeTextWithoutDescription();

                SizeF strSize = g.MeasureString(s, fontReg);

                // Horizontal layouts put the label 9 length units past the box's outer edge (left
                // of it for RightLeft), centred vertically. The label is drawn only if its height
                // fits in the box's screen height. Vertical layouts mirror this with width. The
                // text uses whatever colour m_textBrush currently holds.
                if (m_layout == FlowLayout.LeftRight || m_layout == FlowLayout.RightLeft)
                {
                    if (strSize.Height < ni.BBoxHeight * m_zoom)
                    {
                        float x = xs2 + LengthToScreen(9);
                        if (m_layout == FlowLayout.RightLeft)
                        {
                            x = xs - LengthToScreen(9) - strSize.Width;
                        }
                        float y = (ys + ys2) / 2 - strSize.Height / 2;
                        g.DrawString(s, fontReg, m_textBrush, x, y);
                    }
                }
                else
                {
                    if (strSize.Width < ni.BBoxWidth * m_zoom)
                    {
                        float y = ys2 + LengthToScreen(9);
                        if (m_layout == FlowLayout.BottomTop)
                        {
                            y = ys - LengthToScreen(9) - strSize.Height;
                        }
                        float x = (xs + xs2) / 2 - strSize.Width / 2;
                        g.DrawString(s, fontReg, m_textBrush, x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Linear blend of RGB only, always returned opaque; pos is clamped to the 0..1 range.
        /// Example: with pos 0.3, R 200 and R 100 give (int)(140 + 30) = 170.
        /// </summary>
        private static Color LerpColor(Color c1, Color c2, float pos)
        {
            if (pos <= 0)
            {
                return Color.FromArgb(c1.R, c1.G, c1.B);
            }

            if (pos >= 1)
            {
                return Color.FromArgb(c2.R, c2.G, c2.B);
            }

            return Color.FromArgb((int)(c1.R * (1 - pos) + c2.R * pos), (int)(c1.G * (1 - pos) + c2.G * pos),(int) (c1.B * (1 - pos) + c2.B * pos));
        }

        /// <summary>
        /// Draws a tile body with optional drop shadow, fill and state-dependent border. Token
        /// nodes are passed as plain rectangles, and all sizes shrink by 1 so the border stays
        /// inside the screen box.
        /// </summary>
        private void drawTileRect(int alpha, AssetViewerTreeNode avTn, Graphics g, float xScreen, float yScreen, float yScreen2, float xScreen2, AssetViewerTreeNode tr)
        {
            bool isTokenNode = (avTn.classType == hkClassEnum.BehaviorToken);
            bool isStateNode = (avTn.classType == hkClassEnum.BehaviorState);

            if (!m_dense)
            {
                // The shadow is at least 120 alpha and is offset 1.2×zoom right and 1.0×zoom down.
                // Because this is m_nodeShadowBrush, drawRoundRect fills it flat rather than with
                // a gradient.
                m_nodeShadowBrush.Color = Color.FromArgb(Math.Max(alpha, 120), m_nodeShadowBrush.Color);
                
                drawRoundRect(g, m_nodeShadowBrush, null, isTokenNode, xScreen + m_zoom * 1.2f, yScreen + m_zoom * 1.0f, xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }

            bool selected = m_selectedNodes.Contains(tr);

            bool isActive = false;
            if (isTokenNode || isStateNode)
            {
                // The active highlight is looked up only for token and state nodes. It applies
                // when the setting is DuringSimulationAndPlayback, or DuringPlayback while the
                // viewport is not in Play. That lookup needs RefMaker to be non-null.
                if (m_showStateAndTransitions == ShowStateAndTransitions.DuringSimulationAndPlayback ||
                    (m_showStateAndTransitions == ShowStateAndTransitions.DuringPlayback &&
                     hkDataStore.ViewportState != hkPlaybackControlModeEnum.Play))
                {
                    hkBaseNode node = avTn.RefMaker.QuickDeref(0);
                    isActive = m_allActiveItems.ContainsValue(node);
                }
            }

            m_nodeBrush.Color = GetColorFromClassType(avTn, avTn.classType);

            // Border priority: active and selected, then active, then selected, then referenced,
            // then plain black. Only the last two apply the caller's alpha to the fill.
            if (isActive && selected)
            {
                drawRoundRect(g, m_nodeBrush, m_selectionAndActivePen, isTokenNode, xScreen, yScreen,
                              xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }
            else if (isActive)
            {
                drawRoundRect(g, m_nodeBrush, m_activePen, isTokenNode, xScreen, yScreen, xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }
            else if (selected)
            {
                drawRoundRect(g, m_nodeBrush, m_selectionPen, isTokenNode, xScreen, yScreen, xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }
            else if (avTn.ReferencedNode)
            {
                m_nodeBrush.Color = Color.FromArgb(alpha, m_nodeBrush.Color);
                drawRoundRect(g, m_nodeBrush, m_refColorPen, isTokenNode, xScreen, yScreen, xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }
            else
            {
                m_nodeBrush.Color = Color.FromArgb(alpha, m_nodeBrush.Color);
                drawRoundRect(g, m_nodeBrush, m_blackPen, isTokenNode, xScreen, yScreen, xScreen2 - xScreen - 1, yScreen2 - yScreen - 1);
            }
        }

        /// <summary>
        /// Shortcut for a full outline, with no single-edge cap requested.
        /// </summary>
        public void drawRoundRect(Graphics g, SolidBrush fillColor, Pen borderColor, bool rectangle, float x, float y, float width, float height)
        {
            drawRoundRect(g, fillColor, borderColor, rectangle, x, y, width, height,
                                  false, false, false, false);
        }

        /// <summary>
        /// Fills and outlines a tile shape whose corner size follows its shorter side. The edge
        /// flags request just one side's cap instead of the whole outline. Either the brush or the
        /// pen may be null to skip that part.
        /// </summary>
        public void drawRoundRect(Graphics g, SolidBrush fillColor, Pen borderColor, bool rectangle, float x, float y, float width, float height, bool leftEdge, bool rightEdge, bool topEdge, bool bottomEdge)
        {
            // The corner radius is the shorter side divided by 3.5; for example, 100×14 gives 4.
            float radius = height / 3.5f;
            if (height > width)
            {
                radius = width / 3.5f;
            }
            // Below radius 1 (shorter side under 3.5) a plain rectangle is used. Below 0.5, a
            // border thinner than 2 is dropped entirely.
            if (radius < 1)
            {
                rectangle = true;
            }
            if (radius < .5 && borderColor != null && borderColor.Width < 2)
            {
                borderColor = null;
            }

            if (rectangle)
            {
                // Width and height are clamped to at least 1 so a tiny tile still shows a pixel.
                if (width < 1)
                {
                    width = 1;
                }
                if (height < 1)
                {
                    height = 1;
                }
                var rt = new RectangleF(x, y, width, height);
                g.FillRectangle(fillColor, rt);
                if (borderColor != null)
                {
                    g.DrawRectangle(borderColor, rt.X, rt.Y, rt.Width, rt.Height);
                }
                return;
            }

            var myPath = new GraphicsPath();

            // Rounded arcs are used only when the radius exceeds 5, for example a 21-unit-high
            // tile. Each edge flag builds a closed cap on that side only; with no flag, all four
            // corners are joined into a rounded rectangle.
            if (radius > 5)
            {
                if (leftEdge)
                {
                    myPath.AddArc(x, y + height - (radius * 2), radius * 2, radius * 2, 90, 90);
                    myPath.AddLine(x, y + height - (radius * 2), x, y + radius);
                    myPath.AddArc(x, y, radius * 2, radius * 2, 180, 90);
                    myPath.CloseFigure();
                }
                else if (rightEdge)
                {
                    myPath.AddArc(x + width - (radius * 2), y, radius * 2, radius * 2, 270, 90);
                    myPath.AddLine(x + width, y + radius, x + width, y + height - (radius * 2));
                    myPath.AddArc(x + width - (radius * 2), y + height - (radius * 2), radius * 2, radius * 2, 0, 90);
                    myPath.CloseFigure();
                }
                else if (topEdge)
                {
                    myPath.AddArc(x, y, radius * 2, radius * 2, 180, 90);
                    myPath.AddLine(x + radius, y, x + width - (radius * 2), y);
                    myPath.AddArc(x + width - (radius * 2), y, radius * 2, radius * 2, 270, 90);
                    myPath.CloseFigure();
                }
                else if (bottomEdge)
                {
                    myPath.AddArc(x + width - (radius * 2), y + height - (radius * 2), radius * 2, radius * 2, 0, 90);
                    myPath.AddLine(x + width - (radius * 2), y + height, x + radius, y + height);
                    myPath.AddArc(x, y + height - (radius * 2), radius * 2, radius * 2, 90, 90);
                    myPath.CloseFigure();
                }
                else
                {
                    myPath.AddLine(x + radius, y, x + width - (radius * 2), y);
                    myPath.AddArc(x + width - (radius * 2), y, radius * 2, radius * 2, 270, 90);
                    myPath.AddLine(x + width, y + radius, x + width, y + height - (radius * 2));
                    myPath.AddArc(x + width - (radius * 2), y + height - (radius * 2), radius * 2, radius * 2, 0, 90);
                    myPath.AddLine(x + width - (radius * 2), y + height, x + radius, y + height);
                    myPath.AddArc(x, y + height - (radius * 2), radius * 2, radius * 2, 90, 90);
                    myPath.AddLine(x, y + height - (radius * 2), x, y + radius);
                    myPath.AddArc(x, y, radius * 2, radius * 2, 180, 90);
                    myPath.CloseFigure();
                }
            }
            else
            {
                // Smaller tiles get straight chamfered corners sized by the shorter side divided
                // by 5. For example, 100×14 becomes an octagon with 2.8-unit cuts, and the edge
                // flags pick a four-sided piece along one side.
                radius = height / 5f;
                if (height > width)
                {
                    radius = width / 5f;
                }

                float x1 = x, x2 = x + radius, x3 = x + width - radius, x4 = x + width;
                float y1 = y, y2 = y + radius, y3 = y + height - radius, y4 = y + height;
                PointF[] trianglePoints;

                if (leftEdge)
                {
                    trianglePoints = new[] { new PointF(x1, y2), new PointF(x2, y1), new PointF(x2, y4), new PointF(x1, y3), new PointF(x1, y2) };
                }
                else if (rightEdge)
                {
                    trianglePoints = new[] { new PointF(x3, y1), new PointF(x4, y2), new PointF(x4, y3), new PointF(x3, y4), new PointF(x3, y1) };
                }
                else if (topEdge)
                {
                    trianglePoints = new[] { new PointF(x1, y2), new PointF(x2, y1), new PointF(x3, y1), new PointF(x4, y2), new PointF(x1, y2) };
                }
                else if (bottomEdge)
                {
                    trianglePoints = new[] { new PointF(x1, y3), new PointF(x4, y3), new PointF(x3, y4), new PointF(x2, y4), new PointF(x1, y3) };
                }
                else
                {
                    trianglePoints = new[] { new PointF(x2, y1), new PointF(x3, y1), new PointF(x4, y2), new PointF(x4, y3), new PointF(x3, y4), new PointF(x2, y4), new PointF(x1, y3), new PointF(x1, y2), new PointF(x2, y1) };
                }

                myPath.AddPolygon(trianglePoints);
                myPath.CloseFigure();
            }

            if (fillColor != null)
            {
                // Fills with a vertical gradient from the colour to one 40 darker per channel
                // (floored at 0), keeping alpha. This happens when the final radius is over 1.5,
                // except for the shadow brush, which is always flat.
                if (radius > 1.5 && fillColor != m_nodeShadowBrush)
                {
                    int red = fillColor.Color.R > 40 ? fillColor.Color.R - 40 : 0;
                    int green = fillColor.Color.G > 40 ? fillColor.Color.G - 40 : 0;
                    int blue = fillColor.Color.B > 40 ? fillColor.Color.B - 40 : 0;
                    var darkerFillColor = Color.FromArgb(fillColor.Color.A, red, green, blue);
                    var gradient = new LinearGradientBrush(new RectangleF(x, y, width, height), fillColor.Color, darkerFillColor, 90);
                    g.FillPath(gradient, myPath);
                    gradient.Dispose();
                }
                else
                {
                    g.FillPath(fillColor, myPath);
                }
            }
            if (borderColor != null)
            {
                g.DrawPath(borderColor, myPath);
            }

            myPath.Dispose();
        }

        /// <summary>
        /// Layout-space box of a tile. Flip makes it m_nodeHeight wide and NodeLength tall.
        /// </summary>
        private void GetBoundingBox(NodeInfo ni, out float x1, out float y1, out float x2, out float y2)
        {
            x1 = ni.step.X;
            y1 = ni.step.Y;
            if (ni.flip)
            {
                x2 = ni.step.X + m_nodeHeight;
                y2 = ni.step.Y + ni.NodeLength;
            }
            else
            {
                x2 = ni.step.X + ni.NodeLength;
                y2 = ni.step.Y + m_nodeHeight;
            }
        }

        /// <summary>
        /// Converts the node's corners to screen space, taking NodeLength along X and m_nodeHeight
        /// along Y.
        /// </summary>
        private void GetScreenSpaceBoundingBox(NodeInfo ni, out float x1, out float y1, out float x2, out float y2)
        {
            TransformPointToScreen(ni.step.X, ni.step.Y, out x1, out y1);
            TransformPointToScreen(ni.step.X + ni.NodeLength, ni.step.Y + m_nodeHeight, out x2, out y2);
        }

        /// <summary>
        /// Maps a layout plus the tile's flip to the direction content runs along the tile. An
        /// unlisted layout gets the same result as LeftRight.
        /// </summary>
        private NodeOrientation GetNodeOrientation(FlowLayout layout, bool vertical)
        {
            switch (layout)
            {
                case FlowLayout.RightLeft:
                    return vertical ? NodeOrientation.TopToBottom : NodeOrientation.RightToLeft;
                case FlowLayout.LeftRight:
                    return vertical ? NodeOrientation.BottomToTop : NodeOrientation.LeftToRight;
                case FlowLayout.TopBottom:
                    return vertical ? NodeOrientation.TopToBottom : NodeOrientation.LeftToRight;
                case FlowLayout.BottomTop:
                    return vertical ? NodeOrientation.BottomToTop : NodeOrientation.LeftToRight;
            }
            return vertical ? NodeOrientation.BottomToTop : NodeOrientation.LeftToRight;
        }

        /// <summary>
        /// A negative offset is measured back from the far end (x2 or y2), a positive one forward
        /// from the start. The other axis is centred. Example: horizontal 10..110 with offset -8
        /// gives x 102.
        /// </summary>
        private void CalcWidgetPosition(float offset, bool vertical, float x1, float y1, float x2, float y2, out float x, out float y)
        {
            bool fromEnd = (offset < 0);
            if (vertical)
            {
                x = (x1 + x2) / 2;
                y = fromEnd ? y2 + offset : y1 + offset;
            }
            else
            {
                x = fromEnd ? x2 + offset : x1 + offset;
                y = (y1 + y2) / 2;
            }
        }

        /// <summary>
        /// Here the offset is always added inward and fromEnd picks the end explicitly. forceLR
        /// ignores orientation, treating only TopBottom and BottomTop as vertical. Otherwise
        /// RightToLeft and BottomToTop swap which end counts as the start.
        /// </summary>
        private void CalcWidgetPositionEx(FlowLayout layout, bool vertical, float offset, bool fromEnd, bool forceLR, float x1, float y1, float x2, float y2, out float x, out float y)
        {
            if (forceLR)
            {
                switch (layout)
                {
                    case FlowLayout.TopBottom:
                    case FlowLayout.BottomTop:
                        x = (x1 + x2) / 2;
                        y = fromEnd ? y2 - offset : y1 + offset;
                        break;
                    default:
                        x = fromEnd ? x2 - offset : x1 + offset;
                        y = (y1 + y2) / 2;
                        break;
                }
                return;
            }

            NodeOrientation orientation = GetNodeOrientation(layout, vertical);
            switch (orientation)
            {
                case NodeOrientation.LeftToRight:
                    x = fromEnd ? x2 - offset : x1 + offset;
                    y = (y1 + y2) / 2;
                    break;
                case NodeOrientation.RightToLeft:
                    x = fromEnd ? x1 + offset : x2 - offset;
                    y = (y1 + y2) / 2;
                    break;
                case NodeOrientation.TopToBottom:
                    x = (x1 + x2) / 2;
                    y = fromEnd ? y2 - offset : y1 + offset;
                    break;
                case NodeOrientation.BottomToTop:
                    x = (x1 + x2) / 2;
                    y = fromEnd ? y1 + offset : y2 - offset;
                    break;
                default:
                    x = fromEnd ? x2 - offset : x1 + offset;
                    y = (y1 + y2) / 2;
                    break;
            }
        }

        /// <summary>
        /// Returns true only when both endpoints lie beyond the same screen side. A line whose ends
        /// lie outside on different sides is kept even if it misses the view.
        /// </summary>
        private bool Clip(float x1, float y1, float x2, float y2, float screenW, float screenH)
        {
            if ((x1 < 0 && x2 < 0) || (x1 > screenW && x2 > screenW) ||
                (y1 < 0 && y2 < 0) || (y1 > screenH && y2 > screenH))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Connects a node to each tree child that has layout info and returns how many connections
        /// were drawn. Types excluded by IgnoreChildrenOfType draw none.
        /// </summary>
        private int drawSplines(bool drawSpline, Graphics g, AssetViewerTreeNode avtn)
        {
            if (IgnoreChildrenOfType(avtn))
            {
                return (0);
            }

            var ni = GetNodeInfo(avtn);
            if (ni == null)
            {
                return (0);
            }

            float x1, y1, x2, y2;
            GetBoundingBox(ni, out x1, out y1, out x2, out y2);

            float x, y;
            // The parent anchor is the middle of its outgoing edge for the current layout. For
            // example, in LeftRight it is the right edge's midpoint.
            switch (m_layout)
            {
                case FlowLayout.RightLeft:
                    x = x1;
                    y = (y1 + y2) / 2;
                    break;
                case FlowLayout.LeftRight:
                    x = x2;
                    y = (y1 + y2) / 2;
                    break;
                case FlowLayout.TopBottom:
                    x = (x1 + x2) / 2;
                    y = y2;
                    break;
                case FlowLayout.BottomTop:
                    x = (x1 + x2) / 2;
                    y = y1;
                    break;
                default:
                    x = x2;
                    y = (y1 + y2) / 2;
                    break;
            }
            TransformPointToScreen(x, y, out x, out y);
            int nrLines = 0;
            foreach (AssetViewerTreeNode avt2 in avtn.Nodes)
            {
                NodeInfo ni2 = GetNodeInfo(avt2);
                if (ni2 == null)
                {
                    continue;
                }

                float x3, y3, x4, y4;
                GetBoundingBox(ni2, out x3, out y3, out x4, out y4);

                float x5, y5;
                // The child anchor is the middle of its incoming edge, opposite the parent's.
                switch (m_layout)
                {
                    case FlowLayout.RightLeft:
                        x5 = x4;
                        y5 = (y3 + y4) / 2;
                        break;
                    case FlowLayout.LeftRight:
                        x5 = x3;
                        y5 = (y3 + y4) / 2;
                        break;
                    case FlowLayout.TopBottom:
                        x5 = (x3 + x4) / 2;
                        y5 = y3;
                        break;
                    case FlowLayout.BottomTop:
                        x5 = (x3 + x4) / 2;
                        y5 = y4;
                        break;
                    default:
                        x5 = x3;
                        y5 = (y3 + y4) / 2;
                        break;
                }
                TransformPointToScreen(x5, y5, out x5, out y5);

                // Children lying behind the parent in the flow direction are skipped. For example,
                // in LeftRight a child whose entry point is left of the parent's exit point gets
                // no line.
                switch (m_layout)
                {
                    case FlowLayout.RightLeft:
                        if (x < x5)
                        {
                            continue;
                        }
                        break;
                    case FlowLayout.TopBottom:
                        if (y > y5)
                        {
                            continue;
                        }
                        break;
                    case FlowLayout.BottomTop:
                        if (y < y5)
                        {
                            continue;
                        }
                        break;
                    default:
                        if (x > x5)
                        {
                            continue;
                        }
                        break;
                }

                // check if connection is out of screen
                if (Clip(x, y, x5, y5, ClientRectangle.Width, ClientRectangle.Height))
                {
                    continue;
                }

                // Above zoom 1, in spline mode, both Bezier control points sit at the midpoint
                // along the flow axis, giving an S-curve that leaves and enters level. Otherwise a
                // straight line is drawn.
                if (drawSpline && m_zoom > 1)
                {
                    float nx = 0;
                    if ((m_layout == FlowLayout.LeftRight) || (m_layout == FlowLayout.RightLeft))
                    {
                        nx = x + (x5 - x) / 2;
                        g.DrawBezier(m_blackPen, x, y, nx, y, nx, y5, x5, y5);
                    }
                    else
                    {
                        nx = y + (y5 - y) / 2;
                        g.DrawBezier(m_blackPen, x, y, x, nx, x5, nx, x5, y5);
                    }

                    nrLines++;
                }
                else
                {
                    g.DrawLine(m_blackPen, x, y, x5, y5);
                    nrLines++;
                }
            }

            return (nrLines);
        }

        /// <summary>
        /// Draws the node's plain text inside its tile. White foreground is drawn black; any other
        /// colour keeps its RGB with the given alpha.
        /// </summary>
        private void drawTileText(AssetViewerTreeNode avtn, ref Graphics g, ref Font fontReg, ref Font fontItalic, int alpha, float xScreen, float yScreen, float xScreen2, float yScreen2, bool vertical)
        {
            string s = avtn.GetNodeTextWithoutDescription();
            Font fontToUse = fontReg;
            if (avtn.ForeColor == Color.White)
            {
                m_textBrush.Color = Color.FromArgb(alpha, 0, 0, 0);
            }
            else
            {
                m_textBrush.Color = Color.FromArgb(alpha, avtn.ForeColor);
            }
            if (vertical)
            {
                SizeF strSize = g.MeasureString(s, fontToUse);
                {
                    // For a flipped tile the origin moves to the top-right corner and rotates 90°,
                    // so text runs downward 9 units from the top and is centred across the tile's
                    // width. ResetTransform then returns the Graphics to identity.
                    g.TranslateTransform(xScreen2, yScreen);
                    g.RotateTransform(90);
                    var width = xScreen2 - xScreen;
                    var x = LengthToScreen(9);
                    var y = (width / 2) - (strSize.Height / 2);
                    g.DrawString(s, fontToUse, m_textBrush, x, y);
                    g.ResetTransform();
                }
            }
            else
            {
                SizeF strSize = g.MeasureString(s, fontToUse);
                {
                    float y = (yScreen2 + yScreen) / 2 - strSize.Height / 2;
                    // Horizontal text starts 9 length units in from the left edge and is centred
                    // vertically.
                    g.DrawString(s, fontToUse, m_textBrush, xScreen + LengthToScreen(9), y);
                }
            }
        }

        /// <summary>
        /// Returns the colour-picker centre, set in by k_colorPickerEdgeOffset, scaled to screen
        /// when screenSpace is true. BottomToTop measures it from the top; every other orientation
        /// measures it back from the right or bottom end.
        /// </summary>
        private void getTileColorPickerPosition(bool vertical, float x1, float y1, float x2, float y2, out float x, out float y, bool screenSpace)
        {
            float colorWidgetOffsetChange = k_colorPickerEdgeOffset;
            if (screenSpace)
            {
                colorWidgetOffsetChange = LengthToScreen(colorWidgetOffsetChange);
            }
            NodeOrientation orientation = GetNodeOrientation(m_layout, vertical);
            switch (orientation)
            {
                case NodeOrientation.RightToLeft:
                    CalcWidgetPosition(-colorWidgetOffsetChange, vertical, x1, y1, x2, y2, out x, out y);
                    break;
                case NodeOrientation.TopToBottom:
                    CalcWidgetPosition(-colorWidgetOffsetChange, vertical, x1, y1, x2, y2, out x, out y);
                    break;
                case NodeOrientation.BottomToTop:
                    CalcWidgetPosition(colorWidgetOffsetChange, vertical, x1, y1, x2, y2, out x, out y);
                    break;
                default:
                    CalcWidgetPosition(-colorWidgetOffsetChange, vertical, x1, y1, x2, y2, out x, out y);
                    break;
            }
        }

        #endregion
    }
}
