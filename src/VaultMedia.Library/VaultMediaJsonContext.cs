namespace VaultMedia.Library
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VaultMedia.Library.MediaPreview))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VaultMedia.Library.PlaybackPreferences))]
    internal partial class VaultMediaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
