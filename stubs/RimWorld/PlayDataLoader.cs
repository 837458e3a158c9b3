/*
 * Plain stand-in for the game's (RimWorld's) start: what it does when it loads the mods. It loads
 * the mods' assemblies, reads every Defs XML file copied beside the program into the def database
 * (fields by element name, <li> lists, Class="..." for subclasses, other defs by defName), binds
 * the [DefOf] classes, then runs each [StaticConstructorOnStartup] class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public static class PlayDataLoader
    {
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        public static void LoadAllPlayData(params string[] modAssemblyNames)
        {
            foreach (string name in modAssemblyNames)
            {
                try { assemblies.Add(Assembly.Load(name)); }
                catch (Exception ex) { Log.Error($"Could not load assembly {name}: {ex.Message}"); }
            }

            // Defs may name defs from files read later, so those references are set once all are read.
            var crossRefs = new List<Action>();
            // Defs are read file by file, with no ParentName inheritance, Abstract defs or
            // patches, all of which the game applies before parsing.
            string defsDir = Path.Combine(AppContext.BaseDirectory, "Defs");
            foreach (string file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                foreach (XElement node in XDocument.Load(file).Root.Elements())
                {
                    try { GenDefDatabase.AddDef((Def)ParseObject(node, TypeNamed(node.Name.LocalName), crossRefs)); }
                    catch (Exception ex) { Log.Error($"Could not load def {node.Name.LocalName} in {Path.GetFileName(file)}: {ex.Message}"); }
                }
            }
            crossRefs.ForEach(resolve => resolve());

            var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (Type defOf in types.Where(t => t.IsDefined(typeof(DefOf), false)))
                DefOfHelper.BindDefsFor(defOf);
            foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                try { RuntimeHelpers.RunClassConstructor(type.TypeHandle); }
                catch (Exception ex) { Log.Error($"Error in static constructor of {type.Name}: {ex.InnerException ?? ex}"); }
            }
        }

        private static Type TypeNamed(string name) =>
            assemblies.Select(a => a.GetType(name) ?? a.GetType("Verse." + name) ?? a.GetType("RimWorld." + name))
                      .FirstOrDefault(t => t != null)
            ?? throw new InvalidOperationException($"no type named {name}");

        private static object ParseObject(XElement node, Type type, List<Action> crossRefs)
        {
            string className = node.Attribute("Class")?.Value;
            if (className != null) type = TypeNamed(className);
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in node.Elements())
            {
                // An unknown field drops the whole def here, while the game logs the error and
                // goes on with the def's other fields.
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new InvalidOperationException($"{type.Name} has no field {child.Name.LocalName}");
                ParseValue(child, field.FieldType, crossRefs, value => field.SetValue(obj, value));
            }
            return obj;
        }

        /// <summary>
        /// Types that the game reads from text, such as IntVec3, fall through to ParseObject, which
        /// reads only child elements and leaves their values at default.
        /// </summary>
        private static void ParseValue(XElement node, Type type, List<Action> crossRefs, Action<object> set)
        {
            if (typeof(Def).IsAssignableFrom(type))
                crossRefs.Add(() => set(GenDefDatabase.GetDef(type, node.Value.Trim())));
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in node.Elements("li"))
                    ParseValue(li, type.GetGenericArguments()[0], crossRefs, item => list.Add(item));
                set(list);
            }
            else if (type == typeof(string)) set(node.Value);
            else if (type == typeof(Type)) set(TypeNamed(node.Value.Trim()));
            else if (type.IsEnum) set(Enum.Parse(type, node.Value.Trim()));
            else if (type.IsPrimitive) set(Convert.ChangeType(node.Value.Trim(), type, CultureInfo.InvariantCulture));
            else set(ParseObject(node, type, crossRefs));
        }
    }
}
