/*
 * Validates tree-view save requests, turns them into a versioned prepared-save object carrying
 * snapshot fingerprints, wraps that object as base64 JSON inside an XML-style envelope, and parses
 * the result envelope that comes back. PrepareTreeSave and SerializePreparedSave form the outbound
 * path, and ParsePreparedSaveResult with MapSaveOutcome handles the return. Any malformed result
 * is reported as an unknown outcome rather than as a known failure. Helpers also authenticate the
 * caller's token, check view identities and class id lists, and read every stored definition row
 * for a view to find its single root class.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.Extensions.Configuration;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Helpers;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
  /// <summary>
  /// A null options object passes. Otherwise the seven grid-style flags must all be null and each
  /// expand level must be absent or at least zero. For example, ExpandLevel = -1 or ShowFilter =
  /// false both throw tree-options-invalid.
  /// </summary>
  private static void ValidateTreeOptions(ViewDialogViewOptions? options)
  {
    if (options is not null)
    {
      if (options.ShowParentInLinkList is null &&
          options.ShowDocStatus is null &&
          options.NaturalSort is null &&
          options.AutoSizeGrid is null &&
          options.ShowFilter is null &&
          options.ShowGrouping is null &&
          options.ShowGridFilter is null &&
          (options.ExpandLevel is not { } expandLevel || expandLevel >= 0) &&
          (options.ExpandLevelLinkList is not { } linkLevel || linkLevel >= 0))
      {
        return;
      }

      throw new ViewDialogRequestException(
          "tree-options-invalid",
          "The tree options contain an unsupported value.");
    }
  }

  /// <summary>
  /// Returns an empty array when no delta is sent. Otherwise both lists must be present, hold at
  /// most 256 ids together, be positive and duplicate-free, and share no id. The result is their
  /// union sorted ascending, so added [4, 2] and removed [9] yield [2, 4, 9]. Every id in it must
  /// resolve through the class manager.
  /// </summary>
  private static int[] ValidateLinkChanges(
      ClassManager classManager,
      ViewDialogTreeLinkDelta? changes)
  {
    if (changes is null)
    {
      return [];
    }

    if (changes.AddedClassIds is null ||
        changes.RemovedClassIds is null ||
        changes.AddedClassIds.Count + changes.RemovedClassIds.Count > 256 ||
        changes.AddedClassIds.Any(id => id <= 0) ||
        changes.RemovedClassIds.Any(id => id <= 0) ||
        changes.AddedClassIds.Distinct().Count() != changes.AddedClassIds.Count ||
        changes.RemovedClassIds.Distinct().Count() != changes.RemovedClassIds.Count ||
        changes.AddedClassIds.Intersect(changes.RemovedClassIds).Any())
    {
      throw new ViewDialogRequestException("tree-links-invalid", "The tree link changes are invalid.");
    }

    int[] ids = changes.AddedClassIds.Concat(changes.RemovedClassIds)
        .Distinct()
        .OrderBy(id => id)
        .ToArray();
    if (ids.Any(id => classManager.GetClass(id) is null))
    {
      throw new ViewDialogRequestException("class-not-found", "A tree link class is not available.");
    }

    return ids;
  }

  /// <summary>
  /// The classes dictionary must hold an entry for every edited class id, because EditedClasses
  /// indexes it directly and a missing key throws. ValidateTreeSave runs first, so later steps can
  /// rely on its checked result.
  /// </summary>
  internal static ViewDialogPreparedSave PrepareTreeSave(
      ClassManager classManager,
      SaveViewDialogRequest request,
      string canonicalView,
      int currentUserId,
      int viewSettingsOwnerId,
      int ixvonixOwnerId,
      IReadOnlyList<ViewDialogSnapshotRecord> shared,
      IReadOnlyList<ViewDialogSnapshotRecord> preference,
      IReadOnlyDictionary<int, IReadOnlyList<ViewDialogSnapshotRecord>> classes,
      ViewDialogPreparedGridRuntimeContext? runtimeContext = null)
  {
    ValidatedTreeSave validated = ValidateTreeSave(classManager, request);
    bool isMobile = request.View?.IsMobile == true;
    // The display-name value is recomputed from the preference snapshot. When the client says it
    // left the value unchanged, its submitted value must equal this one, or the save is rejected
    // as stale.
    bool expectedDisplayName = ResolveShowDisplayName(
        preference,
        currentUserId,
        viewSettingsOwnerId,
        ixvonixOwnerId);
    if (request.ShowDisplayName is { Changed: false, Value: var submitted } &&
        submitted != expectedDisplayName)
    {
      throw new ViewDialogRequestException(
          "display-name-stale",
          "The unchanged display-name value is stale.");
    }
    var prepared = new ViewDialogPreparedSave
    {
      Version = 1,
      Kind = ViewDialogPreparedKind.Tree,
      ViewName = canonicalView,
      IsMobile = isMobile,
      GridRuntimeContext = runtimeContext,
      SharedBaseline = new ViewDialogPreparedSharedBaseline
      {
        RetainedBaselineFingerprint = request.BaselineFingerprint,
        PreparedSnapshotFingerprint =
            ViewDialogFingerprint.Compute(shared.Concat(preference)),
        DisplayNameValue = expectedDisplayName,
        DisplayNameBaseline = new ViewDialogPreparedDisplayNameBaseline
        {
          EffectivePreferenceSnapshotFingerprint =
              ViewDialogFingerprint.Compute(preference),
          UserSettingsSnapshotFingerprint =
              ViewDialogFingerprint.Compute(preference),
          UserParameterSnapshotFingerprint =
              ViewDialogFingerprint.Compute(preference)
        }
      },
      Tree = new ViewDialogPreparedTreePatch
      {
        SharedScope = new ViewDialogPreparedTreeSharedScope
        {
          SnapshotFingerprint =
              ViewDialogFingerprint.Compute(shared),
          ViewOptionsSnapshotFingerprint =
              ViewDialogFingerprint.Compute(shared),
          LinkSetSnapshotFingerprint =
              ViewDialogFingerprint.Compute(shared),
          ViewOptions = PrepareTreeOptions(request.Tree.ViewOptions)
        },
        EditedClasses = validated.Classes
            .Select(draft => new ViewDialogPreparedTreeClassPatch
            {
              ClassId = draft.ClassId,
              RetainedBaselineFingerprint = draft.BaselineFingerprint,
              SnapshotFingerprint =
                  ViewDialogFingerprint.Compute(classes[draft.ClassId]),
              MaskEntries = draft.MaskEntries.Select(e =>
                  PrepareTreeMaskEntry(e)).ToList()
            }).ToList(),
        LinkChanges = new ViewDialogPreparedTreeLinkDelta
        {
          AddedClassIds = request.Tree.LinkChanges?.AddedClassIds.OrderBy(id => id).ToList()
              ?? [],
          RemovedClassIds = request.Tree.LinkChanges?.RemovedClassIds.OrderBy(id => id).ToList()
              ?? []
        }
      },
      ShowDisplayName = request.ShowDisplayName?.Changed == true
          ? new ViewDialogPreparedShowDisplayNameChange
          {
            Value = request.ShowDisplayName.Value
          }
          : null
    };
    return prepared;
  }

  /// <summary>
  /// Only the Field kind maps to Field, and every other kind becomes Spacer. A spacer keeps its
  /// literal, and a field entry must carry a non-null Field, because the null-forgiving access
  /// would otherwise throw.
  /// </summary>
  private static ViewDialogPreparedTreeMaskEntry PrepareTreeMaskEntry(
      ViewDialogTreeMaskEntry entry)
      => new ViewDialogPreparedTreeMaskEntry
      {
        Kind = entry.Kind == ViewDialogTreeMaskEntryKind.Field
            ? ViewDialogPreparedTreeMaskEntryKind.Field
            : ViewDialogPreparedTreeMaskEntryKind.Spacer,
        Literal = entry.Kind == ViewDialogTreeMaskEntryKind.Spacer ? entry.Literal : null,
        Field = entry.Kind == ViewDialogTreeMaskEntryKind.Field
            ? new ViewDialogPreparedTreeField
            {
              ClassId = entry.Field!.ClassId,
              FieldName = entry.Field.FieldName,
              ClassKey = entry.Field.ClassKey
            }
            : null
      };

  /// <summary>
  /// Copies only the seven tree-relevant options, each still null when options is null. The
  /// grid-style flags that ValidateTreeOptions requires to be null are not carried over.
  /// </summary>
  private static ViewDialogPreparedViewOptions PrepareTreeOptions(
      ViewDialogViewOptions? options)
      => new()
      {
        ShowClassIcons = options?.ShowClassIcons,
        ShowOnlyValid = options?.ShowOnlyValid,
        ShowOnlyNewestVersion = options?.ShowOnlyNewestVersion,
        SaveLastSelection = options?.SaveLastSelection,
        AblageReihenfolge = options?.AblageReihenfolge,
        ExpandLevel = options?.ExpandLevel,
        ExpandLevelLinkList = options?.ExpandLevelLinkList
      };

  internal static string SerializePreparedSave(ViewDialogPreparedSave prepared)
  {
    ArgumentNullException.ThrowIfNull(prepared);
    // Two size limits apply: the raw JSON bytes must be non-empty and within
    // MaximumPreparedPayloadBytes, and the wrapped text must fit
    // MaximumPreparedEnvelopeCharacters.
    byte[] payload = JsonSerializer.SerializeToUtf8Bytes(prepared);
    if (payload.Length == 0 || payload.Length > MaximumPreparedPayloadBytes)
    {
      throw new ViewDialogRequestException(
          "save-payload-too-large",
          "The prepared save is too large.");
    }

    // Base64 turns every 3 bytes into 4 characters, so a 3000-byte payload becomes 4000 characters
    // plus the 37 characters of the two tags. That is why the character limit is checked again
    // after wrapping.
    string wire = "<SAVEVIEWDIALOGV1>" + Convert.ToBase64String(payload) +
        "</SAVEVIEWDIALOGV1>";
    if (wire.Length > MaximumPreparedEnvelopeCharacters)
    {
      throw new ViewDialogRequestException(
          "save-payload-too-large",
          "The prepared save is too large.");
    }

    return wire;
  }

  internal static ViewDialogPreparedSaveResult ParsePreparedSaveResult(string wire)
  {
    // Every failure inside this block is rethrown as ViewDialogUnknownOutcomeException. Callers
    // therefore see either a fully validated result or an unknown outcome, never a partly parsed
    // one.
    try
    {
      if (string.IsNullOrWhiteSpace(wire) || wire.Length > MaximumPreparedEnvelopeCharacters)
      {
        throw new InvalidOperationException();
      }

      // DTDs are prohibited and no resolver is set, so the document is parsed without fetching
      // external entities. The character cap repeats the length check made above.
      XmlReaderSettings settings = new()
      {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
        MaxCharactersInDocument = MaximumPreparedEnvelopeCharacters
      };
      XmlDocument document = new() { XmlResolver = null };
      using StringReader reader = new(wire);
      using XmlReader xml = XmlReader.Create(reader, settings);
      document.Load(xml);
      XmlElement? root = document.DocumentElement;
      // The root element must be named VIEWDIALOGSAVERESULTV1, have no namespace and no
      // attributes, and contain only text. Its inner text is then the whole base64 payload.
      if (root is null ||
          root.Name != "VIEWDIALOGSAVERESULTV1" ||
          root.NamespaceURI.Length != 0 ||
          root.HasAttributes ||
          root.ChildNodes.OfType<XmlNode>().Any(node =>
              node.NodeType is not XmlNodeType.Text and not XmlNodeType.Whitespace))
      {
        throw new InvalidOperationException();
      }

      byte[] payload = Convert.FromBase64String(root.InnerText);
      if (payload.Length == 0 || payload.Length > MaximumPreparedPayloadBytes)
      {
        throw new InvalidOperationException();
      }

      // This UTF8Encoding is built to throw on invalid byte sequences instead of substituting
      // characters. Malformed bytes therefore end up as an unknown outcome.
      ViewDialogPreparedSaveResult result = JsonSerializer.Deserialize<
          ViewDialogPreparedSaveResult>(new UTF8Encoding(false, true).GetString(payload))
          ?? throw new InvalidOperationException();
      bool committed = result.Outcome == ViewDialogPreparedSaveOutcome.Committed;
      // The result must be version 1 with a defined outcome other than Unspecified, and a safe
      // error code. A committed result must carry a well-formed post-commit fingerprint, and any
      // other outcome must carry none.
      if (result.Version != 1 ||
          !Enum.IsDefined(result.Outcome) ||
          result.Outcome == ViewDialogPreparedSaveOutcome.Unspecified ||
          !IsSafeResultCode(result.ErrorCode) ||
          committed && !IsFingerprint(result.PostCommitBaselineFingerprint) ||
          !committed && result.PostCommitBaselineFingerprint is not null)
      {
        throw new InvalidOperationException();
      }

      return result;
    }
    catch (ViewDialogUnknownOutcomeException)
    {
      // The outcome exception is rethrown as is, so it is not wrapped in a second one.
      throw;
    }
    catch (Exception exception)
    {
      throw new ViewDialogUnknownOutcomeException(
          "The save outcome is unknown.",
          exception);
    }
  }

  /// <summary>
  /// A fingerprint is exactly 67 characters: the prefix "v1/" followed by 64 uppercase hex digits.
  /// Lowercase hex, or 63 digits, returns false.
  /// </summary>
  private static bool IsFingerprint(string? candidate)
  {
    if (candidate?.Length != 67 ||
        !candidate.StartsWith("v1/", StringComparison.Ordinal))
    {
      return false;
    }

    return candidate[3..].All(value =>
        value is >= '0' and <= '9' or >= 'A' and <= 'F');
  }

  /// <summary>
  /// Null is accepted as no error code. Otherwise the code must be 1 to 128 characters of lowercase
  /// letters, digits and hyphens, so "display-name-stale" passes and "Tree_Invalid" fails.
  /// </summary>
  private static bool IsSafeResultCode(string? candidate)
      => candidate is null ||
      candidate.Length is > 0 and <= 128 &&
      candidate.All(value => value is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

  /// <summary>
  /// StateConflict maps to Conflict, and the other known outcomes keep their names. Anything else,
  /// including Unspecified, throws the unknown-outcome exception.
  /// </summary>
  private static ViewDialogSaveOutcome MapSaveOutcome(ViewDialogPreparedSaveOutcome outcome)
      => outcome switch
      {
        ViewDialogPreparedSaveOutcome.Committed => ViewDialogSaveOutcome.Committed,
        ViewDialogPreparedSaveOutcome.ValidationFailed => ViewDialogSaveOutcome.ValidationFailed,
        ViewDialogPreparedSaveOutcome.StateConflict => ViewDialogSaveOutcome.Conflict,
        ViewDialogPreparedSaveOutcome.Forbidden => ViewDialogSaveOutcome.Forbidden,
        ViewDialogPreparedSaveOutcome.InfrastructureFailed => ViewDialogSaveOutcome.InfrastructureFailed,
        _ => throw new ViewDialogUnknownOutcomeException("The save outcome is unknown.", null)
      };

  private static SaveViewDialogResponse KnownSaveResult(
      ViewDialogSaveOutcome outcome,
      string error,
      ViewDialogCapabilities? capabilities = null)
      => new() { Outcome = outcome, ErrorMessage = error, Capabilities = capabilities };

  private static (string ClientToken, int UserId) Authenticate(
      IConfiguration configuration,
      string? candidate)
  {
    // A blank candidate or the literal APIKEY, compared case-insensitively, is refused before the
    // token check runs.
    if (string.IsNullOrWhiteSpace(candidate) ||
        string.Equals(candidate, "APIKEY", StringComparison.OrdinalIgnoreCase))
    {
      throw new ViewDialogRequestException(
          "authentication-required",
          "A registered user token is required.");
    }

    string messageText = string.Empty;
    string language = string.Empty;
    int userId = 0;
    // The token counts as valid only if CheckToken returns true, sets no message, sets a language
    // and yields a positive user id. The original candidate string is returned alongside that id.
    if (!ClientCom.CheckToken(configuration, candidate, ref messageText, ref language, ref userId) ||
        !string.IsNullOrWhiteSpace(messageText) ||
        string.IsNullOrWhiteSpace(language) ||
        userId <= 0)
    {
      throw new ViewDialogRequestException(
          "authentication-required",
          "A registered user token is required.");
    }

    return (candidate, userId);
  }

  private static ViewDialogViewIdentity ValidateViewIdentity(ViewDialogViewIdentity identity)
  {
    if (identity is null || string.IsNullOrWhiteSpace(identity.ViewName))
    {
      throw new ViewDialogRequestException("view-required", "A view identity is required.");
    }

    bool hasParent = identity.LinkParentClassId.HasValue;
    bool hasChild = identity.LinkChildClassId.HasValue;
    // Parent and child class ids must be given together. An object id, or any direction other than
    // Forward, is allowed only when that pair is present. For example, parent 5 with child null is
    // rejected.
    if (hasParent != hasChild ||
        identity.LinkParentClassId is { } parent && parent <= 0 ||
        identity.LinkChildClassId is { } child && child <= 0 ||
        identity.LinkObjectId is { } objectId && objectId <= 0 ||
        identity.LinkObjectId is not null && !hasParent ||
        !Enum.IsDefined(identity.LinkDirection) ||
        identity.LinkDirection != LinkViewDirection.Forward && !hasParent)
    {
      throw new ViewDialogRequestException(
          "view-identity-invalid",
          "The linked view identity is invalid.");
    }

    if (identity.ViewName.Length > 512)
    {
      throw new ViewDialogRequestException(
          "view-identity-invalid",
          "The view name is too long.");
    }

    return identity;
  }

  private static IReadOnlyList<Class> ValidateClasses(
      ClassManager classManager,
      IReadOnlyCollection<int> classIds)
  {
    ArgumentNullException.ThrowIfNull(classManager);
    // The same limits apply as for link changes: at most 256 ids, all positive, none repeated.
    if (classIds is null || classIds.Count > 256 ||
        classIds.Any(id => id <= 0) ||
        classIds.Distinct().Count() != classIds.Count)
    {
      throw new ViewDialogRequestException("classes-invalid", "Visited classes are invalid.");
    }

    List<Class> classes = new(classIds.Count);
    // Classes load in ascending id order, so the returned list is sorted. The first id that does
    // not resolve stops the loop with class-not-found.
    foreach (int classId in classIds.OrderBy(id => id))
    {
      Class? loaded = classManager.GetClass(classId);
      if (loaded is null)
      {
        throw new ViewDialogRequestException("class-not-found", "A visited class is not available.");
      }

      classes.Add(loaded);
    }

    return classes;
  }

  private static IReadOnlyList<int> ResolveRequestedClassIds(
      ClassManager classManager,
      IReadOnlyList<Class> visitedClasses,
      ViewDialogViewIdentity identity)
  {
    // The visited class ids are joined with the link pair, then de-duplicated and sorted. Visited
    // [3, 7] with parent 7 and child 9 gives [3, 7, 9].
    List<int> ids = visitedClasses.Select(item => item.Id).ToList();
    if (identity.LinkParentClassId is not null)
    {
      ids.Add(identity.LinkParentClassId.Value);
      ids.Add(identity.LinkChildClassId!.Value);
    }

    int[] unique = ids.Distinct().OrderBy(id => id).ToArray();
    if (unique.Any(id => classManager.GetClass(id) is null))
    {
      throw new ViewDialogRequestException(
          "view-identity-invalid",
          "The linked view identity contains an unavailable class.");
    }

    return unique;
  }

  private static int ValidateAccessibleView(
      Func<IDbCommand> freshCommand,
      string canonicalView,
      StaticSeltavanResourcesService resources)
  {
    using IDbCommand command = freshCommand();
    // A view name can have several definition rows. They are read in VIEW_ID order, and each row
    // must parse on its own.
    command.CommandText =
        """
        SELECT V."QUERY" FROM "GO_VIEW_DEFINITION" V WHERE V."VIEW_NAME" = @viewName ORDER BY V."VIEW_ID"
        """;
    AddParameter(command, "@viewName", DbType.String, canonicalView);

    int? expectedRootClassId = null;
    bool found = false;
    using IDataReader reader = command.ExecuteReader();
    while (reader.Read())
    {
      found = true;
      int rootClassId = -1;
      // Any exception from decoding or parsing becomes view-definition-invalid, so a caller never
      // sees the underlying exception type.
      try
      {
        Views.ParseXmlStructure(
            DecodeViewQuery(reader.IsDBNull(0) ? null : reader.GetValue(0)),
            resources,
            ref rootClassId);
      }
      catch
      {
        throw new ViewDialogRequestException(
            "view-definition-invalid",
            "The requested view definition is invalid.");
      }

      // Each row's root class must be positive and resolvable, and it must match the root found in
      // the earlier rows. Rows with different roots make the whole view invalid.
      if (rootClassId <= 0 || resources.ClassManager.GetClass(rootClassId) is null ||
          expectedRootClassId.HasValue && expectedRootClassId.Value != rootClassId)
      {
        throw new ViewDialogRequestException(
            "view-definition-invalid",
            "The requested view definition is invalid.");
      }

      expectedRootClassId = rootClassId;
    }

    // Having no rows at all is reported as not accessible, which is kept apart from a definition
    // that exists but is invalid.
    if (!found)
    {
      throw new ViewDialogRequestException("view-not-accessible", "The requested view is not accessible.");
    }

    if (!expectedRootClassId.HasValue)
    {
      throw new ViewDialogRequestException(
          "view-definition-invalid",
          "The requested view has no valid class.");
    }

    return expectedRootClassId.Value;
  }

  private static string DecodeViewQuery(object? value)
  {
    // Only non-empty binary or string values are accepted, and a string is encoded as UTF-8 first.
    // A null value from a database NULL falls to the throwing arm, as does an empty value.
    byte[] bytes = value switch
    {
      byte[] { Length: > 0 } binary => binary,
      string { Length: > 0 } text => System.Text.Encoding.UTF8.GetBytes(text),
      _ => throw new InvalidOperationException(
          "The registered view query has an unsupported type.")
    };

    using MemoryStream stream = new(bytes, writable: false);
    // The bytes are loaded through SafeXmlReader, and the loaded document's OuterXml is what gets
    // parsed.
    return SafeXmlReader.LoadXmlDocument(stream).OuterXml;
  }
}
