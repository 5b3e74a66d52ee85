/*
 * Declares a single synchronous Resolve method that returns a string.
 */
using System.Diagnostics.CodeAnalysis;

namespace PririDex.Infrastructure.LlmSetup;

public interface ICodexHomeResolver
{
   string Resolve();
}
