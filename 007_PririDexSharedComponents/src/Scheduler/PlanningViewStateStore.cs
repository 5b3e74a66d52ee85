namespace PririDex.SharedComponents.Scheduler;

using System.Text.Json;
using PririDex.Common.Identity;
using PririDex.Common.Serialization;

/// <summary>The part of a view's planning state kept between sessions.</summary>
public sealed record PlanningViewPersistentState
{
    public bool UseFilter { get; init; }
    public bool OnlySchichtplanerUsers { get; init; }
    /// <summary>The planning view was in its own window when last left.</summary>
    public bool Detached { get; init; }
}

/// <summary>
/// Reads and writes <see cref="PlanningViewPersistentState"/> per view name in the local storage.
/// Failures count as "nothing saved"; a save never throws.
/// </summary>
public static class PlanningViewStateStore
{
    private const string StorageKeyPrefix = "PlanningView_";

    public static async Task<PlanningViewPersistentState?> LoadAsync(IAccountManagement? stateProvider, string viewName)
    {
        if (stateProvider == null || string.IsNullOrWhiteSpace(viewName))
            return null;

        try
        {
            var json = await stateProvider.GetLocalStorage().GetItemAsync<string>(StorageKeyPrefix + viewName);
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<PlanningViewPersistentState>(json, StandardSerializerOptions.GetOptions());
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveAsync(IAccountManagement? stateProvider, string viewName, PlanningViewPersistentState? state)
    {
        if (stateProvider == null || string.IsNullOrWhiteSpace(viewName) || state == null)
            return;

        try
        {
            var json = JsonSerializer.Serialize(state, StandardSerializerOptions.GetOptions());
            await stateProvider.GetLocalStorage().SetItemAsync(StorageKeyPrefix + viewName, json);
        }
        catch
        {
            // ignore local storage failures
        }
    }
}
