/*
 * Rules for saving and restoring a planning window's position. Each view and slot maps to a stable
 * hashed file name, and placement state round-trips through JSON. Restored bounds are accepted
 * only if they are large enough and a caller-supplied check judges them visible. Otherwise
 * GetVisibleDefault gives a DPI-scaled rectangle centred in the work area. No method touches files
 * or the screen; callers pass in the text, the visibility test and the work area.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>Immutable normal-window rectangle in device pixels using top-left coordinates.</summary>
public readonly record struct PlanningWindowBounds(int X, int Y, int Width, int Height);

/// <summary>
/// Persisted normal bounds and maximized state. Bounds always describe the
/// non-maximized window, so maximize and unmaximize can use the same logical
/// position before and after an application restart.
/// </summary>
public sealed record PlanningWindowPlacementState(int X, int Y, int Width, int Height, bool IsMaximized);

/// <summary>Pure placement rules for a planning-view window host.</summary>
public static class PlanningWindowPlacementPolicy
{
    private const int MinimumWidth = 320;
    private const int MinimumHeight = 240;

    public static string GetPlacementFileName(string viewName, int slotIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(viewName);
        ArgumentOutOfRangeException.ThrowIfNegative(slotIndex);

        // The newline keeps view and slot apart in the hashed text. Only the first 16 hex
        // characters of the SHA-256 digest are kept, so the name stays short and carries no
        // characters from the view name.
        var identity = $"{viewName}\n{slotIndex}";
        var identityHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..16];
        return $"planning-window-v2-{identityHash}.json";
    }

    /// <summary>
    /// Matches any planning-window-*.json name without the v2 prefix, ignoring case, so names from
    /// GetPlacementFileName never count as legacy.
    /// </summary>
    public static bool IsLegacyPlacementFileName(string fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName)
            && fileName.StartsWith("planning-window-", StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && !fileName.StartsWith("planning-window-v2-", StringComparison.OrdinalIgnoreCase);
    }

    public static string Serialize(PlanningWindowPlacementState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return JsonSerializer.Serialize(state);
    }

    public static bool TryDeserialize(
        string json,
        out PlanningWindowPlacementState? state)
    {
        state = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            state = JsonSerializer.Deserialize<PlanningWindowPlacementState>(json);
            // The JSON literal null deserializes to null without throwing, so it is reported as a
            // failure too.
            return state is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool TryGetRestoredBounds(
        PlanningWindowPlacementState? state,
        Func<PlanningWindowBounds, bool> isVisible,
        out PlanningWindowBounds bounds)
    {
        ArgumentNullException.ThrowIfNull(isVisible);

        bounds = default;
        if (state is null || state.Width < MinimumWidth || state.Height < MinimumHeight)
        {
            return false;
        }

        var candidate = new PlanningWindowBounds(state.X, state.Y, state.Width, state.Height);
        if (!isVisible(candidate))
        {
            return false;
        }

        bounds = candidate;
        return true;
    }

    public static PlanningWindowBounds GetVisibleDefault(
        PlanningWindowBounds workArea,
        uint dpi)
    {
        // A dpi of 0 counts as 96, giving scale 1. Example: dpi 144 gives scale 1.5 and a
        // preferred size of 1650 by 1200. On a 1920 by 1080 work area the 90% cap makes that 1650
        // by 972, placed at offsets 135 and 54.
        double scale = (dpi == 0 ? 96u : dpi) / 96.0;
        int width = Math.Min(
            (int)Math.Round(1100.0 * scale),
            (int)Math.Round(workArea.Width * 0.9));
        int height = Math.Min(
            (int)Math.Round(800.0 * scale),
            (int)Math.Round(workArea.Height * 0.9));
        // The minimums win over the 90% cap, so a tiny work area can yield a window larger than
        // the area and a negative centring offset.
        width = Math.Max(MinimumWidth, width);
        height = Math.Max(MinimumHeight, height);

        return new PlanningWindowBounds(
            workArea.X + (workArea.Width - width) / 2,
            workArea.Y + (workArea.Height - height) / 2,
            width,
            height);
    }
}
