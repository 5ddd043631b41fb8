/*
 * Two immutable records: a rig's observed state for one chat, and a proposed tool call tied to a
 * rig and chat with an expiry time.
 */
using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

/// <summary>
/// StateRevision and the other three maps are optional and default to null.
/// </summary>
public sealed record RigContext(string RigId,string ChatId,bool SequenceRunning,DateTimeOffset ObservedAt,IReadOnlyDictionary<int,(double Minimum,double Maximum)> SwitchRanges,IReadOnlyDictionary<int,double>? SwitchSteps=null,string? StateRevision=null,IReadOnlyDictionary<string,string>? DeviceIds=null,IReadOnlyDictionary<int,SwitchCapability>? SwitchCapabilities=null);
public sealed record ToolPreview(string RequestId,string Tool,JsonObject Arguments,string RigId,string ChatId,DateTimeOffset Expires);
