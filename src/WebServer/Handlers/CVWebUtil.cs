/*
 * Converts request text into typed values and uses it to overwrite properties of request objects
 * by name. A JSON converter lets a JSON object bind as a name-value collection.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALLANIX.WebServer.Handlers
{
    public static class CVWebUtil
    {
        // Text to a value of the type, invariant; enums by name or number, any case.
        public static bool TryConvert(string text, Type type, out object value)
        {
            try
            {
                // A conversion failure of any kind becomes a false result with a null value: "12"
                // to int gives 12, while "abc" gives false.
                value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        // Sets each property of the request that a parameter names; a dotted name reaches a nested one.
        public static T ReplaceInputParams<T>(T request, NameValueCollection parameters)
        {
            foreach (string name in parameters.AllKeys)
            {
                object target = request;
                var path = name.Split('.');
                // The walk stops when a segment names no public instance property, matched in any
                // case, or when an intermediate value is null, so unknown or unreachable names are
                // skipped silently. For "taskInfo.task.taskType" it reads taskInfo, then task,
                // then sets taskType.
                for (int i = 0; target != null; i++)
                {
                    var property = target.GetType().GetProperty(path[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property == null) break;
                    if (i < path.Length - 1)
                    {
                        target = property.GetValue(target);
                        continue;
                    }
                    // Text that does not convert leaves the property as it was.
                    if (TryConvert(parameters[name], property.PropertyType, out object value)) property.SetValue(target, value);
                    break;
                }
            }
            return request;
        }
    }

    // Reads a JSON object into a NameValueCollection, such as Pause's { "autoResumeInSec": 60 }.
    public class NameValueCollectionConverter : JsonConverter<NameValueCollection>
    {
        public override NameValueCollection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var collection = new NameValueCollection();
            using var document = JsonDocument.ParseValue(ref reader);
            foreach (var property in document.RootElement.EnumerateObject())
                collection.Add(property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText());
            return collection;
        }

        public override void Write(Utf8JsonWriter writer, NameValueCollection value, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }
}
