/*
 * Binds ISimConnectApi to the native SimConnect.dll through P/Invoke. The wrappers fill the native
 * parameters the interface leaves out with zeros or the Unused constant. Each request wrapper
 * passes its HRESULT through After, which reads the packet id SimConnect gave that request.
 * MsfsSimSource stores those ids so it can match a later SimException to the datum, event or
 * request that caused it. GetNextDispatch copies each native packet into a managed array for
 * Dispatch.Parse.
 */
using System.Runtime.InteropServices;

namespace GalsaVan.Sim.Msfs;

/// <summary>
/// The real SimConnect.dll. Almost every call returns an HRESULT: negative is failure.
/// Requests also return a packet number, assigned by SimConnect; that number shows up again in
/// any exception SimConnect sends about the request.
/// </summary>
public sealed class NativeSimConnectApi : ISimConnectApi
{
    private const string Dll = "SimConnect.dll";
    /// <summary>The user's aircraft.</summary>
    public const uint ObjectIdUser = 0;
    /// <summary>
    /// Passed as the datum id of every AddToDataDefinition call, so datums are not given individual
    /// ids.
    /// </summary>
    private const uint Unused = 0xFFFFFFFF;

    /// <summary>
    /// CharSet.Ansi marshals the strings as narrow characters. ExactSpelling makes the runtime bind
    /// only to the exact export name, with no A or W suffix probing.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int SimConnect_Open(out IntPtr phSimConnect, string szName, IntPtr hWnd,
                                              uint userEventWin32, IntPtr hEventHandle, uint configIndex);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern int SimConnect_Close(IntPtr hSimConnect);

    [DllImport(Dll, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int SimConnect_AddToDataDefinition(IntPtr hSimConnect, uint defineId,
                                                             string datumName, string unitsName,
                                                             uint datumType, float epsilon, uint datumId);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern int SimConnect_ClearDataDefinition(IntPtr hSimConnect, uint defineId);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern int SimConnect_RequestDataOnSimObject(IntPtr hSimConnect, uint requestId, uint defineId,
                                                                uint objectId, uint period, uint flags,
                                                                uint origin, uint interval, uint limit);

    [DllImport(Dll, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int SimConnect_SubscribeToSystemEvent(IntPtr hSimConnect, uint eventId, string systemEventName);

    [DllImport(Dll, CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int SimConnect_RequestSystemState(IntPtr hSimConnect, uint requestId, string szState);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern int SimConnect_GetNextDispatch(IntPtr hSimConnect, out IntPtr ppData, out uint pcbData);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern int SimConnect_GetLastSentPacketID(IntPtr hSimConnect, out uint pdwError);

    /// <summary>
    /// No window handle or user message is passed, so the only wake-up signal is eventHandle, the
    /// event MsfsSimSource waits on in its pump loop.
    /// </summary>
    public int Open(out IntPtr handle, string appName, IntPtr eventHandle)
        => SimConnect_Open(out handle, appName, IntPtr.Zero, 0, eventHandle, 0);

    public int Close(IntPtr handle) => SimConnect_Close(handle);

    /// <summary>
    /// Epsilon 0 passes the value through without a change threshold.
    /// </summary>
    public int AddToDataDefinition(IntPtr h, uint defineId, string datumName, string unitsName,
                                   SimDataType type, out uint packetId)
        => After(h, SimConnect_AddToDataDefinition(h, defineId, datumName, unitsName, (uint)type, 0, Unused), out packetId);

    public int ClearDataDefinition(IntPtr h, uint defineId) => SimConnect_ClearDataDefinition(h, defineId);

    /// <summary>
    /// The period enum is passed as its numeric value; flags, origin, interval and limit are all
    /// zero.
    /// </summary>
    public int RequestDataOnSimObject(IntPtr h, uint requestId, uint defineId, uint objectId, SimPeriod period, out uint packetId)
        => After(h, SimConnect_RequestDataOnSimObject(h, requestId, defineId, objectId, (uint)period, 0, 0, 0, 0), out packetId);

    public int SubscribeToSystemEvent(IntPtr h, uint eventId, string eventName, out uint packetId)
        => After(h, SimConnect_SubscribeToSystemEvent(h, eventId, eventName), out packetId);

    public int RequestSystemState(IntPtr h, uint requestId, string state, out uint packetId)
        => After(h, SimConnect_RequestSystemState(h, requestId, state), out packetId);

    /// <summary>Immediately after a successful request SimConnect holds the packet id of that request.</summary>
    private static int After(IntPtr h, int hr, out uint packetId)
    {
        // Starts at 0 so a failed request still sets the out value; callers record ids only when
        // the result is non-negative.
        packetId = 0;
        // This has to run straight after the request, because the call reads whatever packet this
        // handle sent last.
        if (hr >= 0)
            SimConnect_GetLastSentPacketID(h, out packetId);
        return hr;
    }

    public byte[]? GetNextDispatch(IntPtr h)
    {
        // A failed call, a null pointer or a zero length all return null, which ends the caller's
        // dispatch loop.
        if (SimConnect_GetNextDispatch(h, out IntPtr p, out uint n) < 0 || p == IntPtr.Zero || n == 0)
            return null;
        // The packet is copied into a managed array so the caller can keep and parse the bytes
        // without holding on to the native pointer.
        var bytes = new byte[n];
        Marshal.Copy(p, bytes, 0, (int)n);
        return bytes;
    }
}
