using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PririDex.Server.WebApi.Services.AiChat;

/// <summary>A tool result trimmed to fit the request budget; the typed collections are trimmed by dropping tail elements – end-first, never whole results.</summary>
internal sealed record AiTrimmedToolResult(string Json, bool Truncated, bool TooLarge);

/// <summary>Trims an oversized tool result by dropping tail elements of typed top-level collections (rows, groups, histogram), flags <c>modelContextTruncated</c>, and falls back to a structured <see cref="TooLargeErrorCode"/> envelope when even that does not fit – result-limiting happens before results ride into the model request.</summary>
internal static class AiToolResultTrimmer
{
	/// <summary>Error code of the trimming fallback envelope.</summary>
	public const string TooLargeErrorCode = "RESULT_TOO_LARGE";

	private const string TooLargeMessage = "Das Ergebnis ist zu groß für den Chat. Bitte enger abfragen: weniger Spalten, mehr Filter, eine Klasse mit weniger Details oder eine Aggregation.";
	private const string TruncationFlag = "modelContextTruncated";
	private const string ResponseItself = ".";

	/// <summary>Wire spelling of each tool's typed item collections – each path is relative to the <c>response</c> object, '*' walking every array element.</summary>
	private static readonly IReadOnlyDictionary<string, string[]> RecordCollections = new Dictionary<string, string[]>
	{
		["seltavan_query"] = new[] { "rows" },
		["seltavan_aggregate"] = new[] { "groups/*/rows", "histogram", "evidence/*/objectIds", "bucketCounts", "bucketOverlaps" },
		["seltavan_describe_schema"] = new[] { "classes", "classes/*/columns", "classes/*/columns/*/lookupValues", "classes/*/linkCombinations", "classes/*/hierarchyChildren" },
		["seltavan_describe_profilecard"] = new[] { "tabs", "tabs/*/controls" },
		["seltavan_get_lookup_values"] = new[] { "." }
	};

	/// <summary>Returns the JSON unchanged when it fits, otherwise the trimmed result: every position first drops to its first element, then the positions grow back one after another, the originally largest first. Falls back to the structured error envelope only when the minimum prefixes do not fit.</summary>
	public static AiTrimmedToolResult Fit(string json, int maxBytes, string toolName)
	{
		// Byte count, not string length: the budget is UTF-8 bytes, so non-ASCII text (the German
		// umlauts in messages, for example) counts double or more.
		if (Encoding.UTF8.GetByteCount(json) <= maxBytes)
		{
			return new(json, false, false);
		}

		if (JsonNode.Parse(json) is not JsonObject root)
		{
			return TooLarge();
		}

		var positions = new List<(JsonArray Array, List<JsonNode> Original, int Size)>();

		if (RecordCollections.TryGetValue(toolName, out var segments))
		{
			foreach (var collection in segments)
			{
				var found = new List<JsonArray>();
				// "." resolves to the response itself, so the whole response must be an array; an
				// empty segment list ends resolution at once.
				Resolve(root["response"], collection == ResponseItself ? Array.Empty<string>() : collection.Split('/'), 0, found);
				// Size is the UTF-16 char length of the serialized array; it only ranks positions
				// for regrowth order, so it need not match the byte budget.
				positions.AddRange(found.Select(array => (array, array.ToList(), array.ToJsonString().Length)));
			}
		}

		// The flag is set before the minimum-prefix check so its own bytes are counted in every
		// later fit test; removing it afterwards only shrinks the result.
		MarkTruncated(root);
		foreach (var (array, original, _) in positions)
		{
			SetPrefix(array, original, Math.Min(1, original.Count)); // every position keeps at most its first element first
		}

		if (!Fits(root, maxBytes))
		{
			return TooLarge(); // even the minimum prefixes overflow – structured fallback
		}

		// Largest first, so the biggest collection gets first claim on the spare budget; smaller
		// ones regrow into what is left.
		foreach (var (array, original, _) in positions.OrderByDescending(item => item.Size))
		{
			Regrow(root, array, original, maxBytes);
		}

		// Compares against the original counts, so an array that regrew fully counts as untouched
		// even though it was cleared and refilled.
		var droppedItems = positions.Any(item => item.Array.Count < item.Original.Count);
		if (!droppedItems)
		{
			RemoveMark(root); // nothing was actually dropped – the full result stays intact
		}

		return new(root.ToJsonString(), droppedItems, false);
	}

	private static AiTrimmedToolResult TooLarge()
	{
		var envelope = new JsonObject
		{
			["statusCode"] = "413",
			["errorCode"] = TooLargeErrorCode,
			["errorMessage"] = TooLargeMessage
		};

		return new(envelope.ToJsonString(), true, true);
	}

	// Resolves a '/'-separated path against the tree, '*' selecting every array element – a step that does not match stops the resolution.
	private static void Resolve(JsonNode? node, string[] segments, int index, List<JsonArray> found)
	{
		if (index == segments.Length)
		{
			if (node is JsonArray array)
			{
				found.Add(array);
			}
			return;
		}

		if (segments[index] == "*")
		{
			if (node is JsonArray array)
			{
				foreach (var element in array)
				{
					Resolve(element, segments, index + 1, found);
				}
			}
		}
		else if (node is JsonObject obj && obj.TryGetPropertyValue(segments[index], out var child))
		{
			Resolve(child, segments, index + 1, found);
		}
	}

	private static bool Fits(JsonObject root, int maxBytes) =>
		Encoding.UTF8.GetByteCount(root.ToJsonString()) <= maxBytes;

	// Regrows one array towards its original count while the whole result still fits – binary search for the largest fitting prefix.
	private static void Regrow(JsonObject root, JsonArray array, List<JsonNode> original, int maxBytes)
	{
		// Never shrinks below the current count, so earlier regrowth and the one-element floor are
		// kept; with an empty original, lo > hi and the loop is skipped.
		var best = array.Count; // the current prefix already fits
		var lo = best + 1;
		var hi = original.Count;
		while (lo <= hi)
		{
			var middle = lo + ((hi - lo) / 2);
			// Each probe serializes the whole root, so one regrow costs about log2(count) full
			// serializations; for 1000 elements, about 10.
			SetPrefix(array, original, middle);
			if (Fits(root, maxBytes))
			{
				best = middle;
				lo = middle + 1;
			}
			else
			{
				hi = middle - 1;
			}
		}

		// The last probe may have failed and left a too-large prefix, so the best verified one is
		// set again.
		SetPrefix(array, original, best); // restore the largest verified prefix
	}

	// Sets the array to the first 'count' original elements.
	private static void SetPrefix(JsonArray array, List<JsonNode> original, int count)
	{
		// Clear detaches the nodes so they can be re-added; a JsonNode may have only one parent at
		// a time.
		array.Clear();
		for (var i = 0; i < count; i++)
		{
			array.Add(original[i]);
		}
	}

	private static void MarkTruncated(JsonObject root)
	{
		((root["response"] as JsonObject) ?? root)[TruncationFlag] = true; // inside the response object when there is one
	}

	private static void RemoveMark(JsonObject root)
	{
		((root["response"] as JsonObject) ?? root).Remove(TruncationFlag);
	}
}
