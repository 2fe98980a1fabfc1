namespace DefinitelyNotCheats
{
    // Where this client's DNC use stands with the HOST. The host's DNC also refuses anything a client without
    // permission sends; this is the client's own side of the lock.
    internal enum ClientAccess
    {
        Offline,      // not in a lobby
        Host,         // this client is the host: it IS the reference, nothing to do
        /// <summary>
        /// This counts as locked: nothing is sent until the answer comes.
        /// </summary>
        Asking,       // in a lobby, the host hasn't said yes or no yet (after joining, before the answer)
        Allowed,      // the host said yes: DNC works as usual
        Denied,       // the host said no: Settings only; nothing sent to anyone
        NoHostDnc,    // no sign of the host's DNC after a while: DNC is locked, there's no one to ask.
        OldHostDnc,   // the host has DNC but never answered the question: an older build without the access lock.
    }
}
