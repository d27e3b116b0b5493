/*
 * Holds one immutable result: an acceptance flag plus status and notes text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Autodesk.Revit.DB;
using EvleTra;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EvleTra.Telemetry;
/// <summary>
/// Positional record, so equality compares all three values and changed copies need a
/// with-expression.
/// </summary>
internal sealed record TelemetryUploadDispatchResult(bool Accepted, string Status, string Notes);
