/*
 * Keeps short-lived mappings from a key to a file path and name, each handed out at most once and
 * valid for five minutes from Put. One lock guards every access. Put purges expired entries first
 * and holds the count at MaxEntries by evicting the entry nearest expiry.
 */
using System.Diagnostics.CodeAnalysis;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Holds transient downloaded-document paths for an opaque, single-use browser token.
/// </summary>
internal sealed class OriginalDocumentHandoffCache(TimeProvider clock)
{
   internal const int MaxEntries = 1000;
   internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
   private readonly TimeProvider clock = clock;
   private readonly object gate = new();
   private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

   internal int Count
   {
      get
      {
         lock (gate)
            return entries.Count;
      }
   }
   internal void Put(string key, string path, string fileName)
   {
      DateTimeOffset now = clock.GetUtcNow();
      lock (gate)
      {
         PurgeExpired(now);
         // Replacing an existing key never evicts; with 1000 live entries a new key removes the
         // earliest-expiring entry, which is the oldest Put.
         if (!entries.ContainsKey(key) && entries.Count >= MaxEntries)
            entries.Remove(entries.MinBy(static pair => pair.Value.ExpiresAt).Key);
         // Putting an existing key replaces its handoff and restarts its five-minute lifetime.
         entries[key] = new Entry(new Handoff(path, fileName), now + Lifetime);
      }
   }

   internal bool TryTake(string key, [NotNullWhen(true)] out Handoff? handoff)
   {
      lock (gate)
      {
         // The entry is removed even when expired, and one whose expiry equals the current time is
         // refused.
         if (entries.Remove(key, out Entry? entry) && entry.ExpiresAt > clock.GetUtcNow())
         {
            handoff = entry.Handoff;
            return true;
         }
      }
      handoff = null;
      return false;
   }

   private void PurgeExpired(DateTimeOffset now)
   {
      // Keys are collected into a list first because removing from the dictionary while
      // enumerating it would throw.
      foreach (string key in entries.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToList())
         entries.Remove(key);
   }

   internal sealed record Handoff(string Path, string FileName);
   private sealed record Entry(Handoff Handoff, DateTimeOffset ExpiresAt);
}
