using System;
using System.Windows.Forms;
using AssetViewer;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
namespace LanroRen
{
	partial class hkFlowView
	{
		private void InitializeComponent() {
		    this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(hkFlowView));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addBehaviorNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addBlendToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addClipToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addCustomGeneratorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addModifierToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addModifierGeneratorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripFV = new System.Windows.Forms.ToolStrip();
            this.goToParentToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.zoomExtentsToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.zoomExtentsSelectedToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripShowBeh = new System.Windows.Forms.ToolStripButton();
            this.toolStripShowFView = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.OptionsToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.contextMenuStrip1.SuspendLayout();
            this.toolStripFV.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addBehaviorNodeToolStripMenuItem,
            this.addBlendToolStripMenuItem,
            this.addClipToolStripMenuItem,
            this.addCustomGeneratorToolStripMenuItem,
            this.addModifierToolStripMenuItem,
            this.addModifierGeneratorToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(226, 136);
            // 
            // addBehaviorNodeToolStripMenuItem
            // 
            this.addBehaviorNodeToolStripMenuItem.Name = "addBehaviorNodeToolStripMenuItem";
            this.addBehaviorNodeToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addBehaviorNodeToolStripMenuItem.Text = "Add Behavior Node...";
            this.addBehaviorNodeToolStripMenuItem.Click += new System.EventHandler(this.addBehaviorNodeToolStripMenuItem_Click);
            // 
            // addBlendToolStripMenuItem
            // 
            this.addBlendToolStripMenuItem.Name = "addBlendToolStripMenuItem";
            this.addBlendToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addBlendToolStripMenuItem.Text = "Add Blend Node...";
            this.addBlendToolStripMenuItem.Click += new System.EventHandler(this.addBlendToolStripMenuItem_Click);
            // 
            // addClipToolStripMenuItem
            // 
            this.addClipToolStripMenuItem.Name = "addClipToolStripMenuItem";
            this.addClipToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addClipToolStripMenuItem.Text = "Add Clip Nodes...";
            this.addClipToolStripMenuItem.Click += new System.EventHandler(this.addClipToolStripMenuItem_Click);
            // 
            // addCustomGeneratorToolStripMenuItem
            // 
            this.addCustomGeneratorToolStripMenuItem.Name = "addCustomGeneratorToolStripMenuItem";
            this.addCustomGeneratorToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addCustomGeneratorToolStripMenuItem.Text = "Add Other Node...";
            this.addCustomGeneratorToolStripMenuItem.Click += new System.EventHandler(this.addCustomGeneratorToolStripMenuItem_Click);
            // 
            // addModifierToolStripMenuItem
            // 
            this.addModifierToolStripMenuItem.Name = "addModifierToolStripMenuItem";
            this.addModifierToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addModifierToolStripMenuItem.Text = "Add Modifier...";
            this.addModifierToolStripMenuItem.Click += new System.EventHandler(this.addModifierToolStripMenuItem_Click);
            // 
            // addModifierGeneratorToolStripMenuItem
            // 
            this.addModifierGeneratorToolStripMenuItem.Name = "addModifierGeneratorToolStripMenuItem";
            this.addModifierGeneratorToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
            this.addModifierGeneratorToolStripMenuItem.Text = "Add Modifier Generator Node";
            this.addModifierGeneratorToolStripMenuItem.Click += new System.EventHandler(this.addModifierGeneratorToolStripMenuItem_Click);
            // 
            // toolStripFV
            // 
            this.toolStripFV.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(225)))), ((int)(((byte)(225)))));
            this.toolStripFV.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStripFV.ImageScalingSize = new System.Drawing.Size(22, 22);
            this.toolStripFV.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.goToParentToolStripButton,
            this.zoomExtentsToolStripButton,
            this.zoomExtentsSelectedToolStripButton,
            this.toolStripSeparator1,
            this.toolStripShowBeh,
            this.toolStripShowFView,
            this.toolStripSeparator2,
            this.OptionsToolStripButton});
            this.toolStripFV.Location = new System.Drawing.Point(0, 0);
            this.toolStripFV.Name = "toolStripFV";
            this.toolStripFV.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.toolStripFV.Size = new System.Drawing.Size(519, 29);
            this.toolStripFV.TabIndex = 1;
            this.toolStripFV.Text = "toolStrip1";
            // 
            // goToParentToolStripButton
            // 
            this.goToParentToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.goToParentToolStripButton.Image = ((System.Drawing.Image)(resources.GetObject("goToParentToolStripButton.Image")));
            this.goToParentToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.goToParentToolStripButton.Margin = new System.Windows.Forms.Padding(13, 1, 3, 2);
            this.goToParentToolStripButton.Name = "goToParentToolStripButton";
            this.goToParentToolStripButton.Size = new System.Drawing.Size(26, 26);
            this.goToParentToolStripButton.Text = "Parent Behavior";
            this.goToParentToolStripButton.ToolTipText = "Parent Behavior";
            this.goToParentToolStripButton.Click += new System.EventHandler(this.goToParentToolStripButton_Click);
            // 
            // zoomExtentsToolStripButton
            // 
            this.zoomExtentsToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomExtentsToolStripButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomExtentsToolStripButton.Image")));
            this.zoomExtentsToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomExtentsToolStripButton.Margin = new System.Windows.Forms.Padding(3, 1, 3, 2);
            this.zoomExtentsToolStripButton.Name = "zoomExtentsToolStripButton";
            this.zoomExtentsToolStripButton.Size = new System.Drawing.Size(26, 26);
            this.zoomExtentsToolStripButton.Text = "Zoom Extents (Shift+Z)";
            this.zoomExtentsToolStripButton.Click += new System.EventHandler(this.zoomExtentsToolStripMenuItem_Click);
            // 
            // zoomExtentsSelectedToolStripButton
            // 
            this.zoomExtentsSelectedToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomExtentsSelectedToolStripButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomExtentsSelectedToolStripButton.Image")));
            this.zoomExtentsSelectedToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomExtentsSelectedToolStripButton.Margin = new System.Windows.Forms.Padding(3, 1, 3, 2);
            this.zoomExtentsSelectedToolStripButton.Name = "zoomExtentsSelectedToolStripButton";
            this.zoomExtentsSelectedToolStripButton.Size = new System.Drawing.Size(26, 26);
            this.zoomExtentsSelectedToolStripButton.Text = "toolStripButton5";
            this.zoomExtentsSelectedToolStripButton.ToolTipText = "Zoom Extents Selected (Alt+Z)";
            this.zoomExtentsSelectedToolStripButton.Click += new System.EventHandler(this.zoomExtentsSelectionToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 29);
            // 
            // toolStripShowBeh
            // 
            this.toolStripShowBeh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripShowBeh.Image = ((System.Drawing.Image)(resources.GetObject("toolStripShowBeh.Image")));
            this.toolStripShowBeh.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripShowBeh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripShowBeh.Name = "toolStripShowBeh";
            this.toolStripShowBeh.Size = new System.Drawing.Size(46, 26);
            this.toolStripShowBeh.Text = "Show in Graph View (g)";
            this.toolStripShowBeh.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.toolStripShowBeh.ToolTipText = "Show the current behavior in Graph View (G)";
            this.toolStripShowBeh.Click += new System.EventHandler(this.toolStripShowBeh_Click);
            // 
            // toolStripShowFView
            // 
            this.toolStripShowFView.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripShowFView.Image = ((System.Drawing.Image)(resources.GetObject("toolStripShowFView.Image")));
            this.toolStripShowFView.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripShowFView.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripShowFView.Name = "toolStripShowFView";
            this.toolStripShowFView.Size = new System.Drawing.Size(46, 26);
            this.toolStripShowFView.Text = "Show in Flow View (f)";
            this.toolStripShowFView.ToolTipText = "Show the current behavior in Flow View (F)\r\nShift-click to make the selected ite" +
    "m the Flow View root (Shift+F).";
            this.toolStripShowFView.Click += new System.EventHandler(this.toolStripShowFView_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 29);
            // 
            // OptionsToolStripButton
            // 
            this.OptionsToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.OptionsToolStripButton.Image = ((System.Drawing.Image)(resources.GetObject("OptionsToolStripButton.Image")));
            this.OptionsToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.OptionsToolStripButton.Margin = new System.Windows.Forms.Padding(3, 1, 5, 2);
            this.OptionsToolStripButton.Name = "OptionsToolStripButton";
            this.OptionsToolStripButton.Size = new System.Drawing.Size(26, 26);
            this.OptionsToolStripButton.Text = "Options (O)";
            this.OptionsToolStripButton.ToolTipText = "Options ...(O)";
            this.OptionsToolStripButton.Click += new System.EventHandler(this.OptionsToolStripMenuItem_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(225)))), ((int)(((byte)(225)))));
            this.panel1.Location = new System.Drawing.Point(0, 27);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(525, 2);
            this.panel1.TabIndex = 2;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "zoomCursor");
            // 
            // hkFlowView
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStripFV);
            this.Name = "hkFlowView";
            this.Size = new System.Drawing.Size(519, 330);
            this.DragOver += new System.Windows.Forms.DragEventHandler(this.FlowView_DragEffect);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.FlowView_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.FlowView_DragEffect);
            this.contextMenuStrip1.ResumeLayout(false);
            this.toolStripFV.ResumeLayout(false);
            this.toolStripFV.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		public bool UnwiredNodesExist() {
			return m_flatListCache.Count>1;
		}
		public bool IsSelectionUnwired() {
			if(!UnwiredNodesExist()) return false;
			foreach(AssetViewerTreeNode node in m_selectedNodes) {
				if(!m_rootNode.IsParentOf(node)) return true;
			}
			return false;
		}
		AssetViewerTreeNode getSelectedNode(float x, float y) {
			foreach(List<AssetViewerTreeNode> flatSubList in m_flatListCache) {
				foreach(AssetViewerTreeNode curAvTn in flatSubList) {
					if(HitTestNode(curAvTn, x, y) != HitTestEnum.Empty) return (curAvTn);
				}
			}
			return null;
		}
		private List<AssetViewerTreeNode> findInFlatListCache(AssetViewerTreeNode rootNode) {
			foreach(List<AssetViewerTreeNode> list in m_flatListCache) {
				if(list[list.Count-1] == rootNode) return list;
			}
			return null;
		}
		protected int GetNumUnwiredTrees() {
			return Math.Max(m_flatListCache.Count-1,0);
		}
		private void buildListFromTree(AssetViewerTreeNode avTn, List<AssetViewerTreeNode> flatList) {
			buildListFromTree(avTn, 0, flatList);
		}
		private void buildListFromTree(AssetViewerTreeNode avTn, int level, List<AssetViewerTreeNode> flatList) {
			if(avTn == null) return;
			if(avTn.classType != hkClassEnum.hkbClipGenerator && avTn.Text!= kClipEvents)
			foreach(AssetViewerTreeNode curAvTn in avTn.Nodes) {
				buildListFromTree(curAvTn, level + 1, flatList);
			}
			NodeInfo nodeInfo = avTn.Tag as NodeInfo;
			if(nodeInfo != null) {
				flatList.Add(avTn);
			}
		}
		AssetViewerTreeNode createScratchTree(hkBaseNode baseNode, int x, int y) {
			float logicX, logicY;
			TransformScreenToPoint(x, y, out logicX, out logicY);
			return createScratchTreeLogicCoords(baseNode, logicX, logicY);
		}
		AssetViewerTreeNode createScratchTreeLogicCoords(hkBaseNode baseNode, float x, float y) {
			AssetViewerTreeNode rootScratchNode = new AssetViewerTreeNode(baseNode);
			rootScratchNode.avTv = this.m_assetViewer.TreeViewCharacters;
			m_assetViewer.BuildItem(rootScratchNode, baseNode, true);
			return createScratchTree(rootScratchNode, x, y);
		}
		AssetViewerTreeNode createScratchTree(AssetViewerTreeNode assetTreeRoot, float x, float y) {
			List<AssetViewerTreeNode> list = new List<AssetViewerTreeNode>();
			NodeInfo nodeInfo = GetNodeInfo(assetTreeRoot);
			if(nodeInfo!=null) {
				nodeInfo.step.X = x;
				nodeInfo.step.Y = y;
			}
			computeLayout(assetTreeRoot);
			buildListFromTree(assetTreeRoot, list);            
			m_flatListCache.Add(list);
            this.Refresh();
			return list[list.Count-1];
		}
		protected void deleteScratchTrees() {
			List<hkBaseNode> list = new List<hkBaseNode>();
			for(int i = 1; i<m_flatListCache.Count;i++) {
				List<AssetViewerTreeNode> flatSubList = m_flatListCache[i];
				if(flatSubList.Count > 0) {
					AssetViewerTreeNode rootNode = flatSubList[flatSubList.Count-1];
					if(rootNode != null && rootNode.RefMaker != null) {
						hkBaseNode node = rootNode.RefMaker.QuickDeref(0);
						list.Add(node);
					}
				}
			}
			hkUndoSystem.Disable();
			hkRefMaker<hkBaseNode> refMaker = new hkRefMaker<hkBaseNode>();
			foreach(hkBaseNode node in list) {
				if(node != null) refMaker.AddRef(node.ParentNodes);
			}
			hkRefUtils.BeginAutoDeleting();
			refMaker.ClearRefs();
			hkRefUtils.EndAutoDeleting();
			hkUndoSystem.Enable();
		}
		private bool NodeExistsInFlowView(AssetViewerTreeNode avNode) {
			foreach(List<AssetViewerTreeNode> flatSubList in m_flatListCache) {
				foreach(AssetViewerTreeNode curAvTn in flatSubList) {
					if(avNode == curAvTn) return true;
				}
			}
			return false;
		}
		protected bool IsFlowViewShowing() {
			return hkLayoutManager.FindControl("Graph View")==this;
		}

		protected hkRefFile GetFileFromRootNode() {
			hkBaseNode baseNode = m_rootNode.RefMaker.QuickDeref(0);
			return baseNode.ParentFile.QuickDeref(0);
		}
		private float DoLerp(float p1, float p2, float wt) {
			return p1*(1-wt)+p2*wt;
		}
		protected void rebuildMainTreeInFlatListCache() {
			rebuildMainTreeInFlatListCache(m_rootNode);
		}
		private void rebuildMainTreeInFlatListCache(AssetViewerTreeNode prevRoot) {
			if(prevRoot == null) return;
			hkUndoSystem.Disable();
            List<AssetViewerTreeNode> existingList = findInFlatListCache(prevRoot);
			if(existingList != null && existingList != m_flatListCache[0]) m_flatListCache.Remove(existingList);
			computeLayout(m_rootNode);
			List<AssetViewerTreeNode> flatList = new List<AssetViewerTreeNode>();
			buildListFromTree(m_rootNode, flatList);
			if(m_flatListCache.Count>0) {
				m_flatListCache[0] = flatList;
			} else {
				m_flatListCache.Add(flatList);
			}
			hkUndoSystem.Enable();
		}
		private List<AssetViewerTreeNode> generateFlatListEntry(AssetViewerTreeNode treeRoot, bool modifyCache, bool undoable) {
			List<AssetViewerTreeNode> list;
			int index = 0;
			if(modifyCache) {
				list = findInFlatListCache(treeRoot);
				if(list == null) return null;
				if(!undoable) hkUndoSystem.Disable();
				index = m_flatListCache.IndexOf(list);
				m_flatListCache.Remove(list);
				if(!undoable) hkUndoSystem.Enable();
			}
			computeLayout(treeRoot);
			List<AssetViewerTreeNode> flatList = new List<AssetViewerTreeNode>();
			buildListFromTree(treeRoot, flatList);
			if(modifyCache) {
				if(!undoable) hkUndoSystem.Disable();
				m_flatListCache.Insert(index, flatList);
				if(!undoable) hkUndoSystem.Enable();
			}
			return flatList;
		}
		private void rebuildFlatListCache(bool undoable) {
			if(!undoable) hkUndoSystem.Disable();
			List<List<AssetViewerTreeNode>> newFlatListCache = new List<List<AssetViewerTreeNode>>();
			foreach(List<AssetViewerTreeNode> flatSubList in m_flatListCache) {
				AssetViewerTreeNode root = flatSubList[flatSubList.Count-1];
				if(root.RefMaker == null) {
					var flatList = generateFlatListEntry(root, false, undoable);
					newFlatListCache.Add(flatList);
				} else {
					hkBaseNode baseNode = root.RefMaker.QuickDeref(0);
					if(baseNode != null && baseNode.Name != "Unknown") {
						var flatList = generateFlatListEntry(root, false, undoable);
						newFlatListCache.Add(flatList);
					}
				}
			}
			m_flatListCache.Clear();
			foreach(var list in newFlatListCache) {
				m_flatListCache.Add(list);
			}
            this.Refresh();
			if(!undoable) hkUndoSystem.Enable();
		}
		private void calculateToolTip(float mouseX, float mouseY, int mouseScreenX, int mouseScreenY) {
			AssetViewerTreeNode hitNode = null;
			foreach(List<AssetViewerTreeNode> flatSubList in m_flatListCache) {
				for(int i = flatSubList.Count-1;i>-1;i--) {
					AssetViewerTreeNode curAvTn = flatSubList[i];
					if(HitTestNode(curAvTn, mouseX, mouseY) != HitTestEnum.Empty) {
						hitNode = curAvTn;
						m_toolTip.m_active = true;
						m_toolTip.m_text = curAvTn.Text;
						m_toolTip.m_x = mouseScreenX+10;
						m_toolTip.m_y = mouseScreenY+10;
                        this.Refresh();
						return;
					}
				}
			}
			if(hitNode == null && m_toolTip.m_active) {
				m_toolTip.m_active = false;
                this.Refresh();
			}
		}
		private void clearSelectedNodes() {
			m_selectedNodes.Clear();
		}
		private void rebuildSelectedNodesList() {
			clearSelectedNodes();
			if(m_flatListCache.Count > 0) {
				foreach(AssetViewerTreeNode curAvTn in m_flatListCache[0]) {
					if(curAvTn != null && curAvTn.Selected) m_selectedNodes.Add(curAvTn);
				}
			}
			if(m_flatListCache.Count > 1) {
				Hashtable selectedObjects = new Hashtable();
				List<hkBaseNode> list = hkDataStore.Selection.Selections.DerefAllToList();
				foreach(hkBaseNode selected in list) {
					if(!selectedObjects.Contains(selected)) selectedObjects.Add(selected, selected);
				}
				for(int i = 1; i<m_flatListCache.Count;i++) {
					List<AssetViewerTreeNode> flatSubList = m_flatListCache[i];
					foreach(AssetViewerTreeNode curAvTn in flatSubList) {
						if(curAvTn != null && curAvTn.RefMaker != null) {
							hkBaseNode node = curAvTn.RefMaker.QuickDeref(0);
							if(node != null && selectedObjects.Contains(node) && !m_selectedNodes.Contains(curAvTn)) m_selectedNodes.Add(curAvTn);
						}
					}
				}
			}
		}
		private void rerootFV() {
			if(m_selectedNodes.Count == 0) return;
			foreach(AssetViewerTreeNode curAvTn in m_selectedNodes) {
				if(curAvTn.IsParentOf(m_rootNode)) return;
			}
		}
		private void SelectAll() {
			clearSelectedNodes();
			List<hkBaseNode> list = new List<hkBaseNode>();
			foreach(List<AssetViewerTreeNode> flatSubList in m_flatListCache) {
				foreach(AssetViewerTreeNode curAvTn in flatSubList) {
					if(curAvTn.RefMaker != null) list.Add(curAvTn.RefMaker.QuickDeref(0));
					if(!m_selectedNodes.Contains(curAvTn)) m_selectedNodes.Add(curAvTn);
				}
			}
            hkUndoSystem.BeginGroup("Select All");
			hkDataStore.Selection.SelectFromScratch(list, null);
			hkMessagePump.Send(this, "SelectionChange");
			hkUndoSystem.EndGroup("Select All");
            this.Refresh();
		}
        private void getModGenTreeNodes(hkModifierGenerator mgen, AssetViewerTreeNode mgenTreeNode, out AssetViewerTreeNode modifierTreeNode, out AssetViewerTreeNode generatorTreeNode)
        {
            modifierTreeNode = null;
            generatorTreeNode = null;

            if ((mgen.ChildModifier.RefCount > 0) && (mgen.ChildNode.RefCount > 0) && (mgenTreeNode.Nodes.Count == 2))
            {
                modifierTreeNode = mgenTreeNode.Nodes[0] as AssetViewerTreeNode;
                generatorTreeNode = mgenTreeNode.Nodes[1] as AssetViewerTreeNode;              
            }
            else if ((mgen.ChildModifier.RefCount > 0) && (mgen.ChildNode.RefCount == 0) && (mgenTreeNode.Nodes.Count == 1))
            {
                modifierTreeNode = mgenTreeNode.Nodes[0] as AssetViewerTreeNode;
            }
            else if ((mgen.ChildModifier.RefCount == 0) && (mgen.ChildNode.RefCount > 0) && (mgenTreeNode.Nodes.Count == 1))
            {
                generatorTreeNode = mgenTreeNode.Nodes[0] as AssetViewerTreeNode;
            }    
        }
        protected AssetViewerTreeNode findNode(string nodeName) {
            if(m_flatListCache.Count == 0) return null;
            foreach(AssetViewerTreeNode avn in m_flatListCache[0]) 
            {
                if(avn.Name == nodeName)
                {
                    return avn;
                }
                
            }
            return null;
        
        }
		private bool IsPointVisible(PointF p) {
			return IsPointVisible(p.X, p.Y);
		}
		private bool IsPointVisible(float x, float y) {
			float pX;
			float pY;
			TransformPointToScreen(x, y, out pX, out pY);
            if (pX > Left && pX < Right && pY > Top + k_canvasYOrigin && pY < Bottom) {
				return true;
			}
			return false;
		}
		private void drawToolTip(Graphics g) {
			SizeF textSize = g.MeasureString(m_toolTip.m_text, m_toolTip.m_toolTipTextFont);
			RectangleF clipBounds = g.ClipBounds;
			PointF position = new PointF();
			position.X = m_toolTip.m_x;
			position.Y = m_toolTip.m_y;
			int textRight = m_toolTip.m_x + (int)textSize.Width;
			if(textRight > clipBounds.Right) {
				int overflow = textRight-(int)clipBounds.Right;
				position.X-=overflow;
				if(position.X < clipBounds.Left) {
					position.X+=overflow;
				}
			}
            g.FillRectangle(m_toolTip.m_bgBrush, position.X, position.Y, textSize.Width, textSize.Height);
			g.DrawRectangle(m_blackPen, position.X, position.Y, textSize.Width, textSize.Height);
            g.DrawString(m_toolTip.m_text, m_toolTip.m_toolTipTextFont, m_toolTip.m_textBrush, position.X, position.Y);
		}
		private void drawSelectionRect(Graphics g, Pen pen, Point p1, Point p2) {
			Point[] points = new Point[] {
				p1,
				new Point(p2.X, p1.Y),
				p2,
				new Point(p1.X, p2.Y)
			};
			pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
			pen.DashOffset = m_antsOffset*.5f;
            g.FillPolygon(k_transparentSelectionBrush, points);
			g.DrawPolygon(pen, points);
		}
		private void drawHookupLineFromChildToParent(Graphics g) {
			if(!m_lineP2.HasValue) return;
			if(m_mouseState.GetState() != MouseControlStateEnum.DrawingConnectionLine) return;
			if(m_selectedNodes.Count == 0) return;
			AssetViewerTreeNode curAvTn = m_selectedNodes[0];
			NodeInfo nodeInfo = curAvTn.Tag as NodeInfo;
			float pX, pY;
			float nodeX = nodeInfo.step.X;
			float nodeY = nodeInfo.step.Y;			
			if(m_layout == FlowLayout.LeftRight) {
				TransformPointToScreen(nodeX, (nodeY+m_nodeHeight/2), out pX, out pY);
			} else if(m_layout == FlowLayout.RightLeft) {
				TransformPointToScreen(nodeX+GetNodeWidth(curAvTn), (nodeY+m_nodeHeight/2), out pX, out pY);
			} else if(m_layout == FlowLayout.TopBottom) {
				TransformPointToScreen(nodeX+GetNodeWidth(curAvTn)/2f, (nodeY+m_nodeHeight), out pX, out pY);
			} else {
				TransformPointToScreen(nodeX+GetNodeWidth(curAvTn)/2f, (nodeY), out pX, out pY);
			}
			PointF p = new PointF(pX, pY);
			m_arrowLinePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
			m_arrowLinePen.DashOffset = m_antsOffset*.5f;
			g.DrawLine(m_arrowLinePen, p, m_lineP2.Value);
			PointF arrowHead;
			CalculateArrowHead(p, m_lineP2.Value, out arrowHead);
			if(Math.Abs(arrowHead.X) > 10000000) {
				return;
			}
			m_arrowHeadPen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
			g.DrawLine(m_arrowHeadPen, m_lineP2.Value, arrowHead);
		}
    }
}
