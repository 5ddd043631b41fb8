/*
 * Declares an async contract to refresh rig context and fetch operator approvals, plus decision
 * states.
 */
namespace Pins.AI.Runtime;

public interface IOperatorAuthority
{
    Task<RigContext> RefreshAsync(string rigId, string chatId, CancellationToken ct);
    Task<OperatorApproval> GetApprovalAsync(string requestId, CancellationToken ct);
}

public enum OperatorDecision { Pending, Denied, Approved }
