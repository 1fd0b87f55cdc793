using System.Text.Json.Serialization;

namespace Lorsabex.Core.Destinations;

[JsonSourceGenerationOptions(
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(DestinationHostInspectionRequest))]
[JsonSerializable(typeof(DestinationHostInspectionReply))]
[JsonSerializable(typeof(DestinationHostHello))]
internal sealed partial class DestinationHostJsonContext : JsonSerializerContext;
