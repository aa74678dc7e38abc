/*
 * Builds and queries a tree of completion entries for code editing. The root holds one node per
 * namespace segment, types sit under namespaces, and members sit under types, with public static
 * members filled from reflection by MakeRootWithTypes. Get adds the request's variables as
 * instance nodes, joins the pattern with each using and the root, splits the result on dots, and
 * walks the tree one segment at a time. The last segment is matched exactly, or by prefix if
 * nothing matches exactly. Member nodes keep their reflected type, so a node with no children
 * loads its own members the first time a search passes through it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Runtime.Runners;
using RenvoVio.Workflow.Core.TestTrace;
using System.Text.Json.Serialization;


namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    public class AutocompleteItem : IEquatable<AutocompleteItem>
    {
        /// <summary>
        /// Receives the exception and a context string; every reflection failure that is caught is
        /// reported here.
        /// </summary>
        private readonly Action<Exception, string> _log;
        private readonly ITypeSearcher _typeSearcher;
        private string _fullName;
        private bool _loadExtraLevel;
        /// <summary>
        /// Type this node describes or returns; Search uses it to load members on demand when the
        /// node has no children yet.
        /// </summary>
        private Type _originalType;

        [JsonProperty("kind")]
        [JsonPropertyName("kind")]
        public virtual AutocompleteKind Kind { get; set; }

        [JsonProperty("fullName")]
        [JsonPropertyName("fullName")]
        public virtual string FullName
        {
            get { return _fullName; }
            // Name is always the segment after the last dot: "System.Text.StringBuilder" gives
            // "StringBuilder", and null gives "".
            set
            {
                _fullName = value;
                Name = value?.Split('.')?.LastOrDefault() ?? "";
            }
        }

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public virtual string Name { get; protected set; }

        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public virtual string Type { get; protected set; }

        [JsonProperty("parameters")]
        [JsonPropertyName("parameters")]
        public virtual List<List<AutocompleteItem>> Parameters { get; protected set; }

        [JsonProperty("childs")]
        [JsonPropertyName("childs")]
        public virtual List<AutocompleteItem> Childs { get; protected set; } = new List<AutocompleteItem>();

        [JsonProperty("typeArguments")]
        [JsonPropertyName("typeArguments")]
        public virtual List<string> TypeArguments { get; protected set; } = new List<string>();

        [JsonProperty("typeParameters")]
        [JsonPropertyName("typeParameters")]
        public virtual List<string> TypeParamenters { get; protected set; } = new List<string>();

        /// <summary>
        /// Serializes AddVariablesIfNotExists, so two searches running at once cannot both add the
        /// same variable.
        /// </summary>
        protected readonly object _addVariablesLock = new object();


        public AutocompleteItem(AutocompleteKind kind, Action<Exception, string> log, ITypeSearcher typeSearcher)
        {
            Kind = kind;
            _log = log;
            _typeSearcher = typeSearcher;
        }

        #region Root Initialization

        /// <summary>
        /// Types are added in FullName order. A type whose insertion throws is logged and skipped,
        /// and the remaining types are still added.
        /// </summary>
        public static AutocompleteItem MakeRootWithTypes(Action<Exception, string> log, ITypeSearcher typeSearcher)
        {
            var rootItem = new AutocompleteItem(AutocompleteKind.Root, log, typeSearcher);
            foreach (var t in typeSearcher.GetAllTypes().Where(x => x?.FullName != null).OrderBy(x => x.FullName))
            {
                TestTracer.Trace("AutocompleteItem: MakeRootWithTypes: " + t.FullName);
                try
                {
                    rootItem.AddType(t);
                }
                catch (Exception ex)
                {
                    rootItem._log(ex, t?.FullName);
                }
            }

            return rootItem;
        }

        /// <summary>
        /// Counts this node plus all of its descendants; a leaf returns 1.
        /// </summary>
        public int GetCount()
        {
            if (Childs != null && Childs.Any())
            {
                return 1 + Childs.Sum(x => x.GetCount());
            }

            return 1;
        }

        #endregion

        #region Different Variants Addition

        /// <summary>
        /// For example, "Class System.String".
        /// </summary>
        public override string ToString()
        {
            return $"{Kind} {FullName}";
        }

        /// <summary>
        /// Adds a variable with no member children, as used for "dynamic" variables.
        /// </summary>
        public void AddInstance(string instanceName, string t)
        {
            var instanceItem = new AutocompleteItem(AutocompleteKind.FrameworkVariable, _log, _typeSearcher)
            {
                Type = t,
                FullName = instanceName,
            };

            Childs.Add(instanceItem);
        }

        /// <summary>
        /// Members are loaded at once from t and named after the variable, e.g. "list.Count". If
        /// anything throws, the error is logged and no child is added.
        /// </summary>
        public void AddInstance(string instanceName, Type t, List<string> typeArguments = null, bool loadExtraLevel = false)
        {
            try
            {
                var type = t.Name;
                var instanceItem = new AutocompleteItem(AutocompleteKind.FrameworkVariable, _log, _typeSearcher)
                {
                    Type = NameWithoutGenericSuffix(t, type),
                    FullName = instanceName,
                    TypeArguments = typeArguments ?? new List<string>(),
                    _loadExtraLevel = loadExtraLevel,
                    _originalType = t,
                };

                instanceItem.AddInstanceMembers(t, instanceName);

                Childs.Add(instanceItem);
            }
            catch (Exception ex)
            {
                _log(ex, "AddInstance");
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Example: pattern "System.Te" with usings ["System.Text"] becomes
        /// ["System.Text.System.Te", "System.Te"]. Each is split on dots and walked from the root,
        /// so the second walk enters "System" and then matches "Te". Results from every using are
        /// merged into one set, keyed by FullName.
        /// </summary>
        public HashSet<AutocompleteItem> Get(string pattern, IEnumerable<string> usings, IEnumerable<AutocompleteVariable> variables)
        {
            if (variables == null)
            {
                variables = new AutocompleteVariable[] { };
                TestTracer.Trace($"AutocompleteItem: Get: variables was null");
            }

            AddVariablesIfNotExists(variables);
            if (string.IsNullOrWhiteSpace(pattern))
            {
                pattern = "";
                TestTracer.Trace($"AutocompleteItem: Get: pattern set empty");
            }

            usings = AddRootUsing(usings);

            // A blank using adds nothing to the join, so the pattern is also tried from the root.
            var patternsWithUsings = usings.Select(u => JoinNames(u, pattern));
            var pp = patternsWithUsings.Select(x => x.Split('.'));

            var childrenSet = Search(pp, variables);
            return childrenSet;
        }

        public void AddVariablesIfNotExists(IEnumerable<AutocompleteVariable> variables)
        {
            if (variables == null || !Childs.Any(c => variables.All(v => v.Name != c.Name)))
            {
                return;
            }

            lock (_addVariablesLock)
            {
                // Variables whose names already exist among the children are skipped, which makes
                // repeated requests with the same variables add nothing new.
                foreach (var v in variables.Where(v => v != null && Childs.All(c => c.Name != v.Name)))
                {
                    if (v.Type == "dynamic")
                    {
                        AddInstance(v.Name, v.Type);
                        continue;
                    }

                    // A generic variable is looked up by its arity name, e.g.
                    // "System.Collections.Generic.List" with one argument becomes
                    // "System.Collections.Generic.List`1". Names the type searcher cannot resolve
                    // are silently skipped.
                    var typeName = v.IsGeneric ? $"{v.Type}`{v.TypeArguments.Count}" : v.Type;
                    var type = _typeSearcher.GetByFullName(typeName);
                    if (type != null)
                    {
                        var typeArguments = v.IsGeneric ? v.TypeArguments : null;
                        AddInstance(v.Name, type, typeArguments, true);
                    }
                }
            }
        }

        /// <summary>
        /// Always includes the empty using, so matching from the root is tried even when no usings
        /// are given; Union keeps only one copy of each entry.
        /// </summary>
        protected IEnumerable<string> AddRootUsing(IEnumerable<string> usings)
        {
            if (usings == null || usings.Any() == false)
            {
                usings = new[] {""};
            }
            else
            {
                usings = usings.Union(new[] {""});
            }
            TestTracer.Trace($"AutocompleteItem: AddRootUsings");
            return usings;
        }

        protected HashSet<AutocompleteItem> Search(IEnumerable<string[]> patterns, IEnumerable<AutocompleteVariable> allowVariables)
        {
            var childrenSet = new HashSet<AutocompleteItem>();
            foreach (var pattern in patterns)
            {
                var p = pattern[0];
                TestTracer.Trace($"AutocompleteItem: Search: {p}");
                // Members of a field's, property's or method's type are loaded the first time a
                // search reaches that node.
                if (Childs.Count == 0 && _originalType != null)
                {
                    AddInstanceMembers(_originalType, Name);
                }

                IEnumerable<AutocompleteItem> res = null;
                if (pattern.Length == 1)
                {
                    res = ProcessLastPattern(p, allowVariables);
                }
                else
                {
                    // Segments before the last must match a child's name exactly and
                    // case-sensitively. Deeper levels get null variables, so the variable filter
                    // applies only to the root's direct children.
                    res = Childs.Where(x => x.Name == p).SelectMany(x => x.Search(new[] {pattern.Skip(1).ToArray()}, null));
                }

                res.ToList().ForEach(c => childrenSet.Add(c));
            }

            return childrenSet;
        }

        protected IEnumerable<AutocompleteItem> ProcessLastPattern(string p, IEnumerable<AutocompleteVariable> allowVariables)
        {
            TestTracer.Trace("AutocompleteItem: ProcessLastPattern: " + p);
            IEnumerable<AutocompleteItem> children;
            // An empty last segment, from a pattern ending in a dot, returns every child.
            if (string.IsNullOrEmpty(p))
            {
                children = Childs.Select(x => x.MakeFieldsCopy());
            }
            else
            {
                // An exact case-insensitive match wins. For example "count" finds "Count" alone
                // and never "CountAsync"; a prefix match is used only when no exact match exists.
                var requiredChilds = Childs.Where(x => string.Equals(x.Name, p, StringComparison.CurrentCultureIgnoreCase));
                if (!requiredChilds.Any())
                {
                    TestTracer.Trace("AutocompleteItem: ProcessLastPattern: not found pattern childs");
                    requiredChilds = Childs.Where(x => x.Name.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
                }

                children = requiredChilds.Select(x => x.MakeFieldsCopy());
            }

            if (allowVariables != null)
            {
                TestTracer.Trace($"AutocompleteItem: ProcessLastPattern: allow variables is not null");
                // Variables added by earlier requests stay in the tree but are hidden unless the
                // current request names them.
                children = children.Where(c => c.Kind != AutocompleteKind.FrameworkVariable || allowVariables.Any(v => v.Name == c.Name));
            }

            return children;
        }

        #endregion

        #region Making Framework Structures

        /// <summary>
        /// Returns a detached node with no children and no logger or type searcher, so results do
        /// not carry the subtree. The list fields are shared by reference with the original node.
        /// </summary>
        protected AutocompleteItem MakeFieldsCopy()
        {
            return new AutocompleteItem(Kind, null, null)
            {
                FullName = FullName,
                Type = Type,
                Parameters = Parameters,
                TypeArguments = TypeArguments,
                TypeParamenters = TypeParamenters,
            };
        }

        /// <summary>
        /// Blank parts are skipped, except a blank last part, which adds a trailing dot: ("System",
        /// "") gives "System.", ("", "Te") gives "Te", and ("", "") gives "".
        /// </summary>
        public static string JoinNames(params string[] parts)
        {
            var res = "";
            for (int index = 0; index < parts.Length; index++)
            {
                var s = parts[index];
                var isLast = index == parts.Length - 1;
                if (string.IsNullOrWhiteSpace(s))
                {
                    if (isLast)
                    {
                        return res == "" ? res : res + ".";
                    }
                }
                else if (res == "")
                {
                    res = s;
                }
                else
                {
                    res += $".{s}";
                }

                TestTracer.Trace("AutocompleteItem: JoinNames: " + res);
            }

            return res;
        }

        protected AutocompleteItem AddChildNamespaces(string @namespace)
        {
            var parts = @namespace.Split('.');
            return AddChildNamespaces(null, parts);
        }

        /// <summary>
        /// Walks or creates one Namespace node per segment. Each level passes its accumulated
        /// prefix, so "System.Text" creates "System" and then "System.Text" beneath it, and the
        /// deepest node is returned.
        /// </summary>
        protected AutocompleteItem AddChildNamespaces(string prev, string[] parts)
        {
            var val = parts[0];
            var itemPart = SearchOrAddNamespacePart(prev, val);

            if (parts.Length == 1)
            {
                return itemPart;
            }

            return itemPart.AddChildNamespaces(JoinNames(prev, val), parts.Skip(1).ToArray());
        }

        protected AutocompleteItem SearchOrAddNamespacePart(string prev, string val)
        {
            // Only adds the segment when it is absent, which keeps the SingleOrDefault lookup from
            // ever seeing two nodes with the same name.
            if (GetNamespacePart(val) == null)
            {
                Childs.Add(MakeNamespacePart(prev, val));
            }

            return GetNamespacePart(val);
        }

        protected AutocompleteItem[] ChildsNamespaceParts => Childs.Where(x => x.Kind == AutocompleteKind.Namespace).ToArray();

        protected AutocompleteItem GetNamespacePart(string name)
        {
            return ChildsNamespaceParts.SingleOrDefault(x => x.Name == name);
        }

        protected AutocompleteItem MakeNamespacePart(string prev, string val)
        {
            Kind = AutocompleteKind.Namespace;
            return new AutocompleteItem(AutocompleteKind.Namespace, _log, _typeSearcher)
            {
                FullName = JoinNames(prev, val)
            };
        }

        #endregion

        #region Add info about Types

        /// <summary>
        /// Places the type under its namespace chain and fills only its public static members;
        /// instance members are added per variable through AddInstance.
        /// </summary>
        public void AddType(Type t)
        {
            AutocompleteItem namespacePart = AddChildNamespaces(t.Namespace);
            var typeItem = namespacePart.AddTypeWithoutMembers(t);
            typeItem.AddStaticMembers(t);
        }

        protected AutocompleteItem AddTypeWithoutMembers(Type t)
        {
            bool isClass = false;
            isClass = t.IsClass;
            // Only IsClass is tested, so every other type, including interfaces and enums, is
            // tagged Struct.
            var typeItem = new AutocompleteItem(isClass ? AutocompleteKind.Class : AutocompleteKind.Struct, _log, _typeSearcher)
            {
                FullName = NameWithoutGenericSuffix(t, t.FullName),
            };
            if (t.IsGenericType)
            {
                TypeInfo typeInfo = t.GetTypeInfo();
                // Records the declared parameter names, e.g. "T" for List`1, while FullName drops
                // the "`1" suffix.
                foreach (var typeParameter in typeInfo.GenericTypeParameters)
                {
                    typeItem.TypeParamenters.Add(typeParameter.Name);
                }
            }

            Childs.Add(typeItem);

            return typeItem;
        }

        protected void AddStaticMembers(Type t)
        {
            AddMembers(t, isStatic: true, variableName: null);
        }

        protected void AddInstanceMembers(Type t, string varName)
        {
            AddMembers(t, isStatic: false, variableName: varName);
        }

        protected void AddMembers(Type t, bool isStatic, string variableName)
        {
            // A static member list is named after the type, and an instance member list is named
            // after the variable, so exactly one of these two modes is allowed.
            if (isStatic && variableName != null)
            {
                throw new ArgumentException("if isStatic then variableName should be null");
            }

            if (!isStatic && string.IsNullOrWhiteSpace(variableName))
            {
                throw new ArgumentException("if not isStatic then variableName should be filled");
            }

            // Static members become e.g. "System.Math.Abs"; instance members become e.g.
            // "myVar.Length".
            var getName = new Func<string, string>(name =>
            {
                if (isStatic)
                {
                    return JoinNames(NameWithoutGenericSuffix(t, t.FullName), name);
                }
                else
                {
                    return JoinNames(variableName, name);
                }
            });

            var flag = isStatic ? BindingFlags.Static : BindingFlags.Instance;
            // Only public members are listed; FlattenHierarchy also brings in static members
            // inherited from base types.
            flag |= BindingFlags.FlattenHierarchy | BindingFlags.Public;

            AddProperties(t, flag, getName);
            AddMethodsAndEvents(t, flag, getName);
            AddFields(t, flag, getName);
        }

        protected void AddFields(Type t, BindingFlags flag, Func<string, string> getName)
        {
            var tFields = t.GetFields(flag);
            foreach (var field in tFields)
            {
                // A compile-time constant is a literal field that is not readonly.
                var isConst = field.IsLiteral && !field.IsInitOnly;
                Childs.Add(new AutocompleteItem(isConst ? AutocompleteKind.Const : AutocompleteKind.Field, _log, _typeSearcher)
                {
                    FullName = getName(field.Name),
                    Type = field.FieldType.Name,
                    _originalType = field.FieldType
                });
            }
        }

        protected void AddProperties(Type t, BindingFlags flag, Func<string, string> getName)
        {
            var tProperties = t.GetProperties(flag);
            foreach (var property in tProperties)
            {
                var getMethod = property.GetMethod;
                var setMethod = property.SetMethod;
                // Write-only properties are left out.
                if (getMethod != null)
                {
                    var p = new AutocompleteItem(AutocompleteKind.Property, _log, _typeSearcher)
                    {
                        Type = property.PropertyType.Name,
                        FullName = getName(property.Name),
                        _originalType = property.PropertyType
                    };

                    // With the extra level on, each readable property is also added as its own
                    // variable node, named by the bare property name, with its members loaded one
                    // level deep. It passes false so the chain stops there.
                    if (_loadExtraLevel)
                    {
                        AddInstance(property.Name, property.PropertyType, null, false);
                    }

                    Childs.Add(p);
                }
            }
        }

        protected void AddMethodsAndEvents(Type t, BindingFlags flag, Func<string, string> getName)
        {
            var events = new List<MethodInfo>();
            var tMethods = t.GetMethods(flag);
            var tEvents = t.GetEvents(flag);
            var extMethods = GetExtensionMethods(t.Assembly, t).ToArray();
            // Special-name methods, such as property accessors, event add/remove methods and
            // operators, are excluded so that only callable methods are listed.
            AddMethods(getName, tMethods.Where(m => m.IsSpecialName == false).ToList(), false);
            if (extMethods.Length > 0)
            {
                AddMethods(getName, extMethods.Where(m => m.IsSpecialName == false).ToList(), true);
            }

            AddEvents(getName, tEvents);
        }

        /// <summary>
        /// Scans only the assembly that declares the type, looking at sealed, non-generic,
        /// top-level types. The first parameter must be exactly this type, so extensions declared
        /// on base types or interfaces are not found.
        /// </summary>
        private static IEnumerable<MethodInfo> GetExtensionMethods(Assembly assembly, Type extendedType)
        {
            var query = from type in assembly.GetTypes()
                where type.IsSealed && !type.IsGenericType && !type.IsNested
                from method in type.GetMethods(BindingFlags.Static
                                               | BindingFlags.Public | BindingFlags.NonPublic)
                where method.IsDefined(typeof(System.Runtime.CompilerServices.ExtensionAttribute), false)
                where method.GetParameters()[0].ParameterType == extendedType
                select method;
            return query;
        }

        /// <summary>
        /// "List`1" becomes "List"; non-generic names are returned unchanged.
        /// </summary>
        private string NameWithoutGenericSuffix(Type t, string name)
        {
            if (!t.IsGenericType)
            {
                return name;
            }

            return name.Split('`').First();
        }

        private void AddEvents(Func<string, string> getName, EventInfo[] tEvents)
        {
            foreach (var e in tEvents)
            {
                Childs.Add(new AutocompleteItem(AutocompleteKind.Event, _log, _typeSearcher)
                {
                    FullName = getName(e.Name),
                    Type = e.EventHandlerType.Name,
                    _originalType = e.EventHandlerType
                });
            }
        }

        /// <summary>
        /// Overloads collapse into one Method node per name. Parameters holds one list per
        /// overload, and the return type comes from the first overload. Extension methods drop
        /// their first parameter, the extended instance, from each list.
        /// </summary>
        private void AddMethods(Func<string, string> getName, List<MethodInfo> methods, bool isExtensitonMethods = false)
        {
            foreach (var group in methods.GroupBy(x => x.Name))
            {
                var parameters = ProcessMethodOverrides(group, isExtensitonMethods);
                var first = group.First();
                Childs.Add(new AutocompleteItem(AutocompleteKind.Method, _log, _typeSearcher)
                {
                    Type = first.ReturnType.Name,
                    Parameters = parameters,
                    FullName = getName(first.Name),
                    _originalType = first.ReturnType,
                });
            }
        }

        private List<List<AutocompleteItem>> ProcessMethodOverrides(IEnumerable<MethodInfo> group, bool skipFirstParameter = false)
        {
            return group.Select(x => x.GetParameters().Skip(skipFirstParameter ? 1 : 0).Select(par => new AutocompleteItem(AutocompleteKind.Parameter, _log, _typeSearcher) {Type = par.ParameterType.Name, FullName = par.Name}).ToList()).ToList();
        }

        private void ProcessEvent(HashSet<AutocompleteItem> events, Func<string, string> getName, MethodInfo method)
        {
            var parameters = method.GetParameters();
            if (parameters.Count() == 1 && parameters.ElementAt(0).ParameterType == typeof(EventHandler) && method.Name.StartsWith("remove_"))
            {
                var parameters2 = ProcessMethodOverrides(new[] {method});
                events.Add(new AutocompleteItem(AutocompleteKind.Event, _log, _typeSearcher)
                {
                    FullName = getName(method.Name.Substring("remove_".Length)),
                    Parameters = parameters2
                });
            }
        }

        /// <summary>
        /// Identity is the FullName, so the result set merges the same member reached through
        /// different usings. A node with a blank FullName equals nothing, not even itself.
        /// </summary>
        public bool Equals(AutocompleteItem other)
        {
            if (string.IsNullOrWhiteSpace(FullName))
            {
                return false;
            }

            return other?.FullName == FullName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AutocompleteItem);
        }

        public override int GetHashCode()
        {
            return FullName?.GetHashCode() ?? 0;
        }

        #endregion
    }
}
