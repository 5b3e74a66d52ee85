namespace PririDex.SharedComponents.HelpFunctions
{
    /// <summary>
    /// The terminal outcome of one SwitchUserHelper.ExecuteSwitchUserAsync call.
    /// </summary>
    public enum SwitchUserOutcome
    {
        /// <summary>No profile card, data model or basic object: nothing was done.</summary>
        SkippedNoCard,
        /// <summary>The command is disabled (account offline or no personnel group).</summary>
        NotEnabled,
        /// <summary>A switch for the same provider is already running.</summary>
        SkippedBusy,
        /// <summary>The switch request was sent and answered.</summary>
        Completed,
        /// <summary>The switch request failed in transport.</summary>
        TransportFailed
    }
}
