/*
 * Checks the ghost swatch and playback highlighting of the flow view by clicking it, sending it
 * host messages and counting pixels of exact colours in renders of it. The constructor opens the
 * project expanded, presses Shift+Z and registers a receiver that records every ghost list the
 * view sends. Tests then read the last recorded list or count pixels, so the order of clicks and
 * messages within a test matters.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace FlowViewTests
{
    /// <summary>Jobs 12 Ghost colour and 13 Playback highlighting.</summary>
    public class GhostPlaybackTests : HostTest
    {
        /// <summary>
        /// Every ghost list received, in order; tests read the last one.
        /// </summary>
        readonly List<List<hkBaseNode>> m_ghostLists = new List<List<hkBaseNode>>();

        public GhostPlaybackTests()
        {
            OpenExpanded();
            Assert.True(Key(Keys.Z | Keys.Shift));
            // Copies each GhostListToRenderInViewport list, so a later change to the sender's list
            // does not alter what was recorded; it returns null for every message.
            hkMessagePump.AddReceiver((s, m, a, b, c) =>
            {
                if (m == "GhostListToRenderInViewport") m_ghostLists.Add(new List<hkBaseNode>((List<hkBaseNode>)a));
                return null;
            });
        }

        int Pixels(Color color)
        {
            // Renders the whole view off screen and counts the pixels that match the colour.
            Bitmap shot = new Bitmap(View.Width, View.Height);
            View.DrawToBitmap(shot, new Rectangle(0, 0, View.Width, View.Height));
            return Count(shot, color);
        }

        static int Count(Bitmap shot, Color color)
        {
            // Only an exact ARGB match counts, so edge pixels blended into nearby shades are left
            // out.
            int n = 0;
            for (int x = 0; x < shot.Width; x++)
                for (int y = 0; y < shot.Height; y++)
                    if (shot.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
            return n;
        }

        [Fact]
        public void Clicking_the_swatch_toggles_the_ghost_and_tells_the_viewport()
        {
            // The same point is clicked twice. The first click turns the ghost on and sends a list
            // holding only the blend, and the second turns it off and sends an empty list.
            Point swatch = ScreenPoint(Node("MoveBlend"), -6);
            Click(swatch);
            Assert.True(Project.Blend.WireRenderColorEnabled);
            Assert.Equal(new hkBaseNode[] { Project.Blend }, m_ghostLists[m_ghostLists.Count - 1]);

            Click(swatch);
            Assert.False(Project.Blend.WireRenderColorEnabled);
            Assert.Empty(m_ghostLists[m_ghostLists.Count - 1]);
        }

        [Fact]
        public void Right_clicking_the_swatch_picks_a_colour_that_the_swatch_shows()
        {
            Color chosen = Color.FromArgb(0, 128, 255);
            WhenDialogOpens(f =>
            {
                // The form given to the callback hosts the colour dialog, reached through its
                // private owner field, and the chosen colour is set there before OK.
                ColorDialog dialog = (ColorDialog)Field(f, "owner");
                dialog.Color = chosen;
                f.DialogResult = DialogResult.OK;
            });
            Click(ScreenPoint(Node("MoveBlend"), -6), MouseButtons.Right);
            Assert.Equal(chosen.ToArgb(), Project.Blend.WireRenderColor.ToArgb());
            Assert.True(Project.Blend.WireRenderColorEnabled);
            Assert.Equal(new hkBaseNode[] { Project.Blend }, m_ghostLists[m_ghostLists.Count - 1]);
            // At least one pixel of exactly the chosen colour must now appear in the rendered
            // view.
            Assert.True(Pixels(chosen) > 0);
        }

        [Theory]
        [InlineData(0, 160, 0, true)]
        [InlineData(255, 0, 0, false)]   // pure red draws no region
        public void A_ghosts_region_takes_its_colour_unless_pure_red(int r, int g, int b, bool drawn)
        {
            // Red is also the colour every generator starts with, as hkGeneratorNode's constructor
            // sets it.
            Color color = Color.FromArgb(r, g, b);
            Project.Blend.WireRenderColor = color;
            Project.Blend.WireRenderColorEnabled = true;
            AssetViewerTreeNode blend = Node("MoveBlend");
            Bitmap shot = new Bitmap(View.Width, View.Height);
            // drawLOD draws onto a blank bitmap, so only this node's drawing is counted, and more
            // than 100 matching pixels are needed to count as a drawn region.
            using (Graphics graphics = Graphics.FromImage(shot))
                Call(View, "drawLOD", blend, blend.Tag, graphics, false);
            Assert.Equal(drawn, Count(shot, color) > 100);
        }

        /// <summary>
        /// Border colours for a playing item, and for a playing item that is also selected.
        /// </summary>
        static readonly Color Active = Color.DarkGreen, SelectedActive = Color.LimeGreen;

        void Playing(hkState state, hkTransition transition)
        {
            // The state and transition are each passed as a one-element list, even when null.
            Send("StateOrTransitionChanged", new List<hkBehaviorGraph> { Project.Behavior },
                new List<hkState> { state }, new List<hkTransition> { transition });
        }

        [Fact]
        public void The_playing_state_or_transition_gets_the_active_border_until_playback_stops()
        {
            // Playback mode is set first, because highlighting shows only in the modes the setting
            // allows.
            hkDataStore.ViewportState = hkPlaybackControlModeEnum.CONTROL_PLAYBACK;
            Assert.Equal(0, Pixels(Active));
            Playing(Project.MoveState, null);
            Assert.True(Pixels(Active) > 20);

            Click(ScreenPoint(Node("Moving")));
            Assert.True(Pixels(SelectedActive) > 20);

            // When a transition plays, the view's active-item table maps the behaviour to that
            // transition.
            Playing(null, Project.Behavior.Transitions.QuickDeref(0));
            Assert.Same(Project.Behavior.Transitions.QuickDeref(0), ((Hashtable)Field(View, "m_allActiveItems"))[Project.Behavior]);
            // After NowPlayingChange no Active pixel remains.
            Send("NowPlayingChange");
            Assert.Equal(0, Pixels(Active));
        }

        [Theory]
        [InlineData("None", hkPlaybackControlModeEnum.CONTROL_PLAYBACK, false)]
        [InlineData("DuringPlayback", hkPlaybackControlModeEnum.CONTROL_PLAYBACK, true)]
        [InlineData("DuringPlayback", hkPlaybackControlModeEnum.CONTROL_SIMULATING, false)]
        [InlineData("DuringSimulationAndPlayback", hkPlaybackControlModeEnum.CONTROL_SIMULATING, true)]
        public void The_highlighting_setting_decides_in_which_viewport_modes_it_shows(string setting, hkPlaybackControlModeEnum mode, bool shown)
        {
            // The setting takes effect on ConfigLoaded, so that message is sent after changing it.
            // None never shows, DuringPlayback shows only in playback, and
            // DuringSimulationAndPlayback also shows while simulating.
            hkDataStore.Config.SetValue("FlowView.EnablePlaybackHighlighting", setting);
            Send("ConfigLoaded");
            hkDataStore.ViewportState = mode;
            Playing(Project.MoveState, null);
            Assert.Equal(shown, Pixels(Active) > 20);
        }

        [Fact]
        public void Rebuild_active_items_reads_each_behaviours_state_or_transition()
        {
            Hashtable active = (Hashtable)Field(View, "m_allActiveItems");
            // With state index 1 the rebuild must store MoveState for the behaviour.
            Project.Behavior.ActiveStateIdxCLI = 1;
            View.RebuildActiveItems();
            Assert.Same(Project.MoveState, active[Project.Behavior]);

            // The state index is cleared first, so the second rebuild has only transition index 1
            // to go by.
            Project.Behavior.ActiveStateIdxCLI = -1;
            Project.Behavior.ActiveTransitionIdx = 1;
            View.RebuildActiveItems();
            Assert.Same(Project.Behavior.Transitions.QuickDeref(1), active[Project.Behavior]);
        }
    }
}
