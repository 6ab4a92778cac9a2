// Stand-in for Windows logon auditing, which these machines lack: writes one Security-log event into
// Mono's local event log (set MONO_EVENTLOG_TYPE=local:<folder> as for the service), with the fields
// at the positions that the service's SecurityEventListener reads.
//   csharp -s stubs/security-event.csx 4624|528|540 USER DOMAIN LOGONID WORKSTATION GUID ADDRESS
//   csharp -s stubs/security-event.csx 538 USER DOMAIN LOGONID
// Without arguments it only registers its source, which creates the Security log.
using System.Diagnostics;

string sSource = "Security auditing stand-in";
if (!EventLog.SourceExists(sSource))
{
    EventLog.CreateEventSource(sSource, "Security");
}
if (Args.Length > 0)
{
    int iEventId = int.Parse(Args[0]);
    string[] values = new string[iEventId == 4624 ? 20 : 15];
    for (int i = 0; i < values.Length; i++)
    {
        values[i] = "-";
    }
    // 4624: 5 user, 6 domain, 7 logon id, 11 workstation, 12 logon GUID, 18 address.
    // 528, 540 and 538: 0 user, 1 domain, 2 logon id, 6 workstation, 7 logon GUID, 13 address.
    int[] positions = iEventId == 4624 ? new int[] { 5, 6, 7, 11, 12, 18 } : new int[] { 0, 1, 2, 6, 7, 13 };
    for (int i = 1; i < Args.Length && i <= positions.Length; i++)
    {
        values[positions[i - 1]] = Args[i];
    }
    EventLog.WriteEvent(sSource, new EventInstance(iEventId, 0, EventLogEntryType.SuccessAudit), values);
}
