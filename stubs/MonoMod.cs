// Stand-in for the MonoMod parts that the mod loader hands to mods: DynData, Hook (a detour registry that the
// stand-in's detourable methods consult) and ILContext/ILCursor over the stand-in methods' real IL, read with Cecil.
// Emitted delegates are not woven into the method: the method hands the value at each patched site through them.
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Utils {
    /// <summary>
    /// Reads and writes an object's instance fields by name, private and inherited ones too; a name with no field
    /// is kept beside the object.
    /// </summary>
    public class DynData<T>(T target) where T : class {
        static readonly ConditionalWeakTable<T, Dictionary<string, object>> extra = new();

        public object this[string name] {
            get => Field(name) is { } field ? field.GetValue(target) : extra.GetOrCreateValue(target).GetValueOrDefault(name);
            set {
                if (Field(name) is { } field) {
                    field.SetValue(target, value);
                } else {
                    extra.GetOrCreateValue(target)[name] = value;
                }
            }
        }

        public V Get<V>(string name) => (V)this[name];

        static FieldInfo Field(string name) {
            for (var type = typeof(T); type != null; type = type.BaseType) {
                if (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is { } field) {
                    return field;
                }
            }
            return null;
        }
    }
}

namespace MonoMod.RuntimeDetour {
    /// <summary>
    /// While it lives, a call of from runs to instead.
    /// </summary>
    public class Hook : IDisposable {
        static readonly Dictionary<MethodBase, MethodInfo> detours = new();
        readonly MethodBase from;

        public Hook(MethodBase from, MethodInfo to) => detours[this.from = from] = to;

        public void Dispose() => detours.Remove(from);

        /// <summary>
        /// Asked first by a detourable stand-in method: runs the detour of from, if there is one.
        /// </summary>
        internal static bool TryRun(MethodBase from, object[] args, out object result) {
            result = detours.TryGetValue(from, out var to) ? to.Invoke(null, args) : null;
            return to != null;
        }
    }
}

namespace MonoMod.Cil {
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext(MethodDefinition method) {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; } = method;
        internal readonly List<(Instruction Site, Delegate Emitted)> Emitted = new();
    }

    public class ILCursor(ILContext context) {
        public ILContext Context { get; } = context;
        public MethodDefinition Method => Context.Method;
        public int Index { get; set; }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            var instrs = Method.Body.Instructions;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++) {
                if (predicates.Select((predicate, k) => predicate(instrs[i + k])).All(match => match)) {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The delegate takes the value that the instruction before the cursor leaves.
        /// </summary>
        public void EmitDelegate<T>(T fn) where T : Delegate => Context.Emitted.Add((Method.Body.Instructions[Index - 1], fn));
    }

    public static class ILPatternMatchingExt {
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

        public static bool MatchCallvirt<T>(this Instruction instr, string name) =>
            instr.OpCode == OpCodes.Callvirt && instr.Operand is MethodReference method && method.Name == name && method.DeclaringType.FullName == typeof(T).FullName;
    }

    /// <summary>
    /// The IL hooks of one stand-in method. Adding or removing one runs all of them again on the method's IL, read
    /// once, as no cursor changes it; the method then hands the value at each site (an ldstr by its string, a call
    /// by the called method's name) through the delegates emitted there, in order.
    /// </summary>
    internal class ILPatches(Type type, string name) {
        readonly List<ILContext.Manipulator> manipulators = new();
        ILookup<string, Delegate> sites;
        MethodDefinition method;

        public void Add(ILContext.Manipulator manipulator) {
            manipulators.Add(manipulator);
            Apply();
        }

        public void Remove(ILContext.Manipulator manipulator) {
            int i = manipulators.LastIndexOf(manipulator);
            if (i >= 0) {
                manipulators.RemoveAt(i);
            }
            Apply();
        }

        void Apply() {
            method ??= ModuleDefinition.ReadModule(type.Assembly.Location, new ReaderParameters { InMemory = true })
                .GetType(type.FullName).Methods.First(m => m.Name == name);
            var il = new ILContext(method);
            foreach (var manipulator in manipulators) {
                manipulator(il);
            }
            sites = il.Emitted.ToLookup(e => e.Site.Operand is MemberReference member ? member.Name : e.Site.Operand?.ToString(), e => e.Emitted);
        }

        public string Pass(string value) => Pass(value, value);

        public T Pass<T>(string site, T value) {
            foreach (Func<T, T> fn in sites?[site] ?? []) {
                value = fn(value);
            }
            return value;
        }
    }
}
