using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Changes;

public static class ChangeJson
{
    /// <summary>
    /// Enums are written as member names, so renaming a member breaks reading saved data. Relaxed
    /// escaping keeps Korean text unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };
}
