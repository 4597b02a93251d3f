// The example: it does the host program's part. It builds a small project through the stand-in,
// shows the asset tree and the Flow View side by side, and sends the Flow View the host's messages.
using System;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;

namespace FlowViewExample
{
    /// <summary>Scripting object of the example's custom node: its sockets.</summary>
    public class hkbSelectorCLI
    {
        /// <summary>
        /// Build wires a clip into the custom node through the first entry of its
        /// CustomNodeParmList, cast to hkIRefBase, so that entry has to accept a reference.
        /// </summary>
        public Havok.hkbGenerator DefaultGenerator { get; set; }
        public hkList<Havok.hkbGenerator> Generators { get; set; }
        public Havok.hkbModifier Modifier { get; set; }
        public float Weight { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>A modifier of the project's own kind, not one of the host's built-in modifiers.</summary>
    public class ScriptedModifier : hkBaseNode, hkIModifierCLI
    {
        /// <summary>
        /// Passes hkClassEnum.None to the base. Build adds one of these to the file but links it
        /// under no parent.
        /// </summary>
        public ScriptedModifier(string name) : base(hkClassEnum.None, name) { }
    }

    /// <summary>The example's project.</summary>
    public class SampleProject
    {
        /// <summary>
        /// Build alone fills these fields. MainForm later reads Character and Behavior from them.
        /// </summary>
        public hkRefFile File;
        public hkCharacter Character;
        public hkBehaviorGraph Behavior, CombatBehavior;
        public hkAnimation Idle, Walk, Run;
        public hkState IdleState, MoveState, ModifiedState, CustomState, CombatState;
        public hkBlend Blend;
        public hkModifierGenerator ModGen;
        public hkCustomNode Custom;

        /// <summary>
        /// Shorthand for hkDataStore.Add that returns the added node as its own type T, so Build
        /// can keep typed references.
        /// </summary>
        static T Add<T>(hkRefFile file, T node) where T : hkBaseNode { return hkDataStore.Add(file, node); }

        /// <summary>
        /// Every link in Build follows one pattern: the parent's slot calls AddRef with the child's
        /// ParentNodes. Here the new clip's Animation slot points at anim.
        /// </summary>
        hkClip Clip(string name, hkAnimation anim)
        {
            hkClip clip = Add(File, new hkClip(name));
            clip.Animation.AddRef(anim.ParentNodes);
            return clip;
        }

        /// <summary>
        /// Appends the state to graph.States and makes child its ChildNode. StepPlayback picks
        /// states by their index in States, so the order of State calls sets the playback order.
        /// </summary>
        hkState State(hkBehaviorGraph graph, string name, hkBaseNode child)
        {
            hkState state = Add(File, new hkState(name));
            graph.States.AddRef(state.ParentNodes);
            state.ChildNode.AddRef(child.ParentNodes);
            return state;
        }

        /// <summary>
        /// Only the transition's name and its position in graph.Transitions are set. StepPlayback
        /// selects transitions by index.
        /// </summary>
        void Transition(hkBehaviorGraph graph, string name)
        {
            graph.Transitions.AddRef(Add(File, new hkTransition(name)).ParentNodes);
        }

        /// <summary>A character with three animations and a behaviour of every kind of node.</summary>
        public static SampleProject Build()
        {
            SampleProject p = new SampleProject();
            p.File = new hkRefFile("Hero.hkp");
            // The file is registered in hkDataStore.Files before any node is added to it.
            hkDataStore.Files.Add(p.File);
            p.Character = Add(p.File, new hkCharacter("Hero"));
            p.Idle = Add(p.File, new hkAnimation("Idle"));
            p.Walk = Add(p.File, new hkAnimation("Walk"));
            p.Run = Add(p.File, new hkAnimation("Run"));
            foreach (hkAnimation a in new[] { p.Idle, p.Walk, p.Run }) p.Character.Animations.AddRef(a.ParentNodes);

            p.Behavior = Add(p.File, new hkBehaviorGraph("Locomotion"));
            // Locomotion gets its states in this order: Standing, Moving, Leaning, Selecting,
            // Fighting, which makes indices 0 to 4.
            p.IdleState = p.State(p.Behavior, "Standing", p.Clip("IdleClip", p.Idle));

            p.Blend = Add(p.File, new hkBlend("MoveBlend"));
            p.Blend.AddNodeToBlend(p.Clip("WalkClip", p.Walk));
            p.Blend.AddNodeToBlend(p.Clip("RunClip", p.Run));
            p.MoveState = p.State(p.Behavior, "Moving", p.Blend);

            p.ModGen = Add(p.File, new hkModifierGenerator("LeanModGen"));
            p.ModGen.AssignModifier(Add(p.File, new hkModifier("LeanModifier")));
            p.ModGen.AssignGenerator(p.Clip("LeanClip", p.Walk));
            p.ModifiedState = p.State(p.Behavior, "Leaning", p.ModGen);
            Add(p.File, new ScriptedModifier("LookAtModifier"));  // in the file, wired nowhere

            p.Custom = Add(p.File, new hkCustomNode("Selector", new hkbSelectorCLI()));
            ((hkIRefBase)p.Custom.CustomNodeParmList.Values[0]).AddRef(p.Clip("DefaultClip", p.Idle).ParentNodes);
            p.CustomState = p.State(p.Behavior, "Selecting", p.Custom);

            p.CombatBehavior = Add(p.File, new hkBehaviorGraph("Combat"));
            // Attack belongs to Combat. Combat is then nested as the child of Locomotion's
            // Fighting state, and only Locomotion is attached to the character.
            p.State(p.CombatBehavior, "Attack", p.Clip("AttackClip", p.Run));
            p.CombatState = p.State(p.Behavior, "Fighting", p.CombatBehavior);

            p.Transition(p.Behavior, "Standing to Moving");
            p.Transition(p.Behavior, "Moving to Standing");
            p.Character.Behaviors.AddRef(p.Behavior.ParentNodes);
            return p;
        }
    }

    /// <summary>The host's window: the asset tree, the layout slot holding the Flow View, and the log.</summary>
    public class MainForm : Form
    {
        public readonly hkAssetViewer AssetViewer = new hkAssetViewer();
        public readonly hkFlowView FlowView;
        public readonly Control GraphView = new Label { Name = "Graph View", Tag = "Graph View", Text = "Graph View", TextAlign = ContentAlignment.MiddleCenter };
        public readonly ListBox LogBox = new ListBox { Dock = DockStyle.Bottom, Height = 70 };
        public SampleProject Project;

        public MainForm()
        {
            Text = "Flow View example";
            Size = new Size(1100, 700);
            // With KeyPreview on, OnKeyDown sees keys before the focused child control does.
            KeyPreview = true;
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
            // The splitter distance is set on Load, after the form has its final size.
            Load += delegate { split.SplitterDistance = 260; };
            AssetViewer.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(AssetViewer);
            // hkLayoutManager.Attach puts controls into this panel, and OnMessage attaches
            // GraphView there.
            hkLayoutManager.Slot = split.Panel2;
            Button step = new Button { Text = "Step playback", Dock = DockStyle.Bottom };
            step.Click += delegate { StepPlayback(); };
            Controls.Add(split);
            Controls.Add(LogBox);
            Controls.Add(step);
            hkDataStore.Log.MessageAdded += delegate (string text) { LogBox.Items.Add(text); };

            // The project is built and the character added to the asset viewer before the Flow
            // View is created from that viewer.
            Project = SampleProject.Build();
            AssetViewer.AddCharacter(Project.Character);
            FlowView = new hkFlowView(AssetViewer);
            // OnMessage is registered before these sends, so any ShowGraphView or ghost-list
            // message they cause reaches it.
            hkMessagePump.AddReceiver(OnMessage);
            hkMessagePump.Send(this, "ConfigInit");
            hkMessagePump.Send(this, "ConfigLoaded");
            hkMessagePump.Send(this, "ShowFlowView");
        }

        object OnMessage(object sender, string message, object parm1, object parm2, object parm3)
        {
            if (message == "ShowGraphView")
            {
                hkLayoutManager.Attach(GraphView);
                AssetViewer.TreeViewCharacters.Focus();  // the window, not the Flow View taken out of it, gets the keys
            }
            // parm1 must be a List<hkBaseNode>. string.Join writes each node's ToString.
            if (message == "GhostListToRenderInViewport") LogBox.Items.Add("Viewport ghosts: " + string.Join(", ", (System.Collections.Generic.List<hkBaseNode>)parm1));
            return null;
        }

        /// <summary>
        /// Starts at -1 so the first step lands on 0, state Standing.
        /// </summary>
        int m_playStep = -1;

        /// <summary>As the host's playback does: the behaviour moves to its next state, through a transition.</summary>
        public void StepPlayback()
        {
            hkBehaviorGraph graph = Project.Behavior;
            int states = graph.States.RefCount, transitions = graph.Transitions.RefCount;
            // The cycle is 2 × states steps long. States are on even steps and transitions on odd
            // steps. With 5 states and 2 transitions, step 4 is state 2 and step 5 is transition
            // (5/2)%2 = 0.
            m_playStep = (m_playStep + 1) % (2 * states);
            bool inTransition = m_playStep % 2 == 1;
            // -1 marks "no active state" during a transition and "no active transition" while in a
            // state.
            graph.ActiveStateIdxCLI = inTransition ? -1 : m_playStep / 2;
            graph.ActiveTransitionIdx = inTransition ? (m_playStep / 2) % transitions : -1;
            // Playback mode is set before the change is announced.
            hkDataStore.ViewportState = hkPlaybackControlModeEnum.CONTROL_PLAYBACK;
            // Each list holds a single item, the graph and its current state and transition looked
            // up by the indices just set.
            hkMessagePump.Send(this, "StateOrTransitionChanged",
                new System.Collections.Generic.List<hkBehaviorGraph> { graph },
                new System.Collections.Generic.List<hkState> { graph.States.QuickDeref(graph.ActiveStateIdxCLI) },
                new System.Collections.Generic.List<hkTransition> { graph.Transitions.QuickDeref(graph.ActiveTransitionIdx) });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Any bool reply, true or false, marks the key handled. A null reply lets it pass on.
            if (hkMessagePump.Send(this, "KeyDown", e) is bool) e.Handled = true;
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
