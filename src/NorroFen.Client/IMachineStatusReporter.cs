/*
 * Contract for sending a machine status for one slot and installation, answered by an optional
 * integer.
 */
using System.Net.Http;

namespace NorroFen.Client;

public interface IMachineStatusReporter
{
    Task<int?> ReportStatusAsync(int slot, string installationId, MachineStatus status, CancellationToken cancellationToken = default);
}
