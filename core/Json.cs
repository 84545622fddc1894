using System.Text.Json;

namespace QuanoMex.Core;

public static class Json
{
    /// <summary>
    /// Web defaults (camelCase); a null in a non-nullable member or a missing constructor value is a
    /// JsonException, so a bad feed or settings file never yields half-filled objects.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    public static T Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options) ?? throw new InvalidDataException("The file holds no value.");
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Writes beside the target first, so a crash never leaves the file half written.
    /// </summary>
    public static void AtomicWrite(string path, string text) { var temporary = path + ".tmp"; File.WriteAllText(temporary, text); File.Move(temporary, path, true); }
}
