using System.Text.Json;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// Decides whether a failed call is retried, dropped or ends the flight.
/// </summary>
public enum ApiErrorKind
{
    /// <summary>Network, timeout, 5xx: safe to retry later.</summary>
    Transient,
    /// <summary>4xx / validation: retrying the same payload will not help.</summary>
    Invalid,
    /// <summary>404: the PIREP is gone (deleted or cancelled on the server). Stop everything.</summary>
    FlightGone,
    /// <summary>401/403: API key problem.</summary>
    Auth
}
