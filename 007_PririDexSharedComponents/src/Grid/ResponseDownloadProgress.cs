/*
 * Carries download progress as an amount received, an optional expected total and a completion
 * flag.
 */
namespace PririDex.SharedComponents.Grid;

public readonly record struct ResponseDownloadProgress(
    long Received,
    long? Expected,
    bool Complete);
