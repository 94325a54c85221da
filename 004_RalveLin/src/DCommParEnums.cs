using System;

namespace RalveLin
{
    /// <summary>
    /// What a DCommPar carries: object-dictionary rows, a PDO, a remote request, or special memory
    /// access rows (sent as OD rows).
    /// </summary>
    public enum DCommParType
    {
        OD,
        PDO,
        RTR,
        SMA,
    }

    /// <summary>
    /// Request goes to the bus; Response and Status come back from it.
    /// </summary>
    public enum DCommParMode
    {
        Accept,
        Request,
        Response,
        Status,
    }

    /// <summary>
    /// Not aborted is 0, spelled None, No, NoAbort or NotAborted by the callers. Every abort
    /// reason is a flag of its own; Yes stops a cyclic PDO.
    /// </summary>
    [Flags]
    public enum DCommParAbort
    {
        None = 0,
        No = None,
        NoAbort = None,
        NotAborted = None,
        AbortedByUser = 1,
        AbortedBySDTE = 2,
        Yes = 4,
    }
}
