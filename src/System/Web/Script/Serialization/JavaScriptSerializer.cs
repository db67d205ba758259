/*
 * Parses JSON text with System.Text.Json and turns the whole tree into plain objects. Objects
 * become Dictionary<string, object>, arrays become ArrayList, and values become string, number,
 * bool or null. Deserialize parses once and hands the root to Convert, which recurses through
 * ToObject and ToArray. Because the copy is complete, the JsonDocument can be disposed before the
 * result is returned.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace System.Web.Script.Serialization
{
    // Just enough JSON parsing for what Keyport reads: objects, arrays,
    // strings, numbers, and true/false/null. Not a general-purpose serializer.
    sealed class JavaScriptSerializer
    {
        public int MaxJsonLength { get; set; }

        public T Deserialize<T>(string json)
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                MaxDepth = 64,
            });
            // A JSON null at the root yields null, and a root of the wrong shape, such as an array
            // when a dictionary is asked for, throws from this cast.
            return (T)Convert(doc.RootElement);
        }

        static object Convert(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => ToObject(e),
            JsonValueKind.Array => ToArray(e),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number =>
                e.TryGetInt32(out int i) ? (object)i :
                e.TryGetInt64(out long l) ? (object)l :
                e.TryGetDecimal(out decimal m) ? (object)m :
                (object)e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

        static Dictionary<string, object> ToObject(JsonElement e)
        {
            var d = new Dictionary<string, object>();
            foreach (var p in e.EnumerateObject())
                d[p.Name] = Convert(p.Value);
            return d;
        }

        static System.Collections.ArrayList ToArray(JsonElement e)
        {
            var a = new System.Collections.ArrayList();
            foreach (var x in e.EnumerateArray())
                a.Add(Convert(x));
            return a;
        }
    }
}
