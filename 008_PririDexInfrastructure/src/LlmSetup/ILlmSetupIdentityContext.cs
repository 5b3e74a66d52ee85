/*
 * Exposes a server Uri and an optional integer user id.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmSetupIdentityContext
{
   Uri ServerUrl { get; }
   int? UserId { get; }
}
