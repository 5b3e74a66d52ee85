namespace PririDex.Common.Infrastructure;

/// <summary>Result of selecting a value for a cart row.</summary>
public enum CartValueSelectStatus
{
    /// <summary>The selected value was applied to the row.</summary>
    Applied,

    /// <summary>The row already contained the same value; no state update was needed.</summary>
    Unchanged,

    /// <summary>The user closed the picker without selecting a value.</summary>
    Cancelled,

    /// <summary>The row or value could not be applied.</summary>
    Failed,

    // Names other callers use.
    Success = Applied,
    Canceled = Cancelled,
    NoSelection = Unchanged,
}
