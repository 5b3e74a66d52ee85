/*
 * Defines a three-value local policy state enum (Enabled, Disabled, Unknown) and an interface
 * whose cancellable GetStateAsync reports one of them.
 */
namespace PririDex.Infrastructure.LlmSetup;

public enum ClaudeDesktopLocalMcpPolicyState
{
   Enabled,
   Disabled,
   Unknown
}

public interface IClaudeDesktopPolicyReader
{
   Task<ClaudeDesktopLocalMcpPolicyState> GetStateAsync( CancellationToken cancellationToken = default );
}
