using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// The PIREP shape we actually use.
/// </summary>
public sealed record PirepInfo(string Id, int State, string Status);
