// Replaces the save-game serializer's value writer: the members that the attributes mark (see
// Attributes.cs), written as a JSON tree and read back onto objects. It writes trees of values, not a
// whole object graph: shared references are not kept, a value met again inside itself is left out,
// and values of kinds that a save does not hold (delegates, running coroutines, reflection and
// system objects other than collections) are left out, so the member keeps what it had.
// References to engine objects are written only by the level serializer, for the objects that
// carry a UniqueIdentifier.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Serialization
{
    /// <summary>Resolves references to engine objects while a level is written or read.</summary>
    internal interface IObjectReferences
    {
        /// <summary>The JSON of a reference to obj, or null when obj is not one of the saved objects.</summary>
        JsonNode Write(UnityEngine.Object obj);
        /// <summary>The object a reference names, or null when it is not there.</summary>
        UnityEngine.Object Read(JsonObject reference, Type wanted);
    }

    internal sealed class Member
    {
        public string Name;
        public Type Type;
        public FieldInfo Field;
        public PropertyInfo Property;
        public ISpecialist Specialist;

        public object Get(object target) { return Field != null ? Field.GetValue(target) : Property.GetValue(target, null); }

        public bool CanSet { get { return Field != null || (Property != null && Property.GetSetMethod(true) != null); } }

        public void Set(object target, object value)
        {
            if (Field != null) Field.SetValue(target, value);
            else Property.SetValue(target, value, null);
        }
    }

    internal sealed class Values
    {
        const string TypeKey = "$t";
        const string ValueKey = "v";
        const string ExtensionKey = "$x";
        const string ReferenceKey = "$ref";
        const int MaxDepth = 48;

        static readonly Dictionary<Type, Member[]> membersCache = new Dictionary<Type, Member[]>();
        static Dictionary<Type, ISerializerExtension> exactExtensions;
        static List<KeyValuePair<Type, ISerializerExtension>> subTypeExtensions;
        static Dictionary<Type, ICreateObject> creators;
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        readonly IObjectReferences references;
        readonly HashSet<object> writing = new HashSet<object>(ReferenceEqualityComparer.Instance);
        int depth;

        /// <summary>A value that is left out of the save.</summary>
        internal static readonly JsonNode Skip = JsonValue.Create("$skip");

        public Values(IObjectReferences references)
        {
            this.references = references;
        }

        // ---------------------------------------------------------------- members

        internal static Member[] MembersOf(Type type)
        {
            lock (membersCache)
            {
                Member[] members;
                if (membersCache.TryGetValue(type, out members)) return members;
                members = FindMembers(type);
                membersCache[type] = members;
                return members;
            }
        }

        static Member[] FindMembers(Type type)
        {
            var list = new List<Member>();
            var names = new HashSet<string>();
            bool all = type.IsDefined(typeof(SerializeAll), true);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(DoNotSerialize), true)) continue;
                    if (f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                    if (!(f.IsPublic || all || f.IsDefined(typeof(SerializeAttribute), true))) continue;
                    Add(list, names, new Member { Name = f.Name, Type = f.FieldType, Field = f, Specialist = SpecialistOf(f) }, t);
                }
                foreach (PropertyInfo p in t.GetProperties(flags))
                {
                    if (!p.IsDefined(typeof(SerializeAttribute), true) || p.IsDefined(typeof(DoNotSerialize), true)) continue;
                    if (p.GetIndexParameters().Length != 0 || p.GetGetMethod(true) == null) continue;
                    Add(list, names, new Member { Name = p.Name, Type = p.PropertyType, Property = p, Specialist = SpecialistOf(p) }, t);
                }
            }
            return list.ToArray();
        }

        static void Add(List<Member> list, HashSet<string> names, Member m, Type declaring)
        {
            // A base class member hidden by a derived one of the same name is kept under "Base.name".
            if (!names.Add(m.Name))
            {
                m.Name = declaring.Name + "." + m.Name;
                names.Add(m.Name);
            }
            list.Add(m);
        }

        static ISpecialist SpecialistOf(MemberInfo member)
        {
            var a = (SpecialistAttribute)member.GetCustomAttributes(typeof(SpecialistAttribute), true).FirstOrDefault();
            if (a == null || !typeof(ISpecialist).IsAssignableFrom(a.Type)) return null;
            return (ISpecialist)Activator.CreateInstance(a.Type, true);
        }

        static bool IsEngineBase(Type t)
        {
            return t == typeof(UnityEngine.MonoBehaviour) || t == typeof(UnityEngine.Behaviour)
                || t == typeof(UnityEngine.Component) || t == typeof(UnityEngine.Object);
        }

        // ---------------------------------------------------------------- extensions and creators

        static void FindExtensions()
        {
            if (exactExtensions != null) return;
            var exact = new Dictionary<Type, ISerializerExtension>();
            var sub = new List<KeyValuePair<Type, ISerializerExtension>>();
            var made = new Dictionary<Type, ICreateObject>();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only an assembly that uses this one can hold extensions and creators.
                if (asm.IsDynamic || (asm != typeof(Values).Assembly && !asm.GetReferencedAssemblies().Any(n => n.Name == typeof(Values).Assembly.GetName().Name))) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type t in types)
                {
                    if (t.IsAbstract || t.IsGenericTypeDefinition) continue;
                    if (typeof(ISerializerExtension).IsAssignableFrom(t))
                    {
                        foreach (SerializerAttribute a in t.GetCustomAttributes(typeof(SerializerAttribute), false))
                            exact[a.SerializesType] = (ISerializerExtension)Activator.CreateInstance(t, true);
                        foreach (SubTypeSerializerAttribute a in t.GetCustomAttributes(typeof(SubTypeSerializerAttribute), false))
                            sub.Add(new KeyValuePair<Type, ISerializerExtension>(a.SerializesType, (ISerializerExtension)Activator.CreateInstance(t, true)));
                    }
                    if (typeof(ICreateObject).IsAssignableFrom(t))
                        foreach (CreatorForInterface a in t.GetCustomAttributes(typeof(CreatorForInterface), false))
                            made[a.InterfaceType] = (ICreateObject)Activator.CreateInstance(t, true);
                }
            }
            subTypeExtensions = sub;
            creators = made;
            exactExtensions = exact;
        }

        static ISerializerExtension ExtensionFor(Type t)
        {
            FindExtensions();
            ISerializerExtension ext;
            if (exactExtensions.TryGetValue(t, out ext)) return ext;
            foreach (var pair in subTypeExtensions)
                if (pair.Key.IsAssignableFrom(t)) return pair.Value;
            return null;
        }

        static object Create(Type t)
        {
            FindExtensions();
            foreach (var pair in creators)
            {
                if (!pair.Key.IsAssignableFrom(t)) continue;
                object made = pair.Value.Create(t);
                if (made != null) return made;
            }
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---------------------------------------------------------------- types

        internal static string TypeName(Type t)
        {
            return t.FullName + ", " + t.Assembly.GetName().Name;
        }

        internal static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (typeCache)
            {
                Type t;
                if (typeCache.TryGetValue(name, out t)) return t;
                t = Type.GetType(name, false);
                if (t == null)
                {
                    string full = name.Split(',')[0].Trim();
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = asm.GetType(full, false);
                        if (t != null) break;
                    }
                }
                typeCache[name] = t;
                return t;
            }
        }

        /// <summary>Kinds of value that a save leaves out.</summary>
        static bool IsLeftOut(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t == typeof(IntPtr) || t == typeof(UIntPtr)) return true;
            if (typeof(Type).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t)) return true;
            if (t.IsDefined(typeof(DoNotSerialize), true) || t.IsDefined(typeof(CompilerGeneratedAttribute), false)) return true;
            if (typeof(RadicalRoutine).IsAssignableFrom(t)) return true;
            if (typeof(IEnumerator).IsAssignableFrom(t) && !typeof(CoroutineReturn).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() != 1;
            string ns = t.Namespace ?? "";
            if ((ns == "System" || ns.StartsWith("System.")) && !t.IsPrimitive && !t.IsEnum && !IsCollection(t)
                && t != typeof(string) && t != typeof(decimal) && t != typeof(DateTime) && t != typeof(DateTimeOffset)
                && t != typeof(TimeSpan) && t != typeof(Guid) && Nullable.GetUnderlyingType(t) == null
                && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)))
                return true;
            return false;
        }

        static bool IsCollection(Type t)
        {
            return typeof(IDictionary).IsAssignableFrom(t) || typeof(IList).IsAssignableFrom(t) || ElementTypeOf(t) != null;
        }

        static Type ElementTypeOf(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            foreach (Type i in new[] { t }.Concat(t.GetInterfaces()))
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return null;
        }

        // ---------------------------------------------------------------- writing

        /// <summary>The marked members of target as a JSON object.</summary>
        public JsonObject WriteMembers(object target)
        {
            var o = new JsonObject();
            writing.Add(target);
            try
            {
                foreach (Member m in MembersOf(target.GetType()))
                {
                    object value;
                    try { value = m.Get(target); }
                    catch (Exception) { continue; }
                    JsonNode node = m.Specialist != null
                        ? (value == null ? null : Write(m.Specialist.Serialize(value), typeof(object)))
                        : Write(value, m.Type);
                    if (!ReferenceEquals(node, Skip)) o[m.Name] = node;
                }
            }
            finally
            {
                writing.Remove(target);
            }
            return o;
        }

        /// <summary>value as JSON for a member declared as declared; Skip when it is left out.</summary>
        public JsonNode Write(object value, Type declared)
        {
            if (value == null) return null;
            Type t = value.GetType();
            Type plain = Nullable.GetUnderlyingType(declared) ?? declared;
            JsonNode node = WriteExact(value, t);
            if (ReferenceEquals(node, Skip) || t == plain || value is UnityEngine.Object) return node;
            var wrapped = new JsonObject();
            wrapped[TypeKey] = TypeName(t);
            wrapped[ValueKey] = node;
            return wrapped;
        }

        JsonNode WriteExact(object value, Type t)
        {
            if (value is UnityEngine.Object)
            {
                if ((UnityEngine.Object)value == null || references == null) return Skip;
                return references.Write((UnityEngine.Object)value) ?? Skip;
            }
            if (IsLeftOut(t)) return Skip;
            if (value is string) return JsonValue.Create((string)value);
            if (value is bool) return JsonValue.Create((bool)value);
            if (value is char) return JsonValue.Create(value.ToString());
            if (t.IsEnum) return JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            if (value is float)
            {
                float f = (float)value;
                return float.IsNaN(f) || float.IsInfinity(f) ? JsonValue.Create(f.ToString("R", CultureInfo.InvariantCulture)) : JsonValue.Create(f);
            }
            if (value is double)
            {
                double d = (double)value;
                return double.IsNaN(d) || double.IsInfinity(d) ? JsonValue.Create(d.ToString("R", CultureInfo.InvariantCulture)) : JsonValue.Create(d);
            }
            if (t.IsPrimitive || value is decimal) return JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            if (value is DateTime) return JsonValue.Create(((DateTime)value).ToBinary());
            if (value is DateTimeOffset) return JsonValue.Create(((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
            if (value is TimeSpan) return JsonValue.Create(((TimeSpan)value).Ticks);
            if (value is Guid) return JsonValue.Create(value.ToString());
            if (value is byte[]) return JsonValue.Create(Convert.ToBase64String((byte[])value));

            if (!t.IsValueType)
            {
                if (writing.Contains(value)) return Skip;
            }
            if (depth >= MaxDepth) return Skip;
            depth++;
            if (!t.IsValueType) writing.Add(value);
            try
            {
                ISerializerExtension ext = ExtensionFor(t);
                if (ext != null)
                {
                    var items = new JsonArray();
                    foreach (object item in ext.SaveObject(value) ?? new object[0])
                    {
                        JsonNode n = Write(item, typeof(object));
                        items.Add(ReferenceEquals(n, Skip) ? null : n);
                    }
                    var o = new JsonObject();
                    o[ExtensionKey] = items;
                    return o;
                }
                if (value is IDictionary)
                {
                    Type[] kv = DictionaryTypes(t);
                    var pairs = new JsonArray();
                    foreach (DictionaryEntry e in (IDictionary)value)
                    {
                        JsonNode k = Write(e.Key, kv[0]);
                        if (ReferenceEquals(k, Skip) || k == null) continue;
                        JsonNode v = Write(e.Value, kv[1]);
                        pairs.Add(new JsonArray(k, ReferenceEquals(v, Skip) ? null : v));
                    }
                    return pairs;
                }
                if (value is IEnumerable && (t.IsArray || IsCollection(t)))
                {
                    Type element = ElementTypeOf(t) ?? typeof(object);
                    var items = new JsonArray();
                    foreach (object item in (IEnumerable)value)
                    {
                        JsonNode n = Write(item, element);
                        items.Add(ReferenceEquals(n, Skip) ? null : n);
                    }
                    return items;
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    Type[] args = t.GetGenericArguments();
                    JsonNode k = Write(t.GetProperty("Key").GetValue(value, null), args[0]);
                    JsonNode v = Write(t.GetProperty("Value").GetValue(value, null), args[1]);
                    return new JsonArray(ReferenceEquals(k, Skip) ? null : k, ReferenceEquals(v, Skip) ? null : v);
                }
                return WriteMembers(value);
            }
            finally
            {
                depth--;
                if (!t.IsValueType) writing.Remove(value);
            }
        }

        static Type[] DictionaryTypes(Type t)
        {
            foreach (Type i in new[] { t }.Concat(t.GetInterfaces()))
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    return i.GetGenericArguments();
            return new[] { typeof(object), typeof(object) };
        }

        // ---------------------------------------------------------------- reading

        /// <summary>Sets the members of target that o holds; the others keep their values.</summary>
        public void ReadMembers(JsonObject o, object target)
        {
            foreach (Member m in MembersOf(target.GetType()))
            {
                JsonNode node;
                if (!o.TryGetPropertyValue(m.Name, out node) || !m.CanSet) continue;
                object value;
                if (m.Specialist != null)
                {
                    object raw;
                    if (!TryRead(node, typeof(object), out raw)) continue;
                    value = raw == null ? null : m.Specialist.Deserialize(raw);
                }
                else if (!TryRead(node, m.Type, out value)) continue;
                if (value == null && m.Type.IsValueType && Nullable.GetUnderlyingType(m.Type) == null) continue;
                if (value != null && !m.Type.IsInstanceOfType(value)) continue;
                m.Set(target, value);
            }
        }

        /// <summary>Reads node as a value for a member declared as declared; false when it can't be made.</summary>
        public bool TryRead(JsonNode node, Type declared, out object value)
        {
            value = null;
            if (node == null) return true;
            Type t = Nullable.GetUnderlyingType(declared) ?? declared;
            var obj = node as JsonObject;
            if (obj != null && obj.ContainsKey(TypeKey))
            {
                Type actual = FindType((string)obj[TypeKey]);
                if (actual == null) return false;
                return TryRead(obj[ValueKey], actual, out value);
            }
            if (obj != null && obj.ContainsKey(ReferenceKey))
            {
                if (references == null) return false;
                value = references.Read(obj, t);
                return value != null;
            }
            try
            {
                return TryReadExact(node, t, out value);
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                value = null;
                return false;
            }
        }

        bool TryReadExact(JsonNode node, Type t, out object value)
        {
            value = null;
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return false;
            if (t == typeof(object))
            {
                // A value written for an object-typed member without its type: a JSON literal.
                var jv = node as JsonValue;
                if (jv == null) return false;
                string s; bool b; decimal d;
                if (jv.TryGetValue(out s)) { value = s; return true; }
                if (jv.TryGetValue(out b)) { value = b; return true; }
                if (jv.TryGetValue(out d)) { value = (double)d; return true; }
                return false;
            }
            if (IsLeftOut(t)) return false;
            if (t == typeof(string)) { value = node.GetValue<string>(); return true; }
            if (t == typeof(bool)) { value = node.GetValue<bool>(); return true; }
            if (t == typeof(char)) { value = node.GetValue<string>()[0]; return true; }
            if (t.IsEnum) { value = Enum.ToObject(t, Convert.ChangeType(node.GetValue<decimal>(), Enum.GetUnderlyingType(t), CultureInfo.InvariantCulture)); return true; }
            if (t == typeof(float) || t == typeof(double))
            {
                var jv = (JsonValue)node;
                string s;
                if (t == typeof(float))
                    value = jv.TryGetValue(out s) ? float.Parse(s, CultureInfo.InvariantCulture) : jv.GetValue<float>();
                else
                    value = jv.TryGetValue(out s) ? double.Parse(s, CultureInfo.InvariantCulture) : jv.GetValue<double>();
                return true;
            }
            if (t.IsPrimitive || t == typeof(decimal)) { value = Convert.ChangeType(node.GetValue<decimal>(), t, CultureInfo.InvariantCulture); return true; }
            if (t == typeof(DateTime)) { value = DateTime.FromBinary(node.GetValue<long>()); return true; }
            if (t == typeof(DateTimeOffset)) { value = DateTimeOffset.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); return true; }
            if (t == typeof(TimeSpan)) { value = new TimeSpan(node.GetValue<long>()); return true; }
            if (t == typeof(Guid)) { value = new Guid(node.GetValue<string>()); return true; }
            if (t == typeof(byte[])) { value = Convert.FromBase64String(node.GetValue<string>()); return true; }

            var o = node as JsonObject;
            ISerializerExtension ext = ExtensionFor(t);
            if (ext != null)
            {
                if (o == null || !(o[ExtensionKey] is JsonArray)) return false;
                var items = (JsonArray)o[ExtensionKey];
                var data = new object[items.Count];
                for (int i = 0; i < data.Length; i++)
                {
                    object item;
                    if (TryRead(items[i], typeof(object), out item)) data[i] = item;
                }
                value = ext.Load(data, null);
                return true;
            }
            var a = node as JsonArray;
            if (t.IsArray)
            {
                if (a == null) return false;
                Type element = t.GetElementType();
                Array array = Array.CreateInstance(element, a.Count);
                for (int i = 0; i < a.Count; i++)
                {
                    object item;
                    if (TryRead(a[i], element, out item) && (item == null ? !element.IsValueType : element.IsInstanceOfType(item)))
                        array.SetValue(item, i);
                }
                value = array;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                if (a == null || a.Count != 2) return false;
                Type[] args = t.GetGenericArguments();
                object k, v;
                if (!TryRead(a[0], args[0], out k) || !TryRead(a[1], args[1], out v)) return false;
                value = Activator.CreateInstance(t, k, v);
                return true;
            }
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                if (a == null) return false;
                Type[] kv = DictionaryTypes(t);
                var dict = (IDictionary)Create(t);
                dict.Clear();
                foreach (JsonNode pairNode in a)
                {
                    var pair = pairNode as JsonArray;
                    object k, v;
                    if (pair == null || pair.Count != 2 || !TryRead(pair[0], kv[0], out k) || k == null) continue;
                    if (!TryRead(pair[1], kv[1], out v)) continue;
                    dict[k] = v;
                }
                value = dict;
                return true;
            }
            if (IsCollection(t))
            {
                if (a == null) return false;
                Type element = ElementTypeOf(t) ?? typeof(object);
                var items = new List<object>();
                foreach (JsonNode n in a)
                {
                    object item;
                    if (TryRead(n, element, out item)) items.Add(item);
                }
                object collection = Create(t);
                Fill(collection, t, element, items);
                value = collection;
                return true;
            }
            if (o == null) return false;
            object instance = Create(t);
            ReadMembers(o, instance);
            value = instance;
            return true;
        }

        static void Fill(object collection, Type t, Type element, List<object> items)
        {
            if (collection is IList)
            {
                var list = (IList)collection;
                list.Clear();
                foreach (object item in items) list.Add(item);
                return;
            }
            // Stack<T> is written top first, so it is pushed back in reverse.
            MethodInfo push = t.GetMethod("Push", new[] { element });
            if (push != null) items.Reverse();
            MethodInfo add = push ?? t.GetMethod("Enqueue", new[] { element }) ?? t.GetMethod("Add", new[] { element });
            if (add == null)
            {
                Type icoll = typeof(ICollection<>).MakeGenericType(element);
                if (icoll.IsAssignableFrom(t)) add = icoll.GetMethod("Add");
            }
            if (add == null) return;
            foreach (object item in items) add.Invoke(collection, new[] { item });
        }
    }
}
