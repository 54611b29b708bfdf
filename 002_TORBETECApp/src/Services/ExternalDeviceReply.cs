/*
 * Holds the engine's device-query answer, mapping snake_case JSON fields to backend availability,
 * backend version and the device list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Services;

public sealed record ExternalDeviceReply(
    [property: JsonPropertyName("backend_available")] bool BackendAvailable,
    [property: JsonPropertyName("backend_version")] string BackendVersion,
    [property: JsonPropertyName("devices")] InferenceDevice[] Devices);
