/*
 * Declares the view's internal enums and helper types for mouse gestures and property sockets,
 * plus commands that create new unwired nodes at a clicked point. The add methods build objects
 * through hkDataStore in the root node's file, some after a selection dialog, and most hand the
 * top object to createScratchTree with the screen coordinates. Undo groups bracket that work so
 * the created objects form one undoable step, and each method opens and closes its group under the
 * same name. Clip lists become either separate scratch trees stacked from one point or the
 * children of a new blend.
 */
namespace LanroRen

{ 
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D; 
	using System.Reflection;
	using System.Windows.Forms;  

    using Havok;
    using Color = System.Drawing.Color; 

	public partial class hkFlowView: UserControl, hkIRefMessage, hkIMessageListeningDistance
    {
        #region Private Classes and Enums

        protected enum StartConfig
        {
            RootToSelected,
            RootToParentBehavior
        }

        public enum ViewOnStartupEnum
        {
            FlowView,
            GraphView
        }

        private enum ShowStateAndTransitions
        {
            None,
            DuringPlayback,
            DuringSimulationAndPlayback
        };

		/// <summary>
		/// NodeSelected shares Idle's value 0, so a comparison cannot tell the two apart;
		/// NodesCollapsing and NodesExpanding follow as 1 and 2.
		/// </summary>
		public enum ControlState: int {  
			Idle, 
			NodeSelected = Idle,
			NodesCollapsing, 
			NodesExpanding
		}
		private enum NodeTracking {
			None, 
			ZoomExtents, 
			TrackCurrentNodeOnly
		}

        /// <summary>
        /// Tracks what the current mouse gesture is doing, the node it acts on, and the two corners
        /// of a selection rectangle; P1 is the anchor set on reset and P2 follows the pointer.
        /// </summary>
        private class MouseControlState
        {
            // Don't make these non-protected, subclasses will want to use them
            protected MouseControlStateEnum m_state;
            protected AssetViewerTreeNode m_node;
            protected Point m_selectionRectangleP1;
            protected Point m_selectionRectangleP2;

            public MouseControlState()
            {
                m_node = null;
                m_state = MouseControlStateEnum.None;
                m_selectionRectangleP1 = new Point();
                m_selectionRectangleP2 = new Point();
            }

            public void SetState(MouseControlStateEnum s, AssetViewerTreeNode t)
            {
                m_state = s;
                m_node = t;
            }

            /// <summary>
            /// Clears the gesture and places both corners at (x, y), giving a zero-size rectangle
            /// whose anchor P1 the later calls keep.
            /// </summary>
            public void SetStateNone(int x, int y)
            {
                m_state = MouseControlStateEnum.None;
                m_node = null;
                m_selectionRectangleP1.X = x;
                m_selectionRectangleP1.Y = y;
                m_selectionRectangleP2.X = x;
                m_selectionRectangleP2.Y = y;
            }

            /// <summary>
            /// Leaves P1 where SetStateNone put it and moves only P2, so the rectangle spans from
            /// the anchor to the current pointer.
            /// </summary>
            public void SetDrawingSelectionRectangle(int x, int y)
            {
                m_state = MouseControlStateEnum.DrawingSelectionRectangle;
                m_node = null;
                m_selectionRectangleP2.X = x;
                m_selectionRectangleP2.Y = y;
            }
            public void SetSelectionP2(int x, int y)
            {
                m_selectionRectangleP2.X = x;
                m_selectionRectangleP2.Y = y;
            }

            public Point SelectionRectangleP1 { get { return m_selectionRectangleP1; } }
            public Point SelectionRectangleP2 { get { return m_selectionRectangleP2; } }
            public MouseControlStateEnum GetState() { return m_state; }
            public AssetViewerTreeNode GetNode() { return m_node; }
        }

		private enum SocketTypeEnum { Array, ArrayElement, Property }

		/// <summary>
		/// Describes one socket: its kind and, depending on that kind, the reflected property, an
		/// entry in a custom parameter list, or an array slot together with its value, value type,
		/// role attribute and item type.
		/// </summary>
		private class SocketInfo{
			public SocketInfo()
			{
			}

			public SocketTypeEnum SocketType;
		
			public PropertyInfo PropInfo;
		
			public String FullPath;

			public hkCustomParameterList ParamList;
			public Int32 ParamListIdx;

		
			public hkList<object> Array;
			public Int32 ArrayIdx;
			public Type ValType;
			public object Val;
			public hkbRoleAttribute RoleAttrib;
			public hkCustomParameterListIterator.ItemTypeEnum ItemType;
		}

		private enum NodeOrientation {
			LeftToRight, 
			RightToLeft, 
			TopToBottom, 
			BottomToTop
		}
		private enum FlowLayout {
			RightLeft, 
			LeftRight, 
			TopBottom, 
			BottomTop
		}
		/// <summary>
		/// None is an alias of Empty (both 0), so the real hit results start at Node with 1.
		/// </summary>
		public enum HitTestEnum {
			Empty, 
			None = Empty,
			Node, 
			PlusMinus, 
			ColorSwatch, 
			DragArea
		}
		public enum MouseControlStateEnum {  
			None, 
			DrawingSelectionRectangle, 
			DrawingConnectionLine, 
			InColorPicker, 
			HitPlusMinus, 
			InDragZone, 
			DraggingTree, 
			PanZoom
		}  
        #endregion
        
		/// <summary>
		/// Alpha 150 in the selection brush lets the items under the rectangle show through its
		/// fill.
		/// </summary>
		private static readonly SolidBrush k_backGroundBrush = new SolidBrush(Color.FromArgb(138, 138, 150));
		private static readonly SolidBrush k_transparentSelectionBrush = new SolidBrush(Color.FromArgb(150, 0, 0, 255));

		private static Font k_standardFont = new Font(k_arial, 3.3f);

        /// <summary>
        /// Layout values shared by all instances; the TB spacing pair holds the horizontal and
        /// vertical values swapped, 2 and 5 against 5 and 2.
        /// </summary>
        static float s_placeNodeAtTopIf = 150;
		static float s_minNodeWidth = 40;  
		static int s_gridX = 25;                     
		static float s_horizSpacing = 5; 
		static float s_vertSpacing = 2;
		static float s_horizSpacingTB = 2;
		static float s_vertSpacingTB = 5;

        /// <summary>
        /// Converts the screen point to view coordinates once, then creates one scratch tree per
        /// clip, lowering ny by a node height plus a third before each next clip. With m_nodeHeight
        /// 30, clips land at ny, ny - 40, ny - 80. Null or empty input returns an empty list rather
        /// than null.
        /// </summary>
        protected List<AssetViewerTreeNode> addUnwiredClipTreeNodes(int x, int y, List<hkClip> clips)
        {
            float nx, ny;
            List <AssetViewerTreeNode> ret = new List<AssetViewerTreeNode>();
            if(clips == null || clips.Count == 0) return ret;

            TransformScreenToPoint(x, y, out nx, out ny);
            foreach(hkClip clip in clips)
            {
                ret.Add(createScratchTreeLogicCoords(clip, nx, ny));
                ny -= ((m_nodeHeight + (m_nodeHeight/3)));
            }
            return ret;
        }

        /// <summary>
        /// Wraps each animation in a new clip generator created in the root node's file and
        /// referenced to the animation's parent nodes. Renaming from the animation name happens
        /// only when both config keys exist and both hold true; a missing key turns renaming off.
        /// </summary>
        List<hkClip> createClipsFromAnims(List<hkAnimation> anims)
        {
            bool renameAnim = true;

            if(hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] == null || hkDataStore.Config["AutoRenameForm.RenameClipNodes"] == null)
                renameAnim = false;
            else
                renameAnim = (bool)hkDataStore.Config["AutoRenameForm.PersistentlyRenameUsingAnims"] && (bool)hkDataStore.Config["AutoRenameForm.RenameClipNodes"];
            List<hkClip> clips = new List<hkClip>();
            hkClip newClip;
            hkRefFile file = GetFileFromRootNode();

            foreach(hkAnimation anim in anims)
            {
                newClip = hkDataStore.CreateObject(hkClassEnum.ClipGenerator, file, 50) as hkClip;
                newClip.Animation.AddRef(anim.ParentNodes);
                if(renameAnim) hkAutoRenameUtils.RenameClipUsingAnimName(newClip);
                clips.Add(newClip);
            }
            return clips;
        }

        /// <summary>
        /// Returns before opening an undo group when no animations come back, so nothing is
        /// recorded. The group covers both the clip creation and the blend, making them a single
        /// undo step.
        /// </summary>
        protected void addUnwiredBlendWithClipsFromPrompt(int x, int y)
        {
            List<hkAnimation> anims = getAnimsFromUserSelection();
            if(anims == null) return;
            hkUndoSystem.BeginGroup(kAddBlendGrp);
            List<hkClip> clips = createClipsFromAnims(anims);
            addBlendWithClips(x, y, clips);
            hkUndoSystem.EndGroup(kAddBlendGrp);
        }


        /// <summary>
        /// Builds a blend in the root node's file, adds the clips in list order and returns the
        /// scratch tree rooted at the blend. No undo group is opened here, so a caller such as
        /// addUnwiredBlendWithClipsFromPrompt has to supply one.
        /// </summary>
        protected AssetViewerTreeNode addBlendWithClips(int x, int y, List<hkClip> clips)
        {
            hkBlend blendNode = hkDataStore.CreateObject(typeof(hkBlend), GetFileFromRootNode(), 50) as hkBlend;
            blendNode.ParentNodes.ClearRefs();  // overwriting parent blend node, so we need that scrath tree, so to speak.

            for (int i = 0; i < clips.Count; i++) 
				blendNode.AddNodeToBlend(clips[i]);  

            return createScratchTree(blendNode, x, y);
        }

		/// <summary>
		/// Adds an empty modifier generator with no dialog, inside its own undo group.
		/// </summary>
		private void addUnwiredModifierGeneratorFromPrompt(int x, int y)
        {
            hkUndoSystem.BeginGroup("Add Modifier Generator");
            hkModifierGenerator node = hkDataStore.CreateObject(typeof(hkModifierGenerator), GetFileFromRootNode(), 50) as hkModifierGenerator;
            createScratchTree(node, x, y);
            hkUndoSystem.EndGroup("Add Modifier Generator");
        }

        /// <summary>
        /// Shows an animation chooser; on OK it fills clips from the choice, puts each clip into
        /// its own state of a new behavior graph and places that graph as a scratch tree. The form
        /// is disposed whether the dialog returns OK or not.
        /// </summary>
        private void addUnwiredBehaviorNodeFromPrompt(int x, int y)
        {
            List <hkClip> clips = new List <hkClip>();
            hkChooseAnimationForm animationForm = new hkChooseAnimationForm("", true);
            DialogResult result = animationForm.ShowDialog();
            if(result == DialogResult.OK)
            {
                hkUndoSystem.BeginGroup("Add Behavior Node");
                animationForm.CreateMultipleClips(GetFileFromRootNode(), clips);
                hkBehaviorGraph behavior = hkDataStore.CreateObject(typeof(hkBehaviorGraph), GetFileFromRootNode(), 50) as hkBehaviorGraph;

                // Add all clips to their own state (but don't select them because we're just occupying the visible area)
                for(int i = 0; i < clips.Count; ++i)
                {
                    // States go in a column at x 75 with y 75 plus 35 per index, so the third clip
                    // (i = 2) sits at y 145.
                    hkState state = hkDataStore.CreateState(behavior, 75, 75 + (i*35), false);
                    state.ChildNode.AddRef(clips[i].ParentNodes);
                }

                createScratchTree(behavior, x, y);
                hkUndoSystem.EndGroup("Add Behavior Node");
            }
            animationForm.Dispose();
        }

        /// <summary>
        /// The undo group opens before the dialog, so a cancelled choice still opens and closes a
        /// group with nothing in it. The modifier list merges the BSModifier class targets with the
        /// custom modifier classes.
        /// </summary>
        private void addUnwiredModifierFromPrompt(int x, int y)
        {
            hkUndoSystem.BeginGroup("Add Unwired Modifier Node");
            hkSelectObjectsForm addModifierForm = new hkSelectObjectsForm(kAddModifier, false, false, true, hkClassEnum.BSModifier, GetFileFromRootNode());

            // Enumerate all classes that extend hkModifier and/or hkModifierCLI.
            List<hkIRefFileItem> customModifiers = GetFileFromRootNode().LooselyEnumItems(typeof(hkIModifierCLI), "");
            hkSelectObjectsForm.AppendList(addModifierForm.TargetList, customModifiers);

            // Check for circular dependencies that may occur if we are adding to the middle of the tree. 
            addModifierForm.IgnoreList = hkSelectObjectsForm.GetCircularDependencies(m_rootNode.RefMaker.QuickDeref(0), addModifierForm.TargetList);

            // Order matters here: the count check must come before indexing [0], and the null
            // check before reading OwnerObj. Only the first selected target is used, and the
            // selected object itself is passed on as the scratch tree root.
            if (addModifierForm.ShowDialog() == DialogResult.OK &&
                addModifierForm.NewSelectionTargets.Count > 0 &&
                addModifierForm.NewSelectionTargets[0] != null && 
                addModifierForm.NewSelectionTargets[0].OwnerObj is hkBaseNode)
            {
                createScratchTree(addModifierForm.NewSelectionTargets[0].OwnerObj as hkBaseNode, x, y);
            }
            addModifierForm.Dispose();
            hkUndoSystem.EndGroup("Add Unwired Modifier Node");
        }
        
        /// <summary>
        /// Works like addUnwiredModifierFromPrompt but lists generator classes, with the custom
        /// ones sorted by hkIRefFileItemComparer before they are appended to the form's list.
        /// </summary>
        private void addUnwiredCustomGeneratorFromPrompt(int x, int y)
        {
            hkUndoSystem.BeginGroup("Add Generator Node Scratch Tree");

            hkRefFile       file    = GetFileFromRootNode();
            hkSelectObjectsForm addGeneratorForm = new hkSelectObjectsForm("Select Node", false, false, true, hkClassEnum.ClipGenerator, file);

            List<hkIRefFileItem> customGenerators = file.LooselyEnumItems(typeof(hkIGeneratorCLI), "");
            customGenerators.Sort(new hkIRefFileItemComparer());
            hkSelectObjectsForm.AppendList(addGeneratorForm.TargetList, customGenerators);
 
            // Check for circular dependencies that may occur if we are adding to the middle of the tree. 
            addGeneratorForm.IgnoreList = hkSelectObjectsForm.GetCircularDependencies(m_rootNode.RefMaker.QuickDeref(0), addGeneratorForm.TargetList);

            // Any other dialog result or selection leaves the view unchanged, although the undo
            // group is still opened and closed.
            if (addGeneratorForm.ShowDialog() == DialogResult.OK &&
                addGeneratorForm.NewSelectionTargets.Count > 0 &&
                addGeneratorForm.NewSelectionTargets[0] != null && 
                addGeneratorForm.NewSelectionTargets[0].OwnerObj is hkBaseNode)
            {
                
                createScratchTree(addGeneratorForm.NewSelectionTargets[0].OwnerObj as hkBaseNode, x, y);
            }
            addGeneratorForm.Dispose();
            hkUndoSystem.EndGroup("Add Generator Node Scratch Tree");
        }


    } // hkFlowView
} // namespace LanroRen
