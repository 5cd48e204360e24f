/*
 * Turns a value read from the source into a JsonElement, wrapping values that plain JSON cannot
 * hold in tagged objects.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Garvibex.Converter.Core.Sources;

public static class SourceValue
{
    public static JsonElement Encode(object? value)
    {
        // Strings containing a NUL character become an object holding the UTF-8 bytes as base64.
        if (value is string text && text.Contains('\0'))
            return JsonSerializer.SerializeToElement(new Dictionary<string, string>
            {
                ["$firebirdType"] = "string-with-nul",
                ["encoding"] = "utf-8-base64",
                ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
            });
        // NaN and infinities are not valid JSON numbers, so they are written as invariant-culture
        // text, e.g. "NaN" or "-Infinity".
        if (value is double d && !double.IsFinite(d))
            return JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["$firebirdType"] = "double", ["value"] = d.ToString(CultureInfo.InvariantCulture) });
        if (value is float f && !float.IsFinite(f))
            return JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["$firebirdType"] = "float", ["value"] = f.ToString(CultureInfo.InvariantCulture) });
        // Serialization uses the runtime type; null becomes JSON null.
        return JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(object));
    }
}
