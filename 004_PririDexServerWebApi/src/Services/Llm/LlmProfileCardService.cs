/*
 * Answers a caller's request to describe a class's "Standard" profile card, filtered by that
 * caller's user groups and live class rights. DescribeAsync resolves the class and checks
 * discoverability and select rights, then loads the card and reads the caller's groups. It builds
 * or reuses a cached response keyed by class, sorted group ids, a rights fingerprint and card
 * version. BuildResponse, MapTab and MapControl sort tabs and controls and drop hidden or
 * unreadable controls, then attach labels and reference classes. Once the cache holds more than
 * its limit, entries with the oldest access stamps are evicted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PririDex.Common.Objects.ProfileCard;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Baut gruppen- und rechtebezogene Beschreibungen der Standard-Profilkarte einer Klasse.
/// </summary>
public sealed class LlmProfileCardService : ILlmProfileCardService
{
	/// <summary>
	/// Name passed to GetProfileCard; only this card of a class is ever described.
	/// </summary>
	private const string StandardCardName = "Standard";
	private const int DefaultCacheEntryLimit = 256;
	private readonly PririDex.Common.Objects.Seltavan.ClassManager _classManager;
	private readonly PririDex.Common.Objects.ProfileCard.PcManager _pcManager;
	private readonly ILlmClassRightsProvider _rightsProvider;
	private readonly ILlmUserGroupReader _groupReader;
	/// <summary>
	/// Shared across all callers; each entry is keyed by every input that can change the filtered
	/// result.
	/// </summary>
	private readonly ConcurrentDictionary<ProfileCardCacheKey, ProfileCardCacheEntry> _cache = new();
	private readonly object _cacheTrimLock = new();
	private readonly int _cacheEntryLimit;
	/// <summary>
	/// Incremented once per real BuildResponse run, so cache hits leave it unchanged; read through
	/// CacheBuildCount.
	/// </summary>
	private int _cacheBuildCount;
	/// <summary>
	/// Increasing stamp given to an entry on each access; trimming evicts the entry with the
	/// smallest stamp first.
	/// </summary>
	private long _cacheAccessSequence;

	/// <summary>
	/// Initialisiert die Abhängigkeiten der Profilkarten-Abfrage.
	/// </summary>
	/// <param name="resources">Zur Laufzeit geladene Metadatenmanager.</param>
	/// <param name="rightsProvider">Providerabstraktion für Klassenrechte.</param>
	/// <param name="groupReader">Providerabstraktion für Benutzergruppen.</param>
	public LlmProfileCardService(
		StaticSeltavanResourcesService resources,
		ILlmClassRightsProvider rightsProvider,
		ILlmUserGroupReader groupReader)
		: this(resources.ClassManager, resources.PcManager, rightsProvider, groupReader, DefaultCacheEntryLimit)
	{
	}

	internal LlmProfileCardService(
		PririDex.Common.Objects.Seltavan.ClassManager classManager,
		PririDex.Common.Objects.ProfileCard.PcManager pcManager,
		ILlmClassRightsProvider rightsProvider,
		ILlmUserGroupReader groupReader,
		int cacheEntryLimit = DefaultCacheEntryLimit)
	{
		// A non-positive limit is rejected here, so trimming always has a positive target size.
		if (cacheEntryLimit <= 0) throw new ArgumentOutOfRangeException(nameof(cacheEntryLimit));
		_classManager = classManager;
		_pcManager = pcManager;
		_rightsProvider = rightsProvider;
		_groupReader = groupReader;
		_cacheEntryLimit = cacheEntryLimit;
	}

	internal int CacheBuildCount => Volatile.Read(ref _cacheBuildCount);
	internal int CacheEntryCount => _cache.Count;

	/// <summary>
	/// Liefert die rechte- und gruppenbereinigte Standard-Profilkarte einer Klasse.
	/// </summary>
	/// <param name="request">Benutzerangegebene Profilkartenanfrage.</param>
	/// <param name="caller">Aufrufkontext, dessen Gruppen und Klassenrechte die Antwort filtern.</param>
	/// <returns>Beschreibung der Profilkarte mit Reitern und Steuerelementen.</returns>
	public async Task<LlmDescribeProfileCardResponse> DescribeAsync(LlmDescribeProfileCardRequest request, LlmCallerContext caller, CancellationToken cancellationToken)
	{
		// An unknown class and a class without select right raise the same 404, so the response
		// does not reveal which case applied.
		var selectedClass = LlmClassSelectorResolver.Resolve(_classManager, request.Class) ?? throw ClassNotFoundOrForbidden();
		// Missing rights produce a 403 rather than an empty rights set.
		var rights = _rightsProvider.GetLiveRights(caller.Token) ?? throw new LlmDiscoveryException(403, "RIGHTS_UNAVAILABLE", "Die Klassenrechte konnten nicht gelesen werden.");
		if (!LlmSchemaService.IsDiscoverableClass(selectedClass) || !ClassRightsAuthorization.HasSelectRight(rights, selectedClass.Id))
			throw ClassNotFoundOrForbidden();

		var card = _pcManager.GetProfileCard(selectedClass.Id, StandardCardName)
			?? throw new LlmDiscoveryException(404, "PROFILE_CARD_NOT_FOUND", "Für die Klasse ist keine STANDARD-Profilkarte vorhanden.");
		var groups = await _groupReader.GetGroupsAsync(caller.UserId, cancellationToken);
		var groupIds = groups.Select(group => group.Id).ToHashSet();
		// Sorting the distinct ids keeps cache keys stable, e.g. groups 7, 3, 3 give the set {3,7}
		// and the key "3,7" in any read order.
		var groupKey = string.Join(",", groupIds.Order());
		var rightsKey = GetRightsCacheKey(rights);
		// The card version is part of the key, so a changed card gets a fresh entry while stale
		// ones age out through trimming.
		var key = new ProfileCardCacheKey(selectedClass.Id, groupKey, rightsKey, card.GetVersion());
		// GetOrAdd may run the factory on several threads but stores one entry;
		// ExecutionAndPublication then makes BuildResponse run at most once for that entry.
		var cached = _cache.GetOrAdd(key, _ => new ProfileCardCacheEntry(new Lazy<LlmDescribeProfileCardResponse>(
			() => BuildResponse(selectedClass, card, groupIds, rights),
			LazyThreadSafetyMode.ExecutionAndPublication)));
		// Touching before trimming makes this entry the newest, and it is also passed as the
		// protected key.
		cached.Touch(Interlocked.Increment(ref _cacheAccessSequence));
		TrimCache(key);
		// A faulted Lazy rethrows the same exception on every read, so the failed entry is removed
		// before rethrowing to let the next call rebuild it.
		try { return cached.Value.Value; }
		catch { RemoveCacheEntry(key, cached); throw; }
	}

	private void TrimCache(ProfileCardCacheKey protectedKey)
	{
		// Cheap unlocked check; only an over-limit cache takes the lock.
		if (_cache.Count <= _cacheEntryLimit) return;
		lock (_cacheTrimLock)
		{
			// Each pass scans the whole cache for the lowest access stamp, skipping the caller's
			// own key.
			while (_cache.Count > _cacheEntryLimit)
			{
				var candidate = default(KeyValuePair<ProfileCardCacheKey, ProfileCardCacheEntry>);
				var found = false;
				foreach (var entry in _cache)
				{
					if (entry.Key == protectedKey) continue;
					if (!found || entry.Value.LastAccessOrder < candidate.Value.LastAccessOrder)
					{
						candidate = entry;
						found = true;
					}
				}
				// Only the protected key is left, so nothing more can be evicted.
				if (!found) break;
				// Removal fails when another thread already removed or replaced this entry;
				// trimming stops rather than loop on stale data.
				if (!RemoveCacheEntry(candidate.Key, candidate.Value))
					return;
			}
		}
	}

	private bool RemoveCacheEntry(ProfileCardCacheKey key, ProfileCardCacheEntry entry)
	{
		// Pair removal deletes the key only while it still maps to this exact entry instance, so a
		// newer entry under the same key survives.
		return ((ICollection<KeyValuePair<ProfileCardCacheKey, ProfileCardCacheEntry>>)_cache).Remove(new KeyValuePair<ProfileCardCacheKey, ProfileCardCacheEntry>(key, entry));
	}

	private LlmDescribeProfileCardResponse BuildResponse(
		PririDex.Common.Objects.Seltavan.Class selectedClass,
		PririDex.Common.Objects.ProfileCard.ProfileCard card,
		HashSet<int> groupIds,
		PririDex.Common.Requests.ClassRightsResponse rights)
	{
		Interlocked.Increment(ref _cacheBuildCount);
		var scoped = card.CloneWithoutGroupNames(groupIds);
		// Tabs are ordered by Order, then case-insensitively by Description, which keeps output
		// deterministic for equal orders.
		var tabs = scoped.TabPages
			.OrderBy(tab => tab.Order)
			.ThenBy(tab => tab.Description, StringComparer.OrdinalIgnoreCase)
			.Select(tab => MapTab(tab, selectedClass, groupIds, rights))
			.ToArray();
		return new LlmDescribeProfileCardResponse(
			selectedClass.Id,
			selectedClass.Name,
			GetDisplayName(selectedClass),
			scoped.ScreenName,
			tabs);
	}

	private LlmProfileCardTabDescription MapTab(
		PririDex.Common.Objects.ProfileCard.PcTabPage tab,
		PririDex.Common.Objects.Seltavan.Class selectedClass,
		HashSet<int> groupIds,
		PririDex.Common.Requests.ClassRightsResponse rights)
	{
		var visibleControls = tab.Controls.Where(control => IsVisible(control, groupIds)).ToArray();
		// Controls of type 1 or 4 with a RefControlId and a caption supply the label for the
		// control they point to; if several point to the same one, the topmost, then leftmost,
		// wins.
		var labels = visibleControls
			.Where(control => control.Type is 1 or 4 && control.RefControlId > 0 && !string.IsNullOrWhiteSpace(control.Caption))
			.GroupBy(control => control.RefControlId)
			.ToDictionary(group => group.Key, group => group.OrderBy(control => control.Top).ThenBy(control => control.Left).Select(control => control.Caption).First());
		// Reading order is top, then left, then Id as a tie-breaker; controls that MapControl
		// rejects are dropped.
		var controls = visibleControls
			.OrderBy(control => control.Top)
			.ThenBy(control => control.Left)
			.ThenBy(control => control.Id)
			.Select(control => MapControl(control, selectedClass, labels, rights))
			.Where(control => control != null)
			.Select(control => control!)
			.ToArray();
		return new LlmProfileCardTabDescription(tab.Description, tab.Order, controls);
	}

	/// <summary>
	/// Only rights entries of the caller's groups count. With none the control is visible;
	/// otherwise the highest Right decides, e.g. rights 0 and 2 show it, only 0 hides it.
	/// </summary>
	private static bool IsVisible(PririDex.Common.Objects.ProfileCard.PcControl control, HashSet<int> groupIds)
	{
		var rights = control.GroupRights.Where(group => groupIds.Contains(group.GroupId)).SelectMany(group => group.ControlRights).ToArray();
		return rights.Length == 0 || rights.Max(right => right.Right) != 0;
	}

	private LlmProfileCardControlDescription? MapControl(
		PririDex.Common.Objects.ProfileCard.PcControl control,
		PririDex.Common.Objects.Seltavan.Class selectedClass,
		IReadOnlyDictionary<int, string> labels,
		PririDex.Common.Requests.ClassRightsResponse rights)
	{
		// Type 32 needs no column. Any other type is omitted when its column cannot be resolved or
		// its owning class is not selectable.
		var resolved = control.Type == 32
			? null
			: LlmColumnMetadataResolver.Resolve(_classManager, selectedClass, control.ColumnName);
		if (control.Type != 32 && (resolved == null || !ClassRightsAuthorization.HasSelectRight(rights, resolved.Value.OwningClass.Id)))
			return null;

		var column = resolved?.Column;
		var label = GetControlLabel(control, column, selectedClass, labels);
		var referenceClass = ResolveReferenceClass(control, column);
		// A reference class the caller may not select is left out, while the control itself stays.
		var reference = referenceClass != null && ClassRightsAuthorization.HasSelectRight(rights, referenceClass.Id)
			? new LlmSchemaClassReference(referenceClass.Id, referenceClass.Name, GetDisplayName(referenceClass))
			: null;
		return new LlmProfileCardControlDescription(
			label,
			column?.Name,
			column?.GetColumnType()?.ToString(),
			GetControlTypeName(control.Type),
			control.Hint,
			control.ProjectionId > 0 ? control.ProjectionId : null,
			reference,
			control.Type == 32 ? ParseTableDataReference(control.Shape) : null);
	}

	private static string GetControlLabel(
		PririDex.Common.Objects.ProfileCard.PcControl control,
		PririDex.Common.Objects.Seltavan.ClassColumn? column,
		PririDex.Common.Objects.Seltavan.Class selectedClass,
		IReadOnlyDictionary<int, string> labels)
	{
		// Label precedence: a type 14 control's own caption, then a caption from a pointing
		// control, then its own caption, then the column display name, else empty.
		if (control.Type == 14 && !string.IsNullOrWhiteSpace(control.Caption))
			return control.Caption;
		if (labels.TryGetValue(control.Id, out var caption)) return caption;
		return string.IsNullOrWhiteSpace(control.Caption) ? column?.GetDisplayName(selectedClass) ?? string.Empty : control.Caption;
	}

	private PririDex.Common.Objects.Seltavan.Class? ResolveReferenceClass(
		PririDex.Common.Objects.ProfileCard.PcControl control,
		PririDex.Common.Objects.Seltavan.ClassColumn? column)
	{
		// For type 24 with a NumberFormat, that value is looked up as a class name instead of
		// using the column reference.
		if (control.Type == 24 && !string.IsNullOrWhiteSpace(control.NumberFormat))
			return _classManager.GetClassByClassName(control.NumberFormat);
		return column == null || column.RefClassId <= 0 ? null : _classManager.GetClass(column.RefClassId);
	}

	private static string GetControlTypeName(int controlType)
	{
		// Unmapped codes fall back to a generated name, e.g. 7 gives "ControlType7".
		return controlType switch
		{
			2 => "TextBox",
			3 => "Lookup",
			5 or 11 or 15 or 16 => "DateTime",
			10 => "Memo",
			13 => "RefToClass",
			14 => "CheckBox",
			17 => "HyperLink",
			23 => "LookupImage",
			24 => "LookupCombo",
			30 => "RichTextMemo",
			32 => "TableData",
			_ => $"ControlType{controlType}",
		};
	}

	private static LlmProfileCardTableDataReference ParseTableDataReference(string shape)
	{
		// Example: "A;B;1;C" yields ("A", "B", true, "C"). "A" yields ("A", "", false, null), and
		// a null shape yields empty strings.
		var parts = (shape ?? string.Empty).Split(';');
		return new LlmProfileCardTableDataReference(
			parts.Length > 0 ? parts[0].Trim() : string.Empty,
			parts.Length > 1 ? parts[1].Trim() : string.Empty,
			parts.Length > 2 && parts[2].Trim() == "1",
			parts.Length > 3 && parts[3].Trim().Length > 0 ? parts[3].Trim() : null);
	}

	private static string GetDisplayName(PririDex.Common.Objects.Seltavan.Class item) => string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName;

	/// <summary>
	/// Every admin shares the key "admin". Other rights are sorted by ClassId, joined like
	/// "3=1,9=5" and hashed to a fixed-length SHA-256 hex string.
	/// </summary>
	private static string GetRightsCacheKey(PririDex.Common.Requests.ClassRightsResponse rights)
	{
		if (rights.IsAdmin) return "admin";
		var canonical = string.Join(",", rights.Rights.OrderBy(right => right.ClassId).Select(right => $"{right.ClassId}={right.Rights}"));
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
	}

	/// <summary>
	/// Value equality over all four fields decides cache hits.
	/// </summary>
	private readonly record struct ProfileCardCacheKey(int ClassId, string GroupKey, string RightsKey, string Version);

	private sealed class ProfileCardCacheEntry
	{
		private long _lastAccessOrder;

		internal ProfileCardCacheEntry(Lazy<LlmDescribeProfileCardResponse> value)
		{
			Value = value;
		}

		internal Lazy<LlmDescribeProfileCardResponse> Value { get; }
		internal long LastAccessOrder => Volatile.Read(ref _lastAccessOrder);
		internal void Touch(long accessOrder) => Volatile.Write(ref _lastAccessOrder, accessOrder);
	}

	private static LlmDiscoveryException ClassNotFoundOrForbidden()
		=> new(404, "CLASS_NOT_FOUND_OR_FORBIDDEN", "Die Klasse wurde nicht gefunden oder darf nicht gelesen werden.");
}
