// Plain stand-in for the host program: its object model (files, characters, behaviours, states,
// generators, modifiers, variables) and its custom-node parameter reflection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace LanroRen
{
    public enum hkClassEnum
    {
        None = 0,
        hkbCharacter, Character = hkbCharacter,
        hkbBehaviorGraph, BehaviorGraph = hkbBehaviorGraph,
        hkbStateMachine, BehaviorState = hkbStateMachine,
        BehaviorToken,
        hkbClipGenerator, ClipGenerator = hkbClipGenerator,
        hkbBlenderGenerator,
        hkbModifierGenerator,
        hkbManualSelectorGenerator,
        BSModifier,
        hkbStateMachineStateInfo,
        hkbModifierList,
        hkbRealVariableBindingSet,
        hclBuffer,
        hkbExpressionCondition,
        Animation,
    }

    public interface hkIRefFileItem
    {
        string Name { get; }
    }

    public interface hkIGeneratorCLI { }
    public interface hkIModifierCLI { }

    public interface hkIWireRenderColor
    {
        Color WireRenderColor { get; set; }
        bool WireRenderColorEnabled { get; set; }
    }

    /// <summary>Orders file items by name.</summary>
    public class hkIRefFileItemComparer : IComparer<hkIRefFileItem>
    {
        public int Compare(hkIRefFileItem a, hkIRefFileItem b) { return string.CompareOrdinal(a.Name, b.Name); }
    }

    /// <summary>A project file: the objects it owns.</summary>
    public class hkRefFile : hkIRefFileItem
    {
        public readonly List<hkBaseNode> Items = new List<hkBaseNode>();
        public hkRefFile(string name) { Name = name; }
        public string Name { get; private set; }

        /// <summary>The items assignable to the type whose names contain the filter.</summary>
        public List<hkIRefFileItem> LooselyEnumItems(Type type, string filter)
        {
            List<hkIRefFileItem> list = new List<hkIRefFileItem>();
            foreach (hkBaseNode n in Items)
                if (type.IsInstanceOfType(n) && n.Name.Contains(filter ?? "")) list.Add(n);
            return list;
        }
    }

    public class hkFileLink
    {
        internal hkRefFile File;
        public hkRefFile QuickDeref(int i) { return i == 0 ? File : null; }
    }

    /// <summary>An object of the project: a name, a class kind, a file and reference slots.</summary>
    public class hkBaseNode : hkRefObject, hkIRefFileItem
    {
        readonly List<hkRefMakerBase> m_slots = new List<hkRefMakerBase>();
        readonly hkFileLink m_file = new hkFileLink();

        public hkBaseNode(hkClassEnum classType, string name)
        {
            ClassType = classType;
            Name = name;
        }

        public hkClassEnum ClassType { get; private set; }
        public string Name { get; set; }
        public string ItemName { get { return Name; } }
        public hkFileLink ParentFile { get { return m_file; } }

        protected hkRefMaker<T> Slot<T>() where T : class
        {
            hkRefMaker<T> m = new hkRefMaker<T>();
            m.SetOwner(this);
            m_slots.Add(m);
            return m;
        }

        /// <summary>Every reference slot this object holds.</summary>
        public virtual IEnumerable<hkRefMakerBase> Slots() { return m_slots; }

        /// <summary>The objects this one references, slot by slot, as the asset tree shows them.</summary>
        public virtual List<hkBaseNode> Children()
        {
            List<hkBaseNode> list = new List<hkBaseNode>();
            foreach (hkRefMakerBase s in Slots())
                foreach (hkRefObject o in s.Targets)
                    if (o is hkBaseNode) list.Add((hkBaseNode)o);
            return list;
        }

        public override string ToString() { return Name; }
    }

    public class hkAnimation : hkBaseNode
    {
        public hkAnimation(string name) : base(hkClassEnum.Animation, name) { }
    }

    public class hkCharacter : hkBaseNode
    {
        public readonly hkRefMaker<hkBehaviorGraph> Behaviors;
        public readonly hkRefMaker<hkAnimation> Animations;
        public hkCharacter(string name) : base(hkClassEnum.Character, name)
        {
            Behaviors = Slot<hkBehaviorGraph>();
            Animations = Slot<hkAnimation>();
        }
    }

    public class hkState : hkBaseNode
    {
        public readonly hkRefMaker<hkBaseNode> ChildNode;
        public hkState(string name) : base(hkClassEnum.hkbStateMachine, name) { ChildNode = Slot<hkBaseNode>(); }
    }

    public class hkTransition : hkBaseNode
    {
        public hkTransition(string name) : base(hkClassEnum.BehaviorToken, name) { }
    }

    public class hkBehaviorGraph : LanroRen.AssetViewer.hkBehaviorGraph
    {
        public hkBehaviorGraph(string name) : base(name) { }
    }

    /// <summary>A generator: it can be a child of a state, blend, modifier generator or socket.</summary>
    public class hkGeneratorNode : hkBaseNode, hkIGeneratorCLI, hkIWireRenderColor
    {
        public hkGeneratorNode(hkClassEnum classType, string name) : base(classType, name) { WireRenderColor = Color.Red; }
        public Color WireRenderColor { get; set; }
        public bool WireRenderColorEnabled { get; set; }
    }

    public class hkClip : hkGeneratorNode
    {
        public readonly hkRefMaker<hkAnimation> Animation;
        public hkClip(string name) : base(hkClassEnum.hkbClipGenerator, name) { Animation = Slot<hkAnimation>(); }
        /// <summary>The animation is not a child in the tree; "Clip Events" stands there.</summary>
        public override List<hkBaseNode> Children() { return new List<hkBaseNode>(); }
    }

    public class hkBlend : LanroRen.AssetViewer.hkBlend
    {
        public hkBlend(string name) : base(name) { }
    }

    public class hkModifierGenerator : hkGeneratorNode
    {
        public readonly hkRefMaker<hkBaseNode> ChildModifier;
        public readonly hkRefMaker<hkBaseNode> ChildNode;
        public hkModifierGenerator(string name) : base(hkClassEnum.hkbModifierGenerator, name)
        {
            ChildModifier = Slot<hkBaseNode>();
            ChildNode = Slot<hkBaseNode>();
        }
        public void AssignGenerator(hkBaseNode generator) { ChildNode.ClearRefs(); ChildNode.AddRef(generator.ParentNodes); }
        public void AssignModifier(hkBaseNode modifier) { ChildModifier.ClearRefs(); ChildModifier.AddRef(modifier.ParentNodes); }
    }

    public class hkModifier : hkBaseNode, hkIModifierCLI
    {
        public hkModifier(string name) : base(hkClassEnum.BSModifier, name) { }
    }

    public interface hkICustomNode
    {
        object CustomNodeCLI { get; }
        hkCustomParameterList CustomNodeParmList { get; }
    }

    /// <summary>
    /// A generator whose sockets are the properties of its scripting object: a reference property
    /// holds one slot, an hkList property a list of slots, a value property its value.
    /// </summary>
    public class hkCustomNode : hkGeneratorNode, LanroRen.AssetViewer.hkICustomNode
    {
        readonly object m_cli;
        readonly hkCustomParameterList m_parms = new hkCustomParameterList();

        public hkCustomNode(string name, object cli) : base(hkClassEnum.hkbManualSelectorGenerator, name)
        {
            m_cli = cli;
            foreach (PropertyInfo p in cli.GetType().GetProperties())
            {
                if (hkCustomParameterListIterator.IsList(p.PropertyType))
                    m_parms.Values.Add(new hkList<object>());
                else if (p.PropertyType.IsValueType)
                    m_parms.Values.Add(Activator.CreateInstance(p.PropertyType));
                else
                    m_parms.Values.Add(hkCustomParameterListIterator.CreateHighLevelObjectOfType(p.PropertyType, p, this));
            }
        }

        public object CustomNodeCLI { get { return m_cli; } }
        public hkCustomParameterList CustomNodeParmList { get { return m_parms; } }

        public override IEnumerable<hkRefMakerBase> Slots()
        {
            foreach (object v in m_parms.Values)
            {
                if (v is hkRefMakerBase) yield return (hkRefMakerBase)v;
                hkList<object> list = v as hkList<object>;
                if (list != null)
                    foreach (object e in list)
                        if (e is hkRefMakerBase) yield return (hkRefMakerBase)e;
            }
        }
    }

    public enum hkVariableTypeEnum { Bool, Int8, UInt8, Int16, UInt16, Int32, UInt32, Real }

    /// <summary>A behaviour variable of any type.</summary>
    public class hkFloatVariable : hkBaseNode
    {
        public hkFloatVariable(string name, hkVariableTypeEnum type) : base(hkClassEnum.None, name) { VariableType = type; }
        public hkVariableTypeEnum VariableType { get; private set; }
    }

    public class hkAttribute : hkBaseNode { public hkAttribute(string name) : base(hkClassEnum.None, name) { } }
    public class hkCustomTransitionEffect : hkBaseNode { public hkCustomTransitionEffect(string name) : base(hkClassEnum.None, name) { } }
    public class hkCustomEventPayload : hkBaseNode { public hkCustomEventPayload(string name) : base(hkClassEnum.None, name) { } }
    public class hkCustomCondition : hkBaseNode { public hkCustomCondition(string name) : base(hkClassEnum.None, name) { } }

    public class hkCustomParameterList
    {
        public readonly List<object> Values = new List<object>();
    }

    public delegate void hkCustomParameterCallback(hkCustomParameterList parms, hkCustomParameterListIterator iter,
        hkList<object> array, int idx, object topNode, string fullPath, Havok.hkbBindable bindable, string bindablePath,
        object val, object optData1, object optData2, object optData3);

    /// <summary>Walks a custom node's parameters, one callback per property and per array element.</summary>
    public class hkCustomParameterListIterator
    {
        public enum ItemTypeEnum { AssignableByBinding, Boolean, Integer }

        public bool IsArray;
        public PropertyInfo Prop;
        public hkCustomParameterList ParamList;
        public int ParamListIdx;
        public ItemTypeEnum ItemType;

        internal static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(hkList<>); }

        public static void RecursiveEnum(hkCustomParameterList parms, object cli, hkCustomParameterCallback cb,
            object optData1, object optData2, object optData3)
        {
            PropertyInfo[] props = cli.GetType().GetProperties();
            for (int i = 0; i < props.Length && i < parms.Values.Count; i++)
            {
                PropertyInfo p = props[i];
                Type valueType = IsList(p.PropertyType) ? p.PropertyType.GetGenericArguments()[0] : p.PropertyType;
                hkCustomParameterListIterator iter = new hkCustomParameterListIterator();
                iter.IsArray = IsList(p.PropertyType);
                iter.Prop = p;
                iter.ParamList = parms;
                iter.ParamListIdx = i;
                iter.ItemType = valueType == typeof(bool) ? ItemTypeEnum.Boolean
                              : valueType == typeof(int) ? ItemTypeEnum.Integer : ItemTypeEnum.AssignableByBinding;
                object val = parms.Values[i];
                cb(parms, iter, null, -1, cli, p.Name, null, p.Name, val, optData1, optData2, optData3);
                hkList<object> array = val as hkList<object>;
                if (iter.IsArray && array != null)
                    for (int j = 0; j < array.Count; j++)
                        cb(parms, iter, array, j, cli, p.Name + "[" + j + "]", null, p.Name, array[j], optData1, optData2, optData3);
            }
        }

        /// <summary>A new reference slot for a socket of the given type.</summary>
        public static object CreateHighLevelObjectOfType(Type type, PropertyInfo prop)
        {
            return new hkRefMaker<hkBaseNode>();
        }

        internal static object CreateHighLevelObjectOfType(Type type, PropertyInfo prop, hkBaseNode owner)
        {
            hkIRefBase r = (hkIRefBase)CreateHighLevelObjectOfType(type, prop);
            r.SetOwner(owner);
            return r;
        }
    }

    public class hkbRoleAttribute : Attribute { }

    public static class hkAttributeCache
    {
        static readonly Dictionary<KeyValuePair<Type, Type>, object> s_cache = new Dictionary<KeyValuePair<Type, Type>, object>();

        public static object GetCustomAttribute(Type type, Type attributeType)
        {
            KeyValuePair<Type, Type> key = new KeyValuePair<Type, Type>(type, attributeType);
            object a;
            if (!s_cache.TryGetValue(key, out a))
                s_cache[key] = a = Attribute.GetCustomAttribute(type, attributeType);
            return a;
        }
    }

    public static class hkAutoRenameUtils
    {
        /// <summary>Names the clip after its animation.</summary>
        public static void RenameClipUsingAnimName(hkClip clip)
        {
            hkAnimation anim = clip.Animation.QuickDeref(0);
            if (anim != null) clip.Name = anim.Name;
        }
    }
}

namespace LanroRen.AssetViewer
{
    public class hkBehaviorGraph : hkBaseNode
    {
        public readonly hkRefMaker<hkState> States;
        public readonly hkRefMaker<hkTransition> Transitions;

        public hkBehaviorGraph(string name) : base(hkClassEnum.BehaviorGraph, name)
        {
            States = Slot<hkState>();
            Transitions = Slot<hkTransition>();
            ActiveStateIdxCLI = -1;
            ActiveTransitionIdx = -1;
        }

        /// <summary>The playing state's index, or -1.</summary>
        public int ActiveStateIdxCLI { get; set; }
        /// <summary>The playing transition's index, or -1.</summary>
        public int ActiveTransitionIdx { get; set; }
        public bool IsInTransitionCLI { get { return ActiveTransitionIdx >= 0; } }
        public int GetActiveStateIdx() { return ActiveStateIdxCLI; }
        public int GetActiveTransitionIdx() { return ActiveTransitionIdx; }
    }

    public class hkBlend : hkGeneratorNode
    {
        public readonly hkRefMaker<hkBaseNode> ChildNodes;
        public hkBlend(string name) : base(hkClassEnum.hkbBlenderGenerator, name) { ChildNodes = Slot<hkBaseNode>(); }
        /// <summary>Appends a child.</summary>
        public void AddNodeToBlend(hkBaseNode child) { ChildNodes.AddRef(child.ParentNodes); }
    }

    public interface hkICustomNode : LanroRen.hkICustomNode { }
}

namespace CharacterToolsDllNative
{
    /// <summary>The native tree kinds, cast by number to LanroRen.hkClassEnum.</summary>
    public enum hkClassEnum
    {
        HKCT_QualifiedState = 100,
        HKCT_RootState,
        HKCT_Rule,
        HKCT_Condition,
    }
}

namespace Havok
{
    // The scripting classes that a custom node's socket properties are typed with.
    public class hkbBindable { }
    public class hkbGenerator : hkbBindable { }
    public class hkbRegisteredGenerator : hkbGenerator { }
    public class hkbModifier : hkbBindable { }
    public class hkbTransitionEffect : hkbBindable { }
    public class hkbEventPayload { }
    public class hkbCondition { }
}
