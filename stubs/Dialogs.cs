// Plain stand-in for the host program: its animation chooser and object picker dialogs.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
    /// <summary>A dialog with a multi-selection list, OK and Cancel.</summary>
    public class hkListForm : Form
    {
        public readonly ListBox List = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };

        public hkListForm(string title)
        {
            Text = title;
            Width = 320;
            Height = 320;
            Controls.Add(List);
            AddOkCancel(this);
        }

        /// <summary>Gives a dialog its OK and Cancel buttons at the bottom.</summary>
        public static void AddOkCancel(Form form)
        {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            form.Controls.Add(buttons);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
        }

        /// <summary>What was selected when the dialog closed with OK.</summary>
        public readonly List<object> Chosen = new List<object>();

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
                foreach (object o in List.SelectedItems) Chosen.Add(o);
            base.OnFormClosed(e);
        }
    }

    /// <summary>Lets the user pick animations of the project.</summary>
    public class hkChooseAnimationForm : hkListForm
    {
        public hkChooseAnimationForm(string filter, bool multiple) : base("Choose Animations")
        {
            if (!multiple) List.SelectionMode = SelectionMode.One;
            foreach (hkRefFile file in hkDataStore.Files)
                foreach (hkIRefFileItem item in file.LooselyEnumItems(typeof(hkAnimation), filter))
                    List.Items.Add(item);
        }

        public List<hkAnimation> GetAnimSelection()
        {
            List<hkAnimation> list = new List<hkAnimation>();
            foreach (object o in Chosen) list.Add((hkAnimation)o);
            return list;
        }

        /// <summary>Adds to clips one new clip in the file for each chosen animation.</summary>
        public void CreateMultipleClips(hkRefFile file, List<hkClip> clips)
        {
            foreach (hkAnimation anim in GetAnimSelection())
            {
                hkClip clip = (hkClip)hkDataStore.CreateObject(hkClassEnum.ClipGenerator, file, 50);
                clip.Animation.AddRef(anim.ParentNodes);
                hkAutoRenameUtils.RenameClipUsingAnimName(clip);
                clips.Add(clip);
            }
        }
    }

    public class hkSelectTarget
    {
        public object OwnerObj;
        public hkSelectTarget(object owner) { OwnerObj = owner; }
        public override string ToString() { return OwnerObj.ToString(); }
    }

    /// <summary>Lets the user pick objects of one kind from a file, less those to ignore.</summary>
    public class hkSelectObjectsForm : hkListForm
    {
        public readonly List<hkSelectTarget> TargetList = new List<hkSelectTarget>();
        public List<hkSelectTarget> IgnoreList = new List<hkSelectTarget>();
        public readonly List<hkSelectTarget> NewSelectionTargets = new List<hkSelectTarget>();

        public hkSelectObjectsForm(string title, bool unused1, bool unused2, bool multiple, hkClassEnum filter, hkRefFile file)
            : base(title)
        {
            if (!multiple) List.SelectionMode = SelectionMode.One;
            foreach (hkBaseNode n in file.Items)
                if (n.ClassType == filter) TargetList.Add(new hkSelectTarget(n));
        }

        public static void AppendList(List<hkSelectTarget> targets, List<hkIRefFileItem> items)
        {
            foreach (hkIRefFileItem item in items)
                if (!targets.Exists(t => t.OwnerObj == item)) targets.Add(new hkSelectTarget(item));
        }

        /// <summary>The targets that hold the node somewhere below them, or are the node.</summary>
        public static List<hkSelectTarget> GetCircularDependencies(hkBaseNode node, List<hkSelectTarget> targets)
        {
            return targets.FindAll(t => t.OwnerObj == node || Holds(t.OwnerObj as hkBaseNode, node, new HashSet<hkBaseNode>()));
        }

        static bool Holds(hkBaseNode from, hkBaseNode node, HashSet<hkBaseNode> seen)
        {
            if (from == null || !seen.Add(from)) return false;
            foreach (hkBaseNode c in from.Children())
                if (c == node || Holds(c, node, seen)) return true;
            return false;
        }

        protected override void OnLoad(EventArgs e)
        {
            foreach (hkSelectTarget t in TargetList)
                if (!IgnoreList.Contains(t)) List.Items.Add(t);
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            foreach (object o in Chosen) NewSelectionTargets.Add((hkSelectTarget)o);
        }
    }
}
