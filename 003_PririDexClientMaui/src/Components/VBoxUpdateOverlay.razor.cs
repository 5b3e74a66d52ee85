/*
 * Enumerates update phase values from Preparing through HandingOver, plus a Failed value.
 */
namespace PririDex.ClientMaui.Components;

public enum UpdatePhase
{
    Preparing,
    Downloading,
    Verifying,
    Installing,
    HandingOver,
    Failed
}
