using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

// In the enclosing namespace of the collector, where TackTimeRow finds it without a using.
namespace Garretor.Dispenser.TackTimes
{
    public static class JsonExtensions
    {
        public static string ToJson<T>(this T value) where T : class
        {
            return JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) });
        }
    }
}
