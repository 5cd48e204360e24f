/*
 * Turns a failed HTTP response into one message for the user. Server errors (5xx) get a fixed text
 * and the body is never read. For other statuses, the top-level message and errors values of a
 * JSON body are walked by Collect, which gathers strings, swaps a few known English validation
 * texts for Portuguese ones, and skips metadata fields. Up to five distinct messages are joined by
 * newlines and cut to 1200 characters. If none are found, a fixed text chosen by status code is
 * returned.
 */
using System.Net;
using System.Text.Json;

namespace Garvibex.Converter.Core.Api;

public static class BackendErrorMessage
{
    public static string Parse(HttpStatusCode status, string payload)
    {
        if ((int)status >= 500) return "Não foi possível concluir a solicitação no servidor. Tente novamente. Se persistir, informe o suporte.";
        var messages = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("message", out var main)) Collect(main, messages);
                if (root.TryGetProperty("errors", out var details)) Collect(details, messages);
            }
        }
        catch (JsonException) { }
        // A body that is not valid JSON only raises JsonException and leaves the list empty, so
        // the status text is used. Distinct keeps first occurrences in order, so three messages
        // with two equal give two lines.
        var clean = string.Join(Environment.NewLine, messages.Distinct().Take(5));
        // The cut is by character count, so a 1300-character result comes back as its first 1200.
        if (clean.Length > 0) return clean.Length > 1200 ? clean[..1200] : clean;
        return status switch
        {
            HttpStatusCode.Unauthorized => "Sua sessão expirou ou o acesso não foi autorizado. Entre novamente.",
            HttpStatusCode.Forbidden => "Sua conta não tem permissão para esta operação.",
            HttpStatusCode.NotFound => "A informação solicitada não foi encontrada.",
            _ => "Não foi possível concluir a solicitação. Confira os dados informados."
        };
    }

    /// <summary>
    /// Strings are added and arrays recurse per item. Numbers, booleans and null add nothing. For
    /// an object, a message or errorMessage property is followed alone; otherwise its string and
    /// array properties are followed, except the listed metadata names, matched ignoring case.
    /// </summary>
    private static void Collect(JsonElement value, List<string> messages)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString() ?? "";
            text = text switch
            {
                "Password must be at least 6 characters" => "A senha deve ter pelo menos 6 caracteres.",
                "Password is required" => "Informe sua senha.",
                "Email is required" => "Informe seu e-mail.",
                "Invalid email format" => "Informe um e-mail válido.",
                _ => text
            };
            if (!string.IsNullOrWhiteSpace(text)) messages.Add(text);
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Collect(item, messages);
            return;
        }
        if (value.ValueKind != JsonValueKind.Object) return;
        // Because the out variable is shared, message wins when both message and errorMessage
        // exist.
        if (value.TryGetProperty("message", out var nested) || value.TryGetProperty("errorMessage", out nested))
        {
            Collect(nested, messages);
            return;
        }
        foreach (var property in value.EnumerateObject())
        {
            if (!new[] { "attemptedValue", "propertyName", "field", "errorCode", "traceId", "dadosEmpresa" }.Contains(property.Name, StringComparer.OrdinalIgnoreCase)
                && property.Value.ValueKind is JsonValueKind.Array or JsonValueKind.String)
                Collect(property.Value, messages);
        }
    }
}
