namespace DefinitelyNotCheats
{
    // Where an action runs: on the host, or only on the requester's own PC.
    internal enum Scope
    {
        /// <summary>
        /// Runs on the host for any requester the access check allows.
        /// </summary>
        Host,
        /// <summary>
        /// GateRun on the host refuses a client's Local action even when that client is allowed.
        /// </summary>
        Local,
    }
}
