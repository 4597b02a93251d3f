/*
 * Keeps a flow-chart control in step with the rest of the editor: it reads display settings,
 * reacts to broadcast string messages and reference notifications, draws the small widgets on each
 * node tile, and moves the camera by recomputing zoom and offsets. OnRefMessage only sets
 * m_selectionDirty or m_characterDirty, and OnMessage consumes those flags on "EndOuterUndo" by
 * rebuilding the view or refreshing the selection. Expanding or collapsing a node snapshots
 * positions, runs the layout, snapshots the new positions, and then animates between them. Each
 * animation is a blocking loop on the calling thread that times itself with DateTime ticks and
 * calls Refresh on every pass until the step reaches 1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace LanroRen
{
    public partial class hkFlowView : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        #region Config
        /// <summary>
        /// Registers every flow-view setting with its description, default value and, for choice
        /// settings, the allowed strings. Each hkEnumAttrib list is read back in configEdited
        /// through GetValueAsEnum as FlowLayout, NodeTracking or ShowStateAndTransitions, so a
        /// change to one of these lists has to be checked against the matching enum.
        /// </summary>
        static void ConfigInit()
        {
            hkDataStore.Config.SetAttributes( kFVExpandAllOnOpen,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("When FlowView opens, expands all nodes."),
                new hkDefaultAttrib(false),
                new hkMachineAttrib() );

            hkDataStore.Config.SetAttributes( kFVAnimationNodeExpand,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("When checked, this will animate node expand/collapse"),
                new hkDefaultAttrib(true),
                new hkMachineAttrib() );

            hkDataStore.Config.SetAttributes( kFVDense,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("Nodes are smaller and have less space in-between them."),
                new hkDefaultAttrib(false),
                new hkMachineAttrib() );

            hkDataStore.Config.SetAttributes( kFVLayout,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("Defines which way to branch out parent to children."),
                new hkDefaultAttrib("LeftRight"),
                new hkMachineAttrib(),
                new hkEnumAttrib(new string[]{"RightLeft", "LeftRight", "TopBottom", "BottomTop"}) );


            hkDataStore.Config.SetAttributes( kFVNodeTracking,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("Adds ability to auto-pan and auto-zoom."),
                new hkDefaultAttrib("None"),
                new hkMachineAttrib(),
                new hkEnumAttrib(new string[]{"None", "ZoomExtents", "TrackCurrentNodeOnly"}) );


            hkDataStore.Config.SetAttributes( kFVZoomOnOpen,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("When FlowView opens, zooms to the extents of all visible nodes."),
                new hkDefaultAttrib(false),
                new hkMachineAttrib() );

            hkDataStore.Config.SetAttributes(kShowStateAndTransitions,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("FlowView catches messages about changed states and transitions during Playback and Simulation.  Set to None if performance is an issue (in big scenes)."),
                new hkDefaultAttrib("DuringSimulationAndPlayback"),
                new hkMachineAttrib(),
                new hkEnumAttrib(new string[]{"None", "DuringPlayback", "DuringSimulationAndPlayback"}));



            hkDataStore.Config.SetAttributes(kViewOnStartup,
                new hkExposeToUserAttrib(),
                new hkDescriptionAttrib("Which View to show when HBT starts - Flow View or Graph View."),
                new hkDefaultAttrib("GraphView"),
                new hkMachineAttrib(),
                new hkEnumAttrib(new string[]{"GraphView", "FlowView"}));
        }

        /// <summary>
        /// Reloads every cached setting on both "ConfigLoaded" and "ConfigEdited". Only an edit
        /// triggers a new layout and a rebuild of the flat-list cache. The previous layout is
        /// captured first so that newLayout receives true only when the branching direction
        /// actually changed.
        /// </summary>
        private void configEdited(string message)
        {
            FlowLayout prevLayout = m_layout;

            m_layout = (FlowLayout)hkDataStore.Config.GetValueAsEnum(kFVLayout, typeof(FlowLayout));
            m_tracking = (NodeTracking)hkDataStore.Config.GetValueAsEnum(kFVNodeTracking, typeof(NodeTracking));
            m_dense = (bool)hkDataStore.Config.GetValue(kFVDense);
            m_zoomExtentsOnOpen = (bool)hkDataStore.Config.GetValue(kFVZoomOnOpen);
            m_expandAllOnOpen = (bool)hkDataStore.Config.GetValue(kFVExpandAllOnOpen);
            m_reverseZoomDirection = (bool)hkDataStore.Config.GetValue("General.ReverseZoomDirection");
            m_expandCollapseAnimation = (bool)hkDataStore.Config.GetValue(kFVAnimationNodeExpand);
            m_showStateAndTransitions = (ShowStateAndTransitions)hkDataStore.Config.GetValueAsEnum(kShowStateAndTransitions, typeof(ShowStateAndTransitions));

            // On "ConfigLoaded" only the fields are refreshed. No layout work is done here.
            if (message == "ConfigEdited") {
                newLayout(!(prevLayout == m_layout));
                rebuildFlatListCache(false);
            }
        }
        #endregion Config

        /// <summary>
        /// Attaches the selection ref to the data store's selection connections. It also attaches
        /// the character ref to the entry point of the root node's parent character, but only when
        /// the root, its character and that character's RefMaker all exist. Both refs get this
        /// control as owner, so their notifications arrive in OnRefMessage.
        /// </summary>
        void InitRefMessageSystem()
        {
            // Each Disable call returns a flag that is handed back to Enable, so the ref
            // bookkeeping runs with the undo system disabled and its earlier state is restored
            // afterwards.
            bool d = hkUndoSystem.Disable();

            m_selectionRef.AddRef( hkDataStore.Selection.Connections );
            m_selectionRef.SetOwner( this );

            hkUndoSystem.Enable( d );

            d = hkUndoSystem.Disable();

            if (m_rootNode != null && m_rootNode.GetParentCharacter() != null && m_rootNode.GetParentCharacter().RefMaker != null) {
                m_characterRef.AddRef( m_rootNode.GetParentCharacter().RefMaker.QuickDeref(0).RefEntryPoint);
            }
            m_characterRef.SetOwner( this );

            hkUndoSystem.Enable( d );
        }

        #region API
        #region hkIMessageListeningDistance Members
        /// <summary>
        /// Returns 1, a fixed listening distance. OnRefMessage still checks msg.Distance itself
        /// and, for the character ref, accepts distance 2 as well.
        /// </summary>
        public int MessageListeningDistance { get { return 1; } }
        #endregion

        #region Implement hkIMessageListeningDistance
        /// <summary>
        /// Detaches the character ref. While an undo is being replayed the call does nothing, so
        /// the refs are left as they were.
        /// </summary>
        private void clearCharacterMonitor()
        {
            if (hkUndoSystem.DoingUndo) {
                return;
            }

            bool d = hkUndoSystem.Disable();
            m_characterRef.ClearRefs();
            hkUndoSystem.Enable( d );
        }

        /// <summary>
        /// Clears the character ref and re-adds it to the current root's character. It uses the
        /// same null guards as InitRefMessageSystem and is skipped during an undo.
        /// </summary>
        private void reInitCharacterMonitor()
        {
            if (hkUndoSystem.DoingUndo) {
                return;
            }

            bool d = hkUndoSystem.Disable();
            m_characterRef.ClearRefs();
            if (m_rootNode != null && m_rootNode.GetParentCharacter() != null && m_rootNode.GetParentCharacter().RefMaker != null) {
                m_characterRef.AddRef(m_rootNode.GetParentCharacter().RefMaker.QuickDeref(0).RefEntryPoint);
            }
            hkUndoSystem.Enable( d );
        }

        /// <summary>
        /// Only marks state as dirty and always returns null. The actual rebuild waits for
        /// "EndOuterUndo" in OnMessage, so a burst of ref changes inside one undo step leads to a
        /// single update.
        /// </summary>
        public object OnRefMessage(object sender, hkRefMessage msg)
        {
            if (sender == m_selectionRef) {
                if (msg.Distance == 1 && (msg.Message == "RefAdded" || msg.Message == "RefRemoved")) {
                    m_selectionDirty = true;
                }
            }
            else if (sender == m_characterRef) {
                // Character changes count at distance 1 or 2, but only when makers are notified
                // and the ref involved is a behavior graph ref maker.
                if (msg.Distance == 1 || msg.Distance == 2) {
                    if (msg.Message == "RefAdded" || msg.Message == "RefRemoved") {
                        if (msg.NotifyMakers && msg.Parm1 is hkRefMaker<hkBehaviorGraph>) {
                            m_characterDirty = true;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports whether the flow view's root still belongs to the asset viewer's current
        /// character. The root must be that character's behavior or a node beneath it. If there is
        /// no character, the check passes only when there is no root. If there is neither a
        /// behavior nor a root, it passes. If exactly one of them is missing, it fails. Any
        /// exception counts as a failure, and a failure makes "EndOuterUndo" restart the view.
        /// </summary>
        protected bool rootLevelConsistencyCheck()
        {
            try {
                AssetViewerTreeNode flowViewCurrentRoot = m_rootNode;
                AssetViewerTreeNode parentCharacter = m_assetViewer.CurrentCharacter;
                if (parentCharacter == null) {
                    return (flowViewCurrentRoot == null);
                }

                AssetViewerTreeNode parentBehavior = parentCharacter.GetChildBehavior();
                if ((parentBehavior == null) && (flowViewCurrentRoot == null)) {
                    return true;
                }

                if ((flowViewCurrentRoot == null) || (parentBehavior == null)) {
                    return false;
                }

                AssetViewerTreeNode curParent = flowViewCurrentRoot.GetParentCharacter();
                return ( parentCharacter == curParent ) && ((parentBehavior == flowViewCurrentRoot) || parentBehavior.IsParentOf(flowViewCurrentRoot));

            } catch {
                return false;
            }
        }

        /// <summary>
        /// Dispatches broadcast messages by name. Most cases return null. "KeyDown" returns true
        /// when the key was handled. "IsFVSelectionUnwired" and "GetCurrentFVRoot" return query
        /// results.
        /// </summary>
        public object OnMessage( object sender, string message, object parm1, object parm2, object parm3)
        {
            switch (message)
            {
                case "ShowFlowView":
                    // A non-null first parameter starts the view at the selection. Otherwise it
                    // starts at the parent behavior.
                    if (parm1 != null) {
                        startFlowView(StartConfig.RootToSelected);
                    }
                    else {
                        startFlowView(StartConfig.RootToParentBehavior);
                    }
                    break;
                case "ConfigInit":
                    ConfigInit();
                    break;
                case "ConfigLoaded": // fall through
                case "ConfigEdited":
                    configEdited(message);
                    break;
                case "BeforeProjectSave":
                    // Selections are cleared and scratch trees deleted before the project is
                    // written.
                    clearSelectedNodes();
                    deleteScratchTrees();
                    break;
                case "KeyDown":
                    if (OnGlobalKeyDown(parm1 as KeyEventArgs)) {
                        return true;
                    }
                    break;
                // Handles at most one pending change per undo step, in priority order: a character
                // change, then a selection change, then the consistency check. If both flags are
                // set, the character rebuild runs and m_selectionDirty stays set until the next
                // "EndOuterUndo".
                case "EndOuterUndo":
                    if (!IsFlowViewShowing()) {
                        break;
                    }

                    if (m_characterDirty) {
                        startFlowView(StartConfig.RootToParentBehavior);
                        Invalidate();
                        m_characterDirty = false;
                    }
                    else if (m_selectionDirty) {
                        handleSelectionChange();
                        Invalidate();
                        m_selectionDirty = false;
                    }
                    else if (!rootLevelConsistencyCheck()) {
                        startFlowView(StartConfig.RootToParentBehavior);
                        Invalidate();
                    }
                    break;
                case "ProjectChange": // fall through
                case "CurrentCharacterChange":
                    if (!IsFlowViewShowing()) {
                        break;
                    }

                    // Drops the old character ref and clears the view before restarting it from
                    // the selection.
                    clearCharacterMonitor();
                    clearFlowView();
                    startFlowView(StartConfig.RootToSelected);
                    break;
                case "LayoutControlAttached":
                    Control c = parm1 as Control;
                    // Acts only on controls tagged "Graph View". When the control is also named
                    // "Graph View" and unwired nodes exist, the scratch trees are deleted, a
                    // warning is logged, and the flat-list cache is emptied with undo disabled.
                    if ((string)c.Tag != "Graph View") {
                        break;
                    }

                    clearSelectedNodes();
                    if ((c.Name == "Graph View") && UnwiredNodesExist()) {
                        // The count shown in the warning is one less than the number of entries in
                        // the flat-list cache.
                        int numUnwired = m_flatListCache.Count - 1;
                        hkDataStore.Log.AddWarning(
                            "You've exited Flow View with (" + numUnwired + ") unwired " +
                            "item(s). These were automatically deleted. " +
                            "You may restore them using Edit > Undo.");

                        deleteScratchTrees();
                        bool d = hkUndoSystem.Disable();
                        m_flatListCache.Clear();
                        hkUndoSystem.Enable(d);
                    }
                    break;

                case "NowPlayingChange":
                    m_allActiveItems.Clear();
                    break;

                case "StateOrTransitionChanged":
                    // "None" never updates. "DuringSimulationAndPlayback" always updates.
                    // "DuringPlayback" updates only when the viewport is not in simulating mode.
                    if (m_showStateAndTransitions == ShowStateAndTransitions.DuringSimulationAndPlayback ||
                        (m_showStateAndTransitions == ShowStateAndTransitions.DuringPlayback && hkDataStore.ViewportState != hkPlaybackControlModeEnum.CONTROL_SIMULATING))
                    {
                        List<hkBehaviorGraph>  graphs;
                        List<hkState> states;
                        List<hkTransition> transitions;

                        // The "as" casts give null when a parameter is not the expected list type.
                        // The exception UpdateActiveItems then throws is swallowed by the empty
                        // catch, and the view is still invalidated.
                        graphs = parm1 as List<hkBehaviorGraph> ;
                        states = parm2 as List<hkState> ;
                        transitions = parm3 as List<hkTransition> ;

                        try
                        {
                            UpdateActiveItems(graphs, states, transitions);
                        }
                        catch {}

                        Invalidate();   // will cause redraw events for Flow View only
                    }
                    break;
                case "IsFVSelectionUnwired":
                    return IsSelectionUnwired();
                case "GetCurrentFVRoot":
                    // Returns the base node behind the root's RefMaker, or null when there is no
                    // root or RefMaker.
                    if (m_rootNode != null && m_rootNode.RefMaker != null) {
                        return m_rootNode.RefMaker.QuickDeref(0);
                    }
                    else {
                        return null;
                    }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the map from behavior graph to its active state or transition out of three
        /// parallel lists that share the same index. The map is cleared first, so only the latest
        /// notification is kept. A non-null state wins over the transition. If a graph appears
        /// twice, the later entry overwrites the earlier one. The state and transition lists must
        /// be at least as long as the graph list, or indexing throws.
        /// </summary>
        private void UpdateActiveItems( List<hkBehaviorGraph> activeBehaviorsChanged, List<hkState> activeStatesChanged, List<hkTransition> activeTransitionsChanged )
        {
            m_allActiveItems.Clear();

            for (int i = 0; i < activeBehaviorsChanged.Count; i++) {
                hkBehaviorGraph graph = activeBehaviorsChanged[i];
                hkState state = activeStatesChanged[i];
                hkTransition transition = activeTransitionsChanged[i];

                if (state != null) {
                    m_allActiveItems[graph] = state;
                }
                else {
                    m_allActiveItems[graph] = transition;
                }
            }
        }
        #endregion Implement hkIMessageListeningDistance
        #endregion API

        // draw tile indicating color of node
        private void drawTileColorPicker(AssetViewerTreeNode avTn,
                                         ref Graphics g,
                                         int alpha,
                                         float xScreen,
                                         float yScreen,
                                         float xScreen2,
                                         float yScreen2,
                                         bool vertical)
        {
            // A missing RefMaker leaves curNode null, which fails the interface test below, so no
            // tile is drawn.
            hkBaseNode curNode = null;
            if (avTn.RefMaker != null) {
                curNode = avTn.RefMaker.QuickDeref(0);
            }
            if (!(curNode is hkIWireRenderColor)) {
                return;
            }

            // Changes the alpha of the shared black pen. Later drawing with m_blackPen, such as
            // the plus/minus marks, uses this alpha until it is set again.
            m_blackPen.Color = Color.FromArgb(alpha, m_blackPen.Color.R, m_blackPen.Color.G, m_blackPen.Color.B);

            // The default gray tile is capped at alpha 110. A node with its own wire color enabled
            // is drawn at the full alpha instead.
            int ghostAlpha = alpha > 110 ? 110 : alpha;
            m_ghostBrush.Color = Color.FromArgb(ghostAlpha, 180, 180, 180); // default light gray
            
            hkIWireRenderColor wireRenderColor = curNode as hkIWireRenderColor;
            if (wireRenderColor.WireRenderColorEnabled)
            {
                m_ghostBrush.Color = Color.FromArgb(alpha, wireRenderColor.WireRenderColor.R,
                                                            wireRenderColor.WireRenderColor.G,
                                                            wireRenderColor.WireRenderColor.B);
            }

            float x;
            float y;
            getTileColorPickerPosition(vertical, xScreen, yScreen, xScreen2, yScreen2, out x, out y, true);

            // tileSize is half the square's side, so the tile is centred on (x, y). At zoom 2 the
            // half size is 4.2 and the square is 8.4 pixels wide.
            float tileSize = 2.1f * m_zoom;
            float scTileSize = tileSize*2f;
            g.FillRectangle(m_ghostBrush, x - tileSize, y - tileSize, scTileSize, scTileSize);


            m_generalPen.Color = Color.FromArgb(alpha, 50, 50, 50);
            g.DrawRectangle(m_generalPen, x - tileSize, y - tileSize, scTileSize, scTileSize);
        }

        /// <summary>
        /// Places the expand/collapse mark. LeftToRight, TopToBottom and any unlisted orientation
        /// use a negative offset, while RightToLeft and BottomToTop use a positive one. The drag
        /// region and the icon use the opposite signs. When screenSpace is true, the offset is
        /// converted with LengthToScreen first.
        /// </summary>
        private void getTilePlusMinusPosition(bool vertical, float x1, float y1, float x2, float y2, out float x, out float y, bool screenSpace)
        {
            float offset = screenSpace ? LengthToScreen(s_plusMinusEdgeOffset) : s_plusMinusEdgeOffset;
            switch (GetNodeOrientation(m_layout, vertical))
            {
            case NodeOrientation.RightToLeft: CalcWidgetPosition( offset, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.TopToBottom: CalcWidgetPosition(-offset, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.BottomToTop: CalcWidgetPosition( offset, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.LeftToRight:
            default: CalcWidgetPosition(-offset, vertical, x1, y1, x2, y2, out x, out y); break;
            }
        }
        // draw plus/minus squares to expand/collapse node
        private void drawTilePlusMinus(AssetViewerTreeNode avTn,
                                       AssetViewerTreeNode tr,
                                       ref Graphics g,
                                       float xScreen,
                                       float yScreen,
                                       float xScreen2,
                                       float yScreen2,
                                       bool vertical)
        {
            // Leaf nodes get no mark.
            if (avTn.Nodes.Count > 0)
            {
                float x;
                float y;

                getTilePlusMinusPosition(vertical, xScreen, yScreen, xScreen2, yScreen2, out x, out y, true);

                float width = LengthToScreen(s_plusMinusRadius);

                g.DrawLine(m_blackPen, x - width, y, x + width, y);
                // The horizontal bar is always drawn and the vertical bar turns it into a plus. A
                // collapsed node shows a plus. A state machine always shows a plus inside a
                // circle, whether it is expanded or not.
                if (!avTn.IsExpanded || (avTn.classType == hkClassEnum.hkbStateMachine))
                {
                    g.DrawLine(m_blackPen, x, y - width, x, y + width);
                }
                if (avTn.classType == hkClassEnum.hkbStateMachine)
                {
                    g.DrawEllipse(m_blackPen, x - width, y - width, width * 2, width * 2);
                }
            }
        }

        /// <summary>
        /// Same placement scheme as getTilePlusMinusPosition, using k_whiteDragRegionEdgeOffset
        /// with the opposite sign for each orientation.
        /// </summary>
        private void getWhiteDragRegionPosition(bool vertical, float x1, float y1, float x2, float y2, out float x, out float y, bool screenSpace)
        {
            float len = screenSpace ? LengthToScreen(k_whiteDragRegionEdgeOffset) : k_whiteDragRegionEdgeOffset;
            switch (GetNodeOrientation(m_layout, vertical))
            {
            case NodeOrientation.RightToLeft: CalcWidgetPosition(-len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.TopToBottom: CalcWidgetPosition( len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.BottomToTop: CalcWidgetPosition(-len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.LeftToRight:
            default: CalcWidgetPosition( len, vertical, x1, y1, x2, y2, out x, out y); break;
            }
        }

        // draw drag region
        private void drawWhiteDragRegion(AssetViewerTreeNode avtn,
                                         ref Graphics g,
                                         float xScreen,
                                         float yScreen,
                                         float xScreen2,
                                         float yScreen2,
                                         bool vertical)
        {
            bool isCharacter = avtn.classType == hkClassEnum.hkbCharacter;
            // Characters get no drag region, so isCharacter is always false below.
            if (isCharacter)
            {
                return;
            }

            // A new brush is created on each call and disposed at the end of the method.
            SolidBrush whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255));

            // Width and height are one pixel less than the screen rectangle.
            float width = xScreen2 - xScreen - 1;
            float height = yScreen2 - yScreen - 1;


            // Exactly one of the four trailing flags is true, chosen by orientation. LeftToRight
            // and any unlisted orientation set the first.
            switch (GetNodeOrientation(m_layout, vertical))
            {
            case NodeOrientation.RightToLeft: drawRoundRect(g, whiteBrush, m_blackPen, isCharacter, xScreen, yScreen, width, height, false, true,  false, false); break;
            case NodeOrientation.TopToBottom: drawRoundRect(g, whiteBrush, m_blackPen, isCharacter, xScreen, yScreen, width, height, false, false, true,  false); break;
            case NodeOrientation.BottomToTop: drawRoundRect(g, whiteBrush, m_blackPen, isCharacter, xScreen, yScreen, width, height, false, false, false, true ); break;
            case NodeOrientation.LeftToRight:
            default: drawRoundRect(g, whiteBrush, m_blackPen, isCharacter, xScreen, yScreen, width, height, true,  false, false, false); break;
            }

            whiteBrush.Dispose();
        }

        private void getTileIconPosition(bool vertical, float x1, float y1, float x2, float y2, out float x, out float y, bool screenSpace)
        {
            // A fixed length of 6, in world units before conversion, measured with the same sign
            // scheme as the drag region.
            float len = screenSpace ? LengthToScreen(6) : 6;
            switch (GetNodeOrientation(m_layout, vertical))
            {
            case NodeOrientation.RightToLeft: CalcWidgetPosition(-len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.TopToBottom: CalcWidgetPosition( len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.BottomToTop: CalcWidgetPosition(-len, vertical, x1, y1, x2, y2, out x, out y); break;
            case NodeOrientation.LeftToRight:
            default: CalcWidgetPosition( len, vertical, x1, y1, x2, y2, out x, out y); break;
            }
        }


        // draw icon on top of node
        private void drawTileIcon( AssetViewerTreeNode tr, ref Graphics g,
                                   float xScreen, float yScreen,
                                   float xScreen2, float yScreen2, bool vertical)
        {
            // The icon is drawn at 35% of its image size times the zoom. At zoom 2, a 16-pixel
            // image becomes 11.2 pixels, centred on the computed position.
            float height = m_assetViewer.imageListAll.Images[tr.ImageKey].Height * m_zoom * 0.35f;
            float width = m_assetViewer.imageListAll.Images[tr.ImageKey].Width * m_zoom * 0.35f;

            float contentX;
            float contentY;
            getTileIconPosition(vertical, xScreen, yScreen, xScreen2, yScreen2, out contentX, out contentY, true);

            float xOff = contentX - width / 2f;
            float yOff = contentY - height / 2f;
            g.DrawImage(m_assetViewer.imageListAll.Images[tr.ImageKey], xOff, yOff, width, height);
        }

        /// <summary>
        /// Does nothing for leaf nodes. The tree node is collapsed before ExpandCollapseCommon runs
        /// its layout pass, so that pass sees the new state.
        /// </summary>
        private void CollapseNode(AssetViewerTreeNode tn)
        {
            if (tn.Nodes.Count == 0) {
                return;
            }
            tn.Collapse();
            ExpandCollapseCommon(tn, false);
        }

        /// <summary>
        /// Mirror of CollapseNode. The node is expanded before the shared layout and animation
        /// step.
        /// </summary>
        private void ExpandNode(AssetViewerTreeNode tn)
        {
            if (tn.Nodes.Count == 0) {
                return;
            }
            tn.Expand();
            ExpandCollapseCommon(tn, true);
        }

        #region Camera
        /// <summary>
        /// Chooses the zoom that fits the box's width into the control's width, then lowers it if
        /// the box's height would not fit below k_canvasYOrigin. For example, a box 400 wide and
        /// 300 tall in a control 800 wide with 500 pixels of usable height gives 2 at first. Since
        /// 300 × 2 = 600 exceeds 500, the zoom becomes 500 / 300 ≈ 1.67. The result is clamped to
        /// the range 0.002 to 25.
        /// </summary>
        private void boundingBoxToZoom(BBox box, out float zoom)
        {
            // determine desired zoom
            zoom = this.Width / (box.X2 - box.X1);
            if ((box.Y2 - box.Y1) * zoom > (this.Height-k_canvasYOrigin))
            {
                zoom = (this.Height-k_canvasYOrigin) / (box.Y2 - box.Y1);
            }
            if (zoom > 25) {zoom = 25;}
            if (zoom < 0.002f) {zoom = 0.002f;}
        }
        /// <summary>
        /// Each offset is half the usable canvas extent, converted to world units by dividing by
        /// zoom, minus the box's centre. At zoom 2 with 800 usable pixels, that is 200 − center.X.
        /// Both DoZoomExtents overloads then add the canvas origin divided by zoom.
        /// </summary>
        private void boundingBoxToOffsets(BBox box, float zoom, out float offsetX, out float offsetY)
        {
            PointF center = box.Center();

            offsetX = (this.Width - k_canvasXOrigin) * 0.5f / zoom - center.X;
            offsetY = (this.Height-k_canvasYOrigin) * 0.5f / zoom - center.Y;
        }

        // general method used for expanding and collapsing nodes
        private void ExpandCollapseCommon(AssetViewerTreeNode clickNode, bool expanding)
        {
            // set to expand / collapse so mouse events are filtered out
            if (expanding) {
                // ControlState.NodesExpanding or NodesCollapsing stays set for the whole blocking
                // animation, and it is reset to Idle only after the loop.
                m_currControlState = ControlState.NodesExpanding;
            }
            else {
                m_currControlState = ControlState.NodesCollapsing;
            }

            // Layout and animation work on the flow-view root that owns the clicked node. The
            // source snapshot has to be taken before computeLayout moves the nodes, and the target
            // snapshot after it.
            AssetViewerTreeNode root = getFVRootNode(clickNode);

            // copy node positions from and to, or null if no animation
            CopyNodePositionsToSource(root);
            CopyHiddenFlagsToSource(root);

            computeLayout(root, clickNode);

            // copy node positions from and to, or null if no animation            
            CopyNodePositionsToTarget(root);
            CopyHiddenFlagsToTarget(root); // needed for animation

            // get current flow view bounds for zoom extents
            if (m_tracking == NodeTracking.TrackCurrentNodeOnly) {
                // With current-node tracking, the target view is the current view widened to
                // include the clicked node's subtree, so the camera grows to fit the subtree
                // without jumping away.
                m_zoomExtents = GetCurrentBBox();
                BBox child = ComputeChildBoundingBoxes(clickNode, false);
                child.GrowMult(1.1f / m_zoom);  // add a litte padding so tracking doesn't interfere with click-and-drag selection
                m_zoomExtents.GrowUnion(child);
            }
            else if (m_tracking == NodeTracking.ZoomExtents) {
                // With ZoomExtents tracking, the target view is every root's bounding box, padded
                // by k_zoomBoundingBoxPad.
                m_zoomExtents = GetBoundingBoxAll();
                m_zoomExtents.GrowMult(k_zoomBoundingBoxPad);
            }


            // animate positions of all nodes in flatList to target destination.
            // target destination defined by NodeInfo.step
            List<AssetViewerTreeNode> flatList = GetCorrespondingFlatList( root );
            
            DateTime start = DateTime.Now;
            float curStep = 0f;
            
            // The step is elapsed ticks divided by 4e6. A tick is 100 ns, so the animation takes
            // about 0.4 s. With animation turned off, the step is 1 and the loop runs once.
            while (curStep < 1f)
            {
                DateTime now = DateTime.Now;

                if (!m_expandCollapseAnimation) {
                    curStep = 1;
                }
                else {
                    curStep = (now.Ticks - start.Ticks) / (float)4e6; // approx. 0.4 seconds
                }
                
                // Repeats the pass while no time has elapsed yet, so the first drawn frame is past
                // the start position.
                if (curStep <= 0) {
                    continue;
                }

                if (curStep > 1) {
                    curStep = 1;
                }
                
                if (flatList != null) {
                    StepNodeAnimation(flatList, curStep);
                }

                // When expanding with tracking on, DoZoomExtents moves the camera part of the way
                // toward the target for each step and redraws. Otherwise the loop only sleeps and
                // refreshes.
                if (expanding && m_tracking != NodeTracking.None) {
                    DoZoomExtents(m_zoomExtents, curStep);
                }
                else {
                    Thread.Sleep(1);
                    Refresh();
                }

            }

            // finished expanding nodes
            m_currControlState = ControlState.Idle;
            Thread.Sleep(1);
            Refresh();
        }

        /// <summary>
        /// Moves the camera only when the padded selection reaches outside the current view. The
        /// union is compared with a copy of the view, and if they differ, the union is padded again
        /// and zoomed to with the animated mode (-1).
        /// </summary>
        private void panAndZoomSelectedAndCurrent()
        {
            if (m_selectedNodes.Count == 0) {
                return;
            }

            BBox cur = GetCurrentBBox();
            BBox old = new BBox(cur);
            BBox bboxSelected = GetBoundingBoxSelected();

            bboxSelected.GrowMult(k_zoomBoundingBoxPad);
            cur.GrowUnion(bboxSelected);

            if (!cur.Eq(old)) {
                cur.GrowMult(k_zoomBoundingBoxPad);
                DoZoomExtents(cur, -1);
            }
        }

        /// <summary>
        /// A control with zero width or height counts as visible. Otherwise every selected node's
        /// layout origin (ni.step) must be visible. Only that point is tested, not the whole tile.
        /// </summary>
        protected bool selectedNodesVisibilityTest()
        {
            if (Width == 0 || Height == 0) {
                return true;
            }

            foreach(AssetViewerTreeNode avtn in m_selectedNodes) {
                NodeInfo ni = avtn.Tag as NodeInfo;
                if (!IsPointVisible(ni.step)) {
                    return false;
                }
            }
            return true;
        }

        private void panToSelected()
        {
            BBox b = GetBoundingBoxSelected();
            panToBBox(b);
        }

        /// <summary>
        /// Pans without changing the zoom, so that the box's centre moves to the centre of the
        /// current view. For example, a view centre at x 100, a box centre at 150 and an offset of
        /// 10 give a new offset of -40. Offsets are lerped over about 0.4 s, and the final pass
        /// sets them exactly.
        /// </summary>
        private void panToBBox(BBox box)
        {
            float oldX = m_offsetX;
            float oldY = m_offsetY;

            BBox cur = GetCurrentBBox();
            PointF real = box.Center();
            float newX = -(real.X - cur.Center().X) + m_offsetX;
            float newY = -(real.Y - cur.Center().Y) + m_offsetY;

            DateTime start = DateTime.Now;
            float step = 0f;
            while (step < 1.0f)
            {
                DateTime now = DateTime.Now;
                step = (now.Ticks - start.Ticks) / (float)4e6;
                if (step >= 1.0f) {
                    step = 1.0f;
                    m_offsetX = newX;
                    m_offsetY = newY;
                } else {
                    m_offsetX = DoLerp( oldX, newX, step );
                    m_offsetY = DoLerp( oldY, newY, step );
                }

                Thread.Sleep(1);
                Refresh();
            }
        }

        /// <summary>
        /// Returns an empty BBox when there are no roots. Otherwise it returns the union of each
        /// root's subtree box.
        /// </summary>
        private BBox GetBoundingBoxAll()
        {
            List<AssetViewerTreeNode> rootList = getRootNodes();
            if (rootList.Count == 0) {
                return new BBox();
            }
            
            BBox allBBox = ComputeChildBoundingBoxes(rootList[0], false);
            for (int i = 1; i < rootList.Count; i++)
            {
                BBox curBBox = ComputeChildBoundingBoxes(rootList[i], false);
                allBBox.GrowUnion(curBBox);
            }
            return allBBox;
        }

        private BBox GetBoundingBoxSelected()
        {
            if (m_selectedNodes.Count == 0) {
                return new BBox();
            }

            // Starts from an inverted box, with float.MaxValue as the minimum corner and
            // float.MinValue as the maximum, so the unions are set by the selected nodes' boxes.
            BBox bboxSelected = new BBox(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);

            foreach (AssetViewerTreeNode node in m_selectedNodes)
            {
                BBox nodeBBox  = GetBBox(node);
                bboxSelected.GrowUnion(nodeBBox);
            }
            return bboxSelected;
        }

        /// <summary>
        /// The box starts at the node's layout origin. A flipped node swaps its extents. With width
        /// 120, m_nodeHeight 30 and origin (10, 20), the far corner is (130, 50) unflipped and (40,
        /// 140) flipped.
        /// </summary>
        private BBox GetBBox(AssetViewerTreeNode n)
        {
            NodeInfo ni = n.Tag as NodeInfo;

            PointF orig = new PointF(ni.step.X, ni.step.Y);
            float width = GetNodeWidth(n);

            PointF extent = new PointF();
            if (ni.flip) {
                extent.X = orig.X + m_nodeHeight;
                extent.Y = orig.Y + width;
            } else {
                extent.X = orig.X + width;
                extent.Y = orig.Y + m_nodeHeight;
            }

            return new BBox(orig, extent);
        }

        /// <summary>
        /// Does nothing when there is nothing to frame. The padding is based on the box's largest
        /// side. Passing -1 animates the move and passing 1 jumps straight to it.
        /// </summary>
        private void ZoomExtentsAll(bool doAnimation)
        {
            BBox expandedbbox = GetBoundingBoxAll();
            
            if (expandedbbox.IsEmpty()) {
                return;
            }
            expandedbbox.GrowByLargestSide(k_zoomBoundingBoxPad);
            
            DoZoomExtents(expandedbbox, doAnimation ? -1 : 1);
        }

        private void ZoomExtentsSelected(bool doAnimation)
        {
            BBox expandedbbox = GetBoundingBoxSelected();
            
            if (expandedbbox.IsEmpty()) {
                return;
            }

            expandedbbox.GrowByLargestSide(k_zoomBoundingBoxPad);

            DoZoomExtents(expandedbbox, doAnimation ? -1 : 1);
        }

        /// <summary>
        /// The visible world rectangle is found by mapping the canvas origin and the control's far
        /// corner from screen to world coordinates.
        /// </summary>
        private BBox GetCurrentBBox()
        {
            float x0 = k_canvasXOrigin;
            float y0 = k_canvasYOrigin;
            float x1 = Width;
            float y1 = Height;

            TransformScreenToPoint(ref x0, ref y0);
            TransformScreenToPoint(ref x1, ref y1);

            return new BBox(x0, y0, x1, y1);
        }

        /// <summary>
        /// Jumps to the box at once, without animation, and redraws.
        /// </summary>
        private void DoZoomExtents(BBox box)
        {
            boundingBoxToZoom(box, out m_zoom);
            boundingBoxToOffsets(box, m_zoom, out m_offsetX, out m_offsetY);

            m_offsetX += k_canvasXOrigin / m_zoom;
            m_offsetY += k_canvasYOrigin / m_zoom;

            Refresh();
        }

        /// <summary>
        /// stepSize selects the mode. A value of 1 jumps and refreshes. A value of -1 animates from
        /// the current view to the target over about 0.8 s, at 8e6 ticks. Any other value makes a
        /// single interpolated move of that fraction and stops. The target zoom and offsets are
        /// applied first so that GetCurrentBBox can read the target view. ExpandCollapseCommon
        /// calls this with its growing step, and since each call interpolates from wherever the
        /// camera is, repeated calls close in on the target.
        /// </summary>
        private void DoZoomExtents(BBox box, float stepSize)
        {
            BBox cur = GetCurrentBBox();

            boundingBoxToZoom(box, out m_zoom);
            boundingBoxToOffsets(box, m_zoom, out m_offsetX, out m_offsetY);

            m_offsetX += k_canvasXOrigin / m_zoom;
            m_offsetY += k_canvasYOrigin / m_zoom;

            if (stepSize == 1)
            {
                Refresh();
                return;
            }

            BBox newBBox = GetCurrentBBox();
            DateTime start = DateTime.Now;

            bool doAnimation = (stepSize == -1);
            float step = 0f;
            while (step < 1.0f)
            {
                if (doAnimation)
                {
                    DateTime now = DateTime.Now;
                    step = (now.Ticks - start.Ticks) / (float)8e6; // 0.8 seconds
                } else {
                    step = stepSize;
                }
                
                BBox temp = new BBox();

                // The last step uses the exact target box, so rounding in the interpolation cannot
                // leave the camera short of it.
                if (step >= 1.0f) {
                    step = 1.0f;
                    temp.Set(newBBox);
                }
                else {
                    temp = BBox.interp(cur, newBBox, step);
                }

                boundingBoxToZoom(temp, out m_zoom);
                boundingBoxToOffsets(temp, m_zoom, out m_offsetX, out m_offsetY);
                
                m_offsetX += k_canvasXOrigin / m_zoom;
                m_offsetY += k_canvasYOrigin / m_zoom;

                Thread.Sleep(1);
                Refresh();

                if (!doAnimation) {
                    break;
                }
            }
        }
        #endregion
    }
}
