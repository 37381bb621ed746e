/*
 * Handles YAML conversion of configuration payloads. It also reflects over settings objects to
 * produce descriptors and to find NaN or infinite numbers. A commit helper writes files through
 * temporary copies and rolls them back on failure. The service parses requests with
 * DeserializePayload. Describe walks the current and default objects side by side. Execute wraps a
 * module's assign, persist and publish steps so that any failure restores the earlier file
 * contents and state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Branomex.Shared.ConfigurationUi
{
    /// <summary>
    /// Payloads are plain YAML with property names as they are, so the same text can be written to
    /// a module's YAML files and read back by a default deserializer.
    /// </summary>
    public static class ModuleConfigProtocolV1
    {
        /// <summary>
        /// A new serializer is built on every call, so nothing is cached between payloads.
        /// </summary>
        public static string SerializePayload(object payload) => new SerializerBuilder().Build().Serialize(payload);

        public static T DeserializePayload<T>(string yaml)
        {
            T payload;
            try
            {
                // Null input is treated as empty text. For an empty document the deserializer
                // yields null, which is rejected below instead of being returned.
                payload = new DeserializerBuilder().Build().Deserialize<T>(yaml ?? string.Empty);
            }
            catch (YamlException exception)
            {
                // Parse errors become InvalidDataException, so callers only have to catch one
                // type. The message comes from the inner exception when there is one.
                throw new InvalidDataException("The YAML is malformed: " + (exception.InnerException ?? exception).Message);
            }

            if (payload == null)
                throw new InvalidDataException("The document is empty.");
            return payload;
        }
    }

    public static class ConfigurationFields
    {
        /// <summary>
        /// One descriptor per leaf setting, with its dotted path as StableId. SchemaVersion at the
        /// root is not a setting and is left out.
        /// </summary>
        public static List<ConfigurationDescriptor> Describe(object current, object defaults, string scope)
        {
            var descriptors = new List<ConfigurationDescriptor>();
            Walk(current, defaults, string.Empty, scope, descriptors);
            return descriptors;
        }

        /// <summary>
        /// Recursively checks every float and double inside a value. Collections are checked item
        /// by item, and other objects through their public read-write properties. Example: an
        /// object whose list property holds 1.5 and NaN returns true, while null returns false.
        /// </summary>
        public static bool HasNonFinite(object value)
        {
            if (value == null) return false;
            if (value is float f) return float.IsNaN(f) || float.IsInfinity(f);
            if (value is double d) return double.IsNaN(d) || double.IsInfinity(d);
            Type type = value.GetType();
            // Strings are stopped here because they are also IEnumerable and would otherwise be
            // walked character by character.
            if (type.IsPrimitive || type.IsEnum || value is string) return false;
            if (value is IEnumerable items) return items.Cast<object>().Any(HasNonFinite);
            return Settings(type).Any(property => HasNonFinite(property.GetValue(value)));
        }

        /// <summary>
        /// Only public instance properties with both a getter and a setter and no index parameters
        /// count as settings, so get-only computed properties and indexers are skipped.
        /// </summary>
        private static IEnumerable<PropertyInfo> Settings(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        /// <summary>
        /// Depth-first over current, reading the same property from defaults at each level. A
        /// property with no scalar kind is treated as a nested object and walked with its id as the
        /// new prefix. Example: root property A holding an object with a bool B gives one Toggle
        /// descriptor with id "A.B", Group "A" and Label "B".
        /// </summary>
        private static void Walk(object current, object defaults, string path, string scope, List<ConfigurationDescriptor> descriptors)
        {
            // A null nested object adds no descriptors, even if its default object has values.
            if (current == null) return;
            foreach (PropertyInfo property in Settings(current.GetType()))
            {
                // Only SchemaVersion at the root is skipped; a nested property with that name is
                // still described.
                if (path.Length == 0 && property.Name == "SchemaVersion") continue;
                string id = path.Length == 0 ? property.Name : path + "." + property.Name;
                object value = property.GetValue(current);
                // defaults must be the same type as current for GetValue to succeed. A null
                // defaults leaves DefaultYaml empty here and passes null further down.
                object defaultValue = defaults == null ? null : property.GetValue(defaults);
                string kind = KindOf(property.PropertyType);
                if (kind == null)
                {
                    Walk(value, defaultValue, id, scope, descriptors);
                    continue;
                }

                descriptors.Add(new ConfigurationDescriptor
                {
                    StableId = id,
                    Scope = scope,
                    Group = id.Split('.')[0],
                    Label = property.Name,
                    Help = string.Empty,
                    ValueYaml = Scalar(value),
                    DefaultYaml = Scalar(defaultValue),
                    Kind = kind,
                    AllowedValues = property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType).ToList() : null
                });
            }
        }

        /// <summary>
        /// Maps a property type to a UI kind, where null means "walk into it". Enum is tested
        /// before the primitive check, and any other type, including collections and nullable
        /// values, is walked as a nested object.
        /// </summary>
        private static string KindOf(Type type)
        {
            if (type == typeof(bool)) return "Toggle";
            if (type.IsEnum) return "Enum";
            if (type == typeof(string)) return "Text";
            if (type.IsPrimitive || type == typeof(decimal)) return "Number";
            return null;
        }

        /// <summary>
        /// Bools become lowercase true/false. Numbers and enums go through IFormattable with
        /// invariant culture, so 1.5 is always "1.5" whatever the locale. Null becomes empty text.
        /// </summary>
        private static string Scalar(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public static class AtomicModuleCommit
    {
        /// <summary>
        /// Writes the YAML through a temporary file, then assigns, persists and publishes. On any
        /// failure both files get their baseline text back (an empty baseline means no file), the
        /// restore step runs, and the failure is rethrown. A failing restore is reported to
        /// restoreFailure.
        /// </summary>
        public static void Execute(string yamlPath, string yamlText, string cfgPath, Action assign, Action persist, Action publish,
            Action restore, Action<Exception> restoreFailure, string yamlBaseline, string cfgBaseline)
        {
            try
            {
                // The YAML is replaced before assign runs, so a throw from assign or any later
                // step is undone from the baselines.
                WriteReplacing(yamlPath, yamlText);
                assign();
                persist();
                publish();
            }
            catch
            {
                // Both files and the caller's restore step are attempted even if one of them
                // fails. A restore failure goes to restoreFailure instead of replacing the
                // original exception.
                try
                {
                    RestoreAll(new Action[]
                    {
                        () => Restore(yamlPath, yamlBaseline),
                        () => Restore(cfgPath, cfgBaseline),
                        restore
                    });
                }
                catch (Exception restoreException)
                {
                    restoreFailure(restoreException);
                }

                // A bare throw rethrows the original failure with its stack intact.
                throw;
            }
        }

        /// <summary>
        /// Runs every step even when an earlier one throws, then throws if any failed.
        /// </summary>
        public static void RestoreAll(IEnumerable<Action> steps)
        {
            // Example: if only the YAML restore throws, that exception is rethrown on its own. If
            // two steps throw, both are wrapped in one AggregateException. If none throw, nothing
            // happens.
            var failures = new List<Exception>();
            foreach (Action step in steps)
            {
                try { step(); }
                catch (Exception exception) { failures.Add(exception); }
            }

            if (failures.Count == 1) throw failures[0];
            if (failures.Count > 1) throw new AggregateException(failures);
        }

        private static void Restore(string path, string baseline)
        {
            // A null or empty baseline means the file did not exist before, so the file is deleted
            // rather than written as empty text.
            if (string.IsNullOrEmpty(baseline))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            WriteReplacing(path, baseline);
        }

        private static void WriteReplacing(string path, string text)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            // The full text is written to the .tmp file beside the target first and then renamed
            // over it with overwrite, so the target never holds a partly written file.
            File.Move(temporary, path, true);
        }
    }
}
