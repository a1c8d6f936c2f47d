using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LinkedStorage
{
    /// <summary>Resolves ApiInventory's rows against the loaded assemblies: a feature is on when each of its rows and
    /// each Core row resolves, every non-empty column compared.</summary>
    internal static class ApiCheck
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        internal static HashSet<string> EnabledFeatures(IEnumerable<string> rows, Action<string> report)
        {
            var failed = new HashSet<string>();
            var features = new List<string>();
            var assemblies = new List<Assembly>();
            foreach (string name in rows.Select(r => Columns(r)[2]).Where(n => n.Length > 0).Distinct())
                try { assemblies.Add(Assembly.Load(new AssemblyName(name))); } catch (System.IO.IOException) { }
            foreach (string row in rows)
            {
                string[] c = Columns(row);
                if (!features.Contains(c[0])) features.Add(c[0]);
                string error;
                try { error = Check(c, assemblies); }
                catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
                if (error == null) continue;
                failed.Add(c[0]);
                report("Feature " + c[0] + " row failed: " + row.Replace('\t', '|') + " (" + error + ")");
            }
            var enabled = new HashSet<string>();
            foreach (string feature in features)
            {
                bool on = !failed.Contains("Core") && !failed.Contains(feature);
                if (on) enabled.Add(feature);
                report("Feature " + feature + ": " + (on ? "on" : "off"));
            }
            return enabled;
        }

        /// <summary>The patch classes that the H rows of the enabled features name, each once.</summary>
        internal static List<Type> PatchClasses(IEnumerable<string> rows, HashSet<string> enabled)
        {
            var result = new List<Type>();
            foreach (string row in rows)
            {
                string[] c = Columns(row);
                if (c[1] != "H" || !enabled.Contains(c[0])) continue;
                Type patch = typeof(ApiCheck).Assembly.GetType("LinkedStorage." + c[3], true);
                if (!result.Contains(patch)) result.Add(patch);
            }
            return result;
        }

        static string[] Columns(string row)
        {
            string[] c = row.Split('\t');
            if (c.Length < 13) Array.Resize(ref c, 13);
            for (int i = 0; i < c.Length; i++) c[i] = c[i] ?? "";
            return c;
        }

        static string Check(string[] c, List<Assembly> assemblies)
        {
            if (c[1] == "H")
            {
                if (typeof(ApiCheck).Assembly.GetType("LinkedStorage." + c[3]) == null) return "no patch class " + c[3];
                Type target = assemblies.Select(a => a.GetType(c[4])).FirstOrDefault(t => t != null);
                if (target == null) return "no type " + c[4];
                string[] parameters = c[8].Length == 0 ? new string[0] : c[8].Split(',');
                return Members(target, c[5]).Any(m => Parameters(m) == string.Join("~", parameters)) ? null : "no method " + c[5];
            }
            Assembly assembly = assemblies.FirstOrDefault(a => a.GetName().Name == c[2]);
            Type type = assembly == null ? null : assembly.GetType(c[3]);
            if (type == null) return "no type " + c[3] + " in " + c[2];
            switch (c[1])
            {
                case "T": return CheckType(type, c);
                case "F": return CheckField(type, c);
                case "M": case "P": return CheckMethod(type, c);
                default: return "unknown row kind " + c[1];
            }
        }

        static string CheckType(Type type, string[] c)
        {
            string kind = type.IsInterface ? "interface" : type.IsEnum ? "enum" : type.IsValueType ? "value" : "class";
            if (c[5].Length > 0 && kind != c[5]) return "kind " + kind;
            if (c[11].Length > 0 && (type.BaseType == null || Spell(type.BaseType) != c[11])) return "base " + (type.BaseType == null ? "none" : Spell(type.BaseType));
            if (c[12].Length > 0)
            {
                var implemented = new HashSet<string>(type.GetInterfaces().Select(Spell));
                foreach (string name in c[12].Split('~'))
                    if (!implemented.Contains(name)) return "does not implement " + name;
            }
            return null;
        }

        static string CheckField(Type type, string[] c)
        {
            FieldInfo field = type.GetField(c[4], Declared);
            if (field == null) return "no field " + c[4];
            if (c[5].Length > 0 && Spell(field.FieldType) != c[5]) return "field type " + Spell(field.FieldType);
            if (c[6].Length > 0 && Flag(field.IsStatic) != c[6]) return "static " + Flag(field.IsStatic);
            if (c[7].Length > 0 && Flag(field.IsInitOnly) != c[7]) return "readonly " + Flag(field.IsInitOnly);
            if (c[9].Length > 0)
            {
                object value = field.IsLiteral ? field.GetRawConstantValue() : null;
                if (value == null || Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) != c[9]) return "value " + value;
            }
            if (c[10].Length > 0 && Visibility(field) != c[10]) return "visibility " + Visibility(field);
            return null;
        }

        static string CheckMethod(Type type, string[] c)
        {
            MethodBase method = Members(type, c[4]).FirstOrDefault(m => Parameters(m) == c[8]);
            if (method == null) return "no method " + c[4] + "(" + c[8] + ")";
            MethodInfo info = method as MethodInfo;
            if (c[5].Length > 0 && (info == null ? "System.Void" : Spell(info.ReturnType)) != c[5]) return "returns " + (info == null ? "System.Void" : Spell(info.ReturnType));
            if (c[6].Length > 0 && Flag(method.IsStatic) != c[6]) return "static " + Flag(method.IsStatic);
            int arity = method.IsGenericMethodDefinition ? method.GetGenericArguments().Length : 0;
            if (c[7].Length > 0 && arity.ToString() != c[7]) return "generic arity " + arity;
            if (c[1] == "P" && c[9].Length > 0 && string.Join(",", method.GetParameters().Select(p => p.Name)) != c[9]) return "parameter names " + string.Join(",", method.GetParameters().Select(p => p.Name));
            if (c[10].Length > 0 && Visibility(method) != c[10]) return "visibility " + Visibility(method);
            if (c[11].Length > 0 && string.Join(",", method.GetParameters().Select(Modifier)) != c[11]) return "parameter modifiers";
            if (c[12].Length > 0)
            {
                string constraints = string.Join(",", method.GetGenericArguments().Select((g, i) => i + ":" + string.Join(";", g.GetGenericParameterConstraints().Select(Spell))));
                if (constraints != c[12]) return "constraints " + constraints;
            }
            return null;
        }

        static IEnumerable<MethodBase> Members(Type type, string name)
        {
            if (name == ".ctor") return type.GetConstructors(Declared & ~BindingFlags.Static);
            return type.GetMethods(Declared).Where(m => m.Name == name);
        }

        static string Parameters(MethodBase method) { return string.Join("~", method.GetParameters().Select(p => Spell(p.ParameterType))); }

        static string Modifier(ParameterInfo p)
        {
            if (!p.ParameterType.IsByRef) return "None";
            return p.IsOut ? "Out" : p.IsIn ? "In" : "Ref";
        }

        static string Flag(bool value) { return value ? "1" : "0"; }

        static string Visibility(FieldInfo f) { return f.IsPublic ? "Public" : f.IsPrivate ? "Private" : f.IsFamily ? "Protected" : f.IsAssembly ? "Internal" : "ProtectedInternal"; }

        static string Visibility(MethodBase m) { return m.IsPublic ? "Public" : m.IsPrivate ? "Private" : m.IsFamily ? "Protected" : m.IsAssembly ? "Internal" : "ProtectedInternal"; }

        /// <summary>ApiInventory's spelling: namespace-qualified, nested types with '+', generic arity with a backtick and
        /// arguments in &lt;&gt; joined with ';', arrays [], !N a type's generic parameter and !!N a method's.</summary>
        internal static string Spell(Type type)
        {
            if (type.IsByRef) return Spell(type.GetElementType());
            if (type.IsArray) return Spell(type.GetElementType()) + "[]";
            if (type.IsGenericParameter) return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return Spell(type.GetGenericTypeDefinition()) + "<" + string.Join(";", type.GetGenericArguments().Select(Spell)) + ">";
            if (type.IsNested) return Spell(type.DeclaringType) + "+" + type.Name;
            return string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name;
        }
    }
}
