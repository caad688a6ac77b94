namespace GalsaVan.Sim.Msfs;

/// <summary>
/// The SimConnect calls the source needs. Behind an interface so the dispatch and datum logic is
/// testable without a simulator; <see cref="NativeSimConnectApi"/> is the P/Invoke binding.
/// Every call returns the SimConnect HRESULT (negative = failure).
/// </summary>
public interface ISimConnectApi
{
    /// <summary>
    /// appName identifies the client to the sim. eventHandle is signalled whenever a packet is
    /// ready.
    /// </summary>
    int Open(out IntPtr handle, string appName, IntPtr eventHandle);
    int Close(IntPtr handle);

    /// <summary>
    /// packetId is only meaningful when the returned HRESULT is non-negative.
    /// </summary>
    int AddToDataDefinition(IntPtr handle, uint defineId, string datumName, string unitsName, SimDataType type, out uint packetId);
    /// <summary>Remove every datum of a definition. SimConnect has no delete-by-name.</summary>
    int ClearDataDefinition(IntPtr handle, uint defineId);
    int RequestDataOnSimObject(IntPtr handle, uint requestId, uint defineId, uint objectId, SimPeriod period, out uint packetId);

    int SubscribeToSystemEvent(IntPtr handle, uint eventId, string eventName, out uint packetId);
    int RequestSystemState(IntPtr handle, uint requestId, string state, out uint packetId);

    /// <summary>The raw packet, header included, or null when there is nothing to dispatch.</summary>
    byte[]? GetNextDispatch(IntPtr handle);
}

/// <summary>SIMCONNECT_DATATYPE.</summary>
public enum SimDataType : uint
{
    Invalid = 0,
    Int32 = 1,
    Int64 = 2,
    Float32 = 3,
    Float64 = 4,
    String8 = 5,
    String32 = 6,
    String64 = 7,
    String128 = 8,
    String256 = 9,
    String260 = 10,
}

/// <summary>SIMCONNECT_PERIOD.</summary>
public enum SimPeriod : uint
{
    Never = 0,
    Once = 1,
    VisualFrame = 2,
    SimFrame = 3,
    Second = 4,
}
