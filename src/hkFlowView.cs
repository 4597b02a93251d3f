/*
 * Shows the asset viewer's character tree as a flow diagram rooted at one tree node, keeping
 * flattened per-tree node lists in m_flatListCache and a local list of selected nodes. The
 * constructor subscribes to asset viewer events and the message pump, then sets up painting
 * styles, timers, a context menu and a zoom cursor. startFlowView picks a root from the asset
 * viewer selection, and initializeFlowView then resets the cache and selection before rebuilding,
 * ghosting and zooming. Selection edits write to hkDataStore.Selection inside undo groups and
 * broadcast "SelectionChange". The cache is cleared with the undo system disabled so clearing is
 * never recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

using CommonDialog;

using System.Security;

namespace LanroRen
{
    public partial class hkFlowView : UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        /// <summary>
        /// The view's own selection; selectNode replaces it with a single node, and initializeZoom
        /// falls back to the root nodes when it is empty.
        /// </summary>
        protected List<AssetViewerTreeNode> m_selectedNodes = new List<AssetViewerTreeNode>();

        private Hashtable m_allActiveItems = new Hashtable();

        /// <summary>
        /// Root of the main tree being drawn; null after clearFlowView, and handleSelectionChange
        /// does nothing while it is null.
        /// </summary>
        private AssetViewerTreeNode m_rootNode;

        // Behind the scenes the m_flatListCache caches off flattened versions of all of the selectable nodes in a tree.
        protected hkList<List<AssetViewerTreeNode>> m_flatListCache = new hkList<List<AssetViewerTreeNode>>();
        protected hkAssetViewer m_assetViewer;

        private float m_offsetX = 0.0f;
        private float m_offsetY = 0.0f;
        private float m_antsOffset = 0.0f;

        /// <summary>
        /// When true, initializeFlowView expands the whole root subtree before the cache is
        /// rebuilt.
        /// </summary>
        private bool m_expandAllOnOpen = true;
        /// <summary>
        /// Chooses the node height: 6 when dense, 9 otherwise, applied in initializeFlowView and
        /// newLayout.
        /// </summary>
        private bool m_dense = false;

        private FlowLayout m_layout = FlowLayout.LeftRight;

        /// <summary>
        /// Reset to false by clearSelection once the data store selection has been cleared.
        /// </summary>
        private bool m_selectionDirty = false;
        private NodeTracking m_tracking;
        private bool m_expandCollapseAnimation = true;

        protected bool m_characterDirty = false;

        private ShowStateAndTransitions m_showStateAndTransitions = ShowStateAndTransitions.DuringSimulationAndPlayback;

        // Mouse variables.
        private int m_origMouseX;
        private int m_origMouseY;
        private int m_lastMouseX;
        private int m_lastMouseY;
        private float m_origMouseXi;
        private float m_origMouseYi;
        private float m_lastMouseXi;
        private float m_lastMouseYi;

        private MouseControlState m_mouseState = new MouseControlState();

        public ControlState m_currControlState;

        /// <summary>
        /// When true, initializeZoom zooms to everything and skips its own bounds computation.
        /// </summary>
        private bool m_zoomExtentsOnOpen = false;
        private BBox m_zoomExtents = new BBox();

        private bool m_reverseZoomDirection = false;

        private List<AssetViewerTreeNode> m_visibleChildNodesInExpandAll = new List<AssetViewerTreeNode>();

        private List<hkBaseNode> m_ghostsToRenderList = new List<hkBaseNode>();

        private ContextMenu m_disconnectCtxtMenu = new ContextMenu();
        private ContextMenu m_connectCtxtMenu = new ContextMenu();

        private Cursor kZoomCursor;

        /// <summary>
        /// Starting value only; initializeFlowView and newLayout overwrite it with 6 or 9.
        /// </summary>
        int m_nodeHeight = 10;

        /// <summary>
        /// Ticks every 14 ms once started, about 71 times a second; the ants timer below ticks
        /// every 50 ms, 20 times a second.
        /// </summary>
        Timer m_animationTimer = new Timer();
        Timer m_antsTimer = new Timer();

        // Colors and pens for the rendering of the flowview.
        SolidBrush m_nodeBrush = new SolidBrush(Color.FromArgb(0, 166, 0));
        /// <summary>
        /// Alpha is 0, so this brush starts fully transparent whatever its RGB values.
        /// </summary>
        SolidBrush m_ghostBrush = new SolidBrush(Color.FromArgb(0, 180, 180, 180));
        SolidBrush m_textBrush = new SolidBrush(Color.Black);
        Pen m_generalPen = new Pen(Color.Black, 1);
        readonly Pen m_blackPen = new Pen(Color.FromArgb(70, 70, 70), 1); //a click too dark to be black
        readonly Pen m_blackPen2 = new Pen(Color.FromArgb(70, 70, 70), 2);
        Pen m_selectionPen = new Pen(Color.Blue, 3);
        Pen m_selectionAndActivePen = new Pen(Color.LimeGreen, 3);
        Pen m_activePen = new Pen(Color.DarkGreen, 3);
        readonly Pen k_dragSelectionPen = new Pen(Color.FromArgb(70, 70, 70), 2);
        Pen m_refColorPen = new Pen(Color.FromArgb(115, 177, 216), 3);
        Pen m_arrowLinePen = new Pen(Color.FromArgb(60, 60, 60), 2);
        Pen m_arrowHeadPen = new Pen(Color.FromArgb(60, 60, 60), 6);
        SolidBrush m_nodeShadowBrush = new SolidBrush(Color.FromArgb(80, 80, 90));

        float m_zoom = 1.0f;
        /// <summary>
        /// k_arial is a const, so it can be used here even though it is declared further down.
        /// </summary>
        Font m_textFont = new Font(k_arial, 12);

        private Point? m_lineP2 = null;

        private const string kClipEvents = "Clip Events";
        private const string kSelectItems = "Select Items";
        private const string kAddClip = "Add Clip";
        private const string kAddModifier = "Add Modifier";

        private const string kSelectEvent = "Select Event";
        private const string kSelectVariable = "Select Variable";

        private const string kAddBlendGrp = "Add Blend";

        private const string kEmptyString = "";

        private const string kReparentChild = "Reparent Child Node";
        private const string kAddNodeToState = "Add node to state";
        private const string kAddNodeToBlend = "Add node to blend";
        private const string kAddNodeToModGen = "Add node to modifier generator";
        private const string kAddNodeToCustom = "Add node to custom node";

        private const string kDetachChildFromParent = "Detach Child From Parent";

        private const float k_minTextSize = 1;
        private const float k_zoomBoundingBoxPad = 0.05f;
        private const string k_arial = "Arial";
        private const float k_minNodeSize = 0.2f;

        // Constants used for the draw of the circles connected to a node's source.
        private const float k_whiteDragRegionRadius = 3.0f;
        private const float k_whiteDragRegionEdgeOffset = 1.0f;

        private const float k_colorPickerRadius = 2.0f;
        private const float k_colorPickerEdgeOffset = 6f;


        // Tool Tip
        private FlowViewToolTip m_toolTip = new FlowViewToolTip();

        private const float k_titleBarHeight = 17;
        private const float k_buttonBarHeight = 29;
        private const float k_canvasXOrigin = 0;
        /// <summary>
        /// The canvas starts below the title bar and button bar: 17 + 29 = 46.
        /// </summary>
        private const float k_canvasYOrigin = k_titleBarHeight + k_buttonBarHeight;

        protected hkRefMaker<hkSelection> m_selectionRef = new hkRefMaker<hkSelection>();
        protected hkRefMaker<hkBehaviorGraph> m_characterRef = new hkRefMaker<hkBehaviorGraph>();

        // edit box
        int m_ToolX = -1;
        int m_ToolY = -1;

        Timer m_hoverTimer = new Timer();

        // plus\minus button rendering constants
        private const float s_plusMinusRadius = 1.0f;
        private const float s_plusMinusEdgeOffset = 2.0f;


        // graph managment variables.
        protected AssetViewerTreeNode RootNode { get { return m_rootNode; } }

        IContainer components;
        ContextMenuStrip contextMenuStrip1;

        public ToolStrip toolStripFV;
        private ToolStripMenuItem addClipToolStripMenuItem;
        private ToolStripMenuItem addBlendToolStripMenuItem;
        private ToolStripMenuItem addModifierGeneratorToolStripMenuItem;
        private ToolStripMenuItem addCustomGeneratorToolStripMenuItem;
        private ToolStripMenuItem addBehaviorNodeToolStripMenuItem;
        private ToolStripMenuItem addModifierToolStripMenuItem;

        private ToolStripButton goToParentToolStripButton;
        private ToolStripButton zoomExtentsToolStripButton;
        private ToolStripButton zoomExtentsSelectedToolStripButton;
        private ToolStripSeparator toolStripSeparator1;
        Panel panel1;
        private ToolStripButton OptionsToolStripButton;
        private ToolStripButton toolStripShowBeh;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripShowFView;
        private ImageList imageList1;

        private const int kHoverInterval = 100;
        private const int kMouseMoveDeadZone = 16;  // mouse has to move at least this far to count as movement
        private const float kToolTipDeadZone = 100;

        public const string kViewOnStartup = "General.ViewOnStartup"; // Environment Reg Variable
        private const string kFVAnimationNodeExpand = "FlowView.AnimateNodeExpansion";
        private const string kFVExpandAllOnOpen = "FlowView.ExpandAllOnOpen";
        private const string kFVDense = "FlowView.Dense";
        private const string kFVLayout = "FlowView.Layout";
        private const string kFVNodeTracking = "FlowView.NodeTracking";
        private const string kFVZoomOnOpen = "FlowView.ZoomExtentsOnOpen";
        private const string kShowStateAndTransitions = "FlowView.EnablePlaybackHighlighting";
        private const string kMsgUnwired = "Deleting unattached trees cannot be undone. Are you sure you want to continue?";
        private const string kConfirmDel = "Confirm Delete";

        /// <summary>
        /// Win32 GDI block transfer that copies a rectangle of pixels from the source device
        /// context to the destination, with dwRop choosing how the pixels combine.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern long BitBlt(IntPtr hdcDest, // handle to destination DC
                                                   int nXDest,    // x-coord of destination upper-left corner
                                                   int nYDest,    // y-coord of destination upper-left corner
                                                   int nWidth,    // width of destination rectangle
                                                   int nHeight,   // height of destination rectangle
                                                   IntPtr hdcSrc,     // handle to source DC
                                                   int nXSrc,     // x-coordinate of source upper-left corner
                                                   int nYSrc,     // y-coordinate of source upper-left corner
                                                   int dwRop      // raster operation code
                                                   );

        /// <summary>
        /// Created once in the constructor from this control, which requires the control's window
        /// handle to exist.
        /// </summary>
        System.Drawing.Graphics m_dummyGraphics;

        protected bool m_ignoreAVMessages = false;

        /// <summary>
        /// Fails before anything is wired, so a view without an asset viewer never subscribes to
        /// its events.
        /// </summary>
        public hkFlowView(hkAssetViewer assetViewer)
        {
            if (assetViewer == null)
            {
                throw new Exception("Asset Viewer is null.  Flow View cannot initialize.");
            }

            m_assetViewer = assetViewer;

            m_dummyGraphics = this.CreateGraphics();

            // Subscriptions are made before InitializeComponent, so the asset viewer can call into
            // this view from here on.
            m_assetViewer.ExpandedOrCollapsedEvent += new EventHandler(AvEvent_NodesExpandedOrCollapsed);
            m_assetViewer.ExpandedEvent += new EventHandler(AvEvent_NodesExpandedWithAnim);
            m_assetViewer.ExpandAllEvent += new EventHandler(AvEvent_ExpandAllWithAnim);
            m_assetViewer.CollapsedEvent += new EventHandler(AvEvent_NodesCollapsedWithAnim);
            m_assetViewer.BeforeDeleteEvent += new hkAssetViewer.BeforeDeleteDelegate(AvEvent_BeforeDelete);
            m_assetViewer.CharactersTreeDirtyEvent += new EventHandler(AvEvent_CharactersTreeDirty);

            

            // Must run before imageList1 is read for the zoom cursor below.
            InitializeComponent();

            InitRefMessageSystem();

            hkMessagePump.AddReceiver(OnMessage);

            // The control paints itself entirely in the paint message into a back buffer, which
            // skips the separate background erase and so avoids flicker.
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);

            // The timers are only configured here; none of them is started by the constructor.
            m_animationTimer.Interval = 14;
            m_animationTimer.Tick += new System.EventHandler(this.animationTimer_Tick);
        
            m_antsTimer.Interval = 50;
		    m_antsTimer.Tick += new System.EventHandler(this.antsTimer_Tick);

            // No interval is set here, so the hover timer keeps its default until one is assigned.
            m_hoverTimer.Tick += new EventHandler(OnHoverTimer);

            EventHandler showDisconnectDlgHandler = new EventHandler(OnDisconnectCtxtMenu);
            // The menu holds one item, at index 0, tagged with 0.
            m_disconnectCtxtMenu.MenuItems.Add("Unwire from Parent", showDisconnectDlgHandler);
            m_disconnectCtxtMenu.MenuItems[0].Tag = 0;


            // create the zoom cursor
            Bitmap cursorBitmap = imageList1.Images["zoomCursor"] as Bitmap;
            cursorBitmap.MakeTransparent(cursorBitmap.GetPixel(0, 0));
            IntPtr ico = cursorBitmap.GetHicon();
            kZoomCursor = new Cursor(ico);
            cursorBitmap.Dispose();
        }

        /// <summary>
        /// Picks a root node and returns true when one is found; every failing path clears the view
        /// and returns false. hkLayoutManager.Attach runs on every path, before initializeFlowView
        /// on the success path.
        /// </summary>
        protected bool startFlowView(StartConfig startConfig)
        {
            AssetViewerTreeNode startNode = m_assetViewer.TreeViewCharacters.SelectedNode;

            // When nothing, or a top-level node, is selected, it continues only if there is
            // exactly one top-level node and a current character, and starts from that character's
            // child behavior.
            if (startNode == null || startNode.Parent == null)
            {
                TreeNodeCollection characterNodes = m_assetViewer.TreeViewCharacters.Nodes;
                if (characterNodes.Count != 1)
                {
                    clearFlowView();
                    hkLayoutManager.Attach(this);
                    return false;
                }

                AssetViewerTreeNode currentCharacter = m_assetViewer.CurrentCharacter;
                if (currentCharacter == null)
                {
                    clearFlowView();
                    hkLayoutManager.Attach(this);
                    return false;
                }

                startNode = currentCharacter.GetChildBehavior();
            }

            // A start node that is not below a behavior is moved to a behavior: a character's own
            // child behavior, or otherwise the behavior of its parent character.
            if (startNode != null && !startNode.IsBelowBehavior())
            {
                if (startNode.classType == hkClassEnum.Character)
                {
                    startNode = startNode.GetChildBehavior();
                }
                else
                {
                    AssetViewerTreeNode parentCharacter = startNode.GetParentCharacter();
                    if (parentCharacter == null)
                    {
                        clearFlowView();
                        hkLayoutManager.Attach(this);
                        return false;
                    }

                    startNode = parentCharacter.GetChildBehavior();
                }
            }

            if (startNode != null)
            {
                // Climbs to a selectable ancestor so the root is always something the view can
                // select.
                if (!startNode.IsSelectable())
                {
                    startNode = startNode.GetSelectableParent();
                }

                // RootToParentBehavior widens the root to the enclosing behavior graph unless the
                // node already is one.
                if (startConfig == StartConfig.RootToParentBehavior && startNode.classType != hkClassEnum.BehaviorGraph)
                {
                    startNode = startNode.GetParentBehavior();
                }

                m_rootNode = startNode;

                // The root is expanded before the cache is rebuilt from it.
                if (!m_rootNode.IsExpanded)
                {
                    m_rootNode.Expand();
                }

                hkLayoutManager.Attach(this);
                initializeFlowView();
                reInitCharacterMonitor();
            }
            else
            {
                clearFlowView();
                hkLayoutManager.Attach(this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Selection, character monitor and scratch trees are cleared before the root is nulled;
        /// rebuilding with a null root then leaves the main tree empty.
        /// </summary>
        private void clearFlowView()
        {
            clearSelectedNodes();
            clearCharacterMonitor();
            deleteScratchTrees();

            hkUndoSystem.Disable();
            m_flatListCache.Clear();
            hkUndoSystem.Enable();

            m_rootNode = null;
            rebuildMainTreeInFlatListCache();
        }

        /// <summary>
        /// Expects m_rootNode to be set, as ExpandAll is called on it when m_expandAllOnOpen is
        /// true. Focus is taken first so the view receives keyboard input.
        /// </summary>
        private void initializeFlowView()
        {
            this.Focus();

            clearSelectedNodes();
            deleteScratchTrees();

            hkUndoSystem.Disable();
            m_flatListCache.Clear();
            hkUndoSystem.Enable();

            m_nodeHeight = m_dense ? 6 : 9;

            if (m_expandAllOnOpen)
            {
                m_rootNode.ExpandAll();
            }

            // Cache rebuild, selection rebuild, ghosting and zoom run in that order: ghosting
            // walks the cache, and zoom reads bounds from the selection or roots.
            rebuildMainTreeInFlatListCache();
            rebuildSelectedNodesList();
            initializeGhosting();
            initializeZoom();
        }

        /// <summary>
        /// Without zoom-to-all, it frames the selected nodes, or the root nodes when nothing is
        /// selected. The bounds start inverted (MaxValue, -MaxValue), so the first union takes that
        /// node's box whole. Nodes without a NodeInfo tag are skipped, and if none have one the
        /// view keeps its current zoom.
        /// </summary>
        internal void initializeZoom()
        {
            if (m_zoomExtentsOnOpen)
            {
                ZoomExtentsAll(false);
                return;
            }

            BBox bounds = new BBox(int.MaxValue, int.MaxValue, -int.MaxValue, -int.MaxValue);
            List<AssetViewerTreeNode> nodes = m_selectedNodes.Count == 0 ? getRootNodes() : m_selectedNodes;
            int boxCount = 0;

            foreach (AssetViewerTreeNode node in nodes)
            {
                if (node != null)
                {
                    NodeInfo info = node.Tag as NodeInfo;
                    if (info != null)
                    {
                        BBox nodeBox = new BBox();
                        GetBoundingBox(info, out nodeBox.X1, out nodeBox.Y1, out nodeBox.X2, out nodeBox.Y2);
                        bounds.GrowUnion(nodeBox);
                        boxCount++;
                    }
                }
            }

            if (boxCount > 0)
            {
                // Bounds are passed through GrowMult with 3 before DoZoomExtents.
                bounds.GrowMult(3f);
                DoZoomExtents(bounds, 1f);
            }
        }

        /// <summary>
        /// Lays everything out again after a density or layout change. The main tree is rebuilt,
        /// then each scratch tree gets a fresh layout and a rebuilt flat list.
        /// </summary>
        private void newLayout(bool zoomExtents)
        {
            m_nodeHeight = m_dense ? 6 : 9;
            rebuildMainTreeInFlatListCache();

            List<AssetViewerTreeNode> scratchRoots = new List<AssetViewerTreeNode>();
            List<List<AssetViewerTreeNode>> oldLists = new List<List<AssetViewerTreeNode>>();

            // Roots and old lists are gathered first and replaced in a second loop, because
            // changing m_flatListCache inside this foreach would change the collection being
            // enumerated.
            foreach (List<AssetViewerTreeNode> nodeList in m_flatListCache)
            {
                AssetViewerTreeNode treeRoot = getFVRootNode(nodeList[nodeList.Count - 1]);
                if (treeRoot != m_rootNode)
                {
                    computeLayout(treeRoot);
                    scratchRoots.Add(treeRoot);
                    oldLists.Add(findInFlatListCache(treeRoot));
                }
            }

            // index pairs each scratch root with the old list found for it in the first loop.
            int index = 0;
            hkUndoSystem.Disable();
            foreach (AssetViewerTreeNode scratchRoot in scratchRoots)
            {
                List<AssetViewerTreeNode> newList = new List<AssetViewerTreeNode>();
                buildListFromTree(scratchRoot, newList);
                // The old list is removed and the new one added, so rebuilt scratch lists move to
                // the end of the cache.
                m_flatListCache.Remove(oldLists[index]);
                m_flatListCache.Add(newList);
                index++;
            }
            hkUndoSystem.Enable();

            if (zoomExtents)
            {
                ZoomExtentsAll(false);
            }

            this.Refresh();
        }

        /// <summary>
        /// A selection spanning several characters clears the view, and a selection under a
        /// different character restarts it. Otherwise the root widens to cover the selection, and
        /// the old root is passed to the cache rebuild.
        /// </summary>
        private void handleSelectionChange()
        {
            if (m_rootNode == null)
                return;

            if (multiCharSelection())
            {
                clearFlowView();
                return;
            }

            AssetViewerTreeNode oldRoot = m_rootNode;

            if (m_assetViewer.TreeViewCharacters.SelectedNode != null &&
                m_assetViewer.TreeViewCharacters.SelectedNode.GetParentCharacter() != m_rootNode.GetParentCharacter())
            {
                startFlowView(StartConfig.RootToSelected);
                return;
            }

            m_rootNode = getCommonRootFromAVSelection();
            rebuildMainTreeInFlatListCache(oldRoot);
            rebuildSelectedNodesList();
            panAndZoomSelectedAndCurrent();
        }

        /// <summary>
        /// Returns true only when the asset viewer selection spans more than one parent character,
        /// for example nodes under characters A, A and B return true at the third node. An empty
        /// local or asset viewer selection returns false.
        /// </summary>
        private bool multiCharSelection()
        {
            if (m_selectedNodes.Count == 0)
                return false;

            List<TreeNode> avSelection = m_assetViewer.TreeViewCharacters.SelectedNodes;
            List<AssetViewerTreeNode> selectedNodes = new List<AssetViewerTreeNode>();

            if (avSelection.Count == 0)
                return false;

            // Each selected TreeNode is cast to AssetViewerTreeNode, so every selected node must
            // be of that type or the loop throws.
            foreach (AssetViewerTreeNode node in avSelection)
            {
                selectedNodes.Add(node);
            }

            AssetViewerTreeNode firstNode = selectedNodes[0];
            AssetViewerTreeNode firstCharacter = firstNode.GetParentCharacter();

            for (int i = 1; i < selectedNodes.Count; i++)
            {
                if (selectedNodes[i].GetParentCharacter() != firstCharacter)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Climbs from the current root until it contains or equals each selected node. Climbing
        /// stops once the candidate is no longer below a behavior, so the result may not cover a
        /// node outside that behavior. Needs m_rootNode non-null.
        /// </summary>
        private AssetViewerTreeNode getCommonRootFromAVSelection()
        {
            AssetViewerTreeNode commonRoot = m_rootNode;
            List<TreeNode> avSelection = m_assetViewer.TreeViewCharacters.SelectedNodes;

            foreach (AssetViewerTreeNode node in avSelection)
            {
                while (!commonRoot.IsParentOf(node) && commonRoot != node && commonRoot.IsBelowBehavior())
                {
                    commonRoot = commonRoot.Parent;
                }
            }

            return commonRoot;
        }

        /// <summary>
        /// The local list is cleared first; the store clear and the broadcast share one undo group.
        /// </summary>
        private void clearSelection()
        {
            clearSelectedNodes();

            hkUndoSystem.BeginGroup("Select State");
            hkDataStore.Selection.Clear();
            m_selectionDirty = false;
            hkMessagePump.Send(this, "SelectionChange");
            hkUndoSystem.EndGroup("Select State");
        }

        /// <summary>
        /// Replaces the selection with the root alone, and adds nothing when the root is null or
        /// not selectable.
        /// </summary>
        private void selectRootDefault()
        {
            clearSelectedNodes();

            hkUndoSystem.BeginGroup("Select State");
            hkDataStore.Selection.Clear();

            if (m_rootNode != null && m_rootNode.IsSelectable())
            {
                m_assetViewer.Selection_AddRef(m_rootNode.RefMaker.QuickDeref(), m_rootNode);
            }

            hkMessagePump.Send(this, "SelectionChange");
            hkUndoSystem.EndGroup("Select State");
        }

        /// <summary>
        /// Acts on the first selected node: selects its parent when selectable, else its
        /// grandparent when that is selectable, else nothing.
        /// </summary>
        private void selectParent()
        {
            if (m_selectedNodes.Count == 0)
                return;

            AssetViewerTreeNode selected = m_selectedNodes[0];
            AssetViewerTreeNode parent = selected.Parent;

            if (parent != null)
            {
                if (parent.IsSelectable())
                {
                    selectNode(parent);
                    return;
                }

                AssetViewerTreeNode grandParent = parent.Parent;
                if (grandParent != null && grandParent.IsSelectable())
                {
                    selectNode(grandParent);
                }
            }
        }

        /// <summary>
        /// For a behavior-graph root the lookup starts at its parent, otherwise at the root itself;
        /// with no behavior above, the root is selected again.
        /// </summary>
        protected void reRootToParentBehavior()
        {
            if (m_rootNode == null)
                return;

            if (m_rootNode.Parent == null)
                return;

            AssetViewerTreeNode newRoot = m_rootNode.classType == hkClassEnum.BehaviorGraph ? m_rootNode.Parent.GetParentBehavior() : m_rootNode.GetParentBehavior();

            if (newRoot != null)
            {
                selectNode(newRoot);
            }
            else
            {
                selectNode(m_rootNode);
            }
        }

        /// <summary>
        /// Needs exactly one selected node, and stops when that node tops its own flow tree without
        /// being below a behavior.
        /// </summary>
        protected void selectParentBehavior()
        {
            if (m_selectedNodes.Count != 1)
                return;

            if (m_selectedNodes[0] == getFVRootNode(m_selectedNodes[0]) && !m_selectedNodes[0].IsBelowBehavior())
                return;

            if (m_selectedNodes[0].Parent != null)
            {
            AssetViewerTreeNode parentNode = m_selectedNodes[0].Parent.GetParentBehavior();

                if (parentNode != null)
                {
                    selectNode(parentNode);
                }
            }
        }

        /// <summary>
        /// Needs a non-null node with a RefMaker. The store selection is replaced and broadcast
        /// before the local list is replaced, all inside one "Select Items" undo group.
        /// </summary>
        protected void selectNode(AssetViewerTreeNode node)
        {
            hkUndoSystem.BeginGroup(kSelectItems);

            hkDataStore.Selection.Clear();
            m_assetViewer.Selection_AddRef(node.RefMaker.QuickDeref(), node);
            hkMessagePump.Send(this, "SelectionChange");

            m_selectedNodes.Clear();
            m_selectedNodes.Add(node);

            hkUndoSystem.EndGroup(kSelectItems);
        }

        /// <summary>
        /// Turns off wire render colour on every cached node whose object implements
        /// hkIWireRenderColor, grouped so the whole pass is one undo step.
        /// </summary>
        private void initializeGhosting()
        {
            m_ghostsToRenderList.Clear();

            hkUndoSystem.BeginGroup("Init Flowview Ghosting");

            foreach (List<AssetViewerTreeNode> nodeList in m_flatListCache)
            {
                foreach (AssetViewerTreeNode node in nodeList)
                {
                    if (node.RefMaker != null)
                    {
                        hkBaseNode nodeBase = node.RefMaker.QuickDeref();
                        hkIWireRenderColor wireRenderColor = nodeBase as hkIWireRenderColor;
                        if (wireRenderColor != null)
                        {
                            wireRenderColor.WireRenderColorEnabled = false;
                        }
                    }
                }
            }
            hkUndoSystem.EndGroup("Init Flowview Ghosting");
        }

        /// <summary>
        /// When disposing managed resources, releases the designer components container and then
        /// defers to the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
