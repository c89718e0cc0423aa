/*
 * Contract for starting a process from an approved adapter configuration under an identity,
 * directory, arguments and password, returning a tracked BoundaryExecution.
 */
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using static CalbeNix.Node.WindowsExecutionBoundary;

namespace CalbeNix.Node;

public interface IExecutionBoundary
{
    Task<BoundaryExecution> StartAsync(
        ApprovedAdapterConfig config, ExecutionIdentity identity, string workingDirectory,
        IReadOnlyList<string> argumentList, ReadOnlyMemory<char> password, CancellationToken cancellationToken = default);
}
