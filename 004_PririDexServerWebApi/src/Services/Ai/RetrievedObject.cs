using System.Collections.Generic;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>A retrieved object with its class, distance and a readable summary.</summary>
public sealed record RetrievedObject(int ObjectId, int ClassId, string DisplayName, double Distance, string? Summary, IReadOnlyDictionary<string, string?> DisplayValues);
