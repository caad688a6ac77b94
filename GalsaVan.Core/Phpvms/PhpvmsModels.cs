/*
 * Defines PIREP codes as constants: PirepState holds integer states from 0 to 7, and PirepStatus
 * holds short string codes for each named phase.
 */
namespace GalsaVan.Core.Phpvms;

public static class PirepState
{
    public const int InProgress = 0;
    public const int Pending = 1;
    public const int Accepted = 2;
    public const int Cancelled = 3;
    public const int Deleted = 4;
    public const int Draft = 5;
    public const int Rejected = 6;
    public const int Paused = 7;
}

/// <summary>
/// Taxi and TaxiIn share the value "TXI", so comparing a status string cannot tell them apart.
/// </summary>
public static class PirepStatus
{
    public const string Initiated = "INI";
    public const string Boarding = "BST";
    public const string Pushback = "PBT";
    public const string Taxi = "TXI";
    public const string Takeoff = "TOF";
    public const string InitialClimb = "ICL";
    public const string Enroute = "ENR";
    public const string Approach = "APR";
    public const string Final = "FIN";
    public const string Landed = "LAN";
    public const string TaxiIn = "TXI";
    public const string OnBlock = "ONB";
    public const string Arrived = "ARR";
    public const string Paused = "PSD";
    public const string Diverted = "DV";
}
