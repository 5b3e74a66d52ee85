/*
 * Adapts the resource repository to link metadata under three fixed keys and admits writes only
 * while this instance holds an exclusive owner file in the store directory. The file is opened
 * with FileShare.None at construction, so another holder makes the lease null and every write
 * return false. Reads do not consult the lease, and Dispose releases it, after which CanPersist is
 * false.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace PririDex.Server.WebApi.Services;

internal sealed record LinkMetadataStoredRows(string? ModelJson, string? ModelTagJson, string? EnvelopeJson);
internal sealed record LinkMetadataModelPayload(string ModelKey, string ModelJson);

internal sealed class LinkMetadataStore(ResourceRepository repository, string resourceStorePath) : IDisposable
{
   internal const string ModelTagKey = "LinkMetadata.ClassManagerTag";
   internal const string EnvelopeKey = "LinkMetadata.LinkSnapshot";
   internal const string RevisionKey = "LinkMetadata.Revision";
   private readonly ResourceRepository _repository = repository;
   private readonly FileStream? _lease = TryTakeLease(resourceStorePath);
   private bool _disposed;
   /// <summary>
   /// Each Try write short-circuits to false before calling the repository when this is false.
   /// </summary>
   internal bool CanPersist => !_disposed && _lease is not null;

   internal LinkMetadataStoredRows ReadRows(string modelKey)
      => _repository.ReadLinkMetadataRows(modelKey, ModelTagKey, EnvelopeKey);

   internal bool TryWriteModel(string modelKey, string modelJson, string modelTagJson, long revision)
      => CanPersist && _repository.TryWriteLinkMetadataModel(modelKey, modelJson, ModelTagKey, modelTagJson, revision);
   internal bool TryWriteModelInvalidation(string modelTagJson, long revision)
      => CanPersist && _repository.TryWriteLinkMetadataModelInvalidation(ModelTagKey, modelTagJson, revision);

   internal bool TryWriteEnvelope(string envelopeJson, long revision)
      => CanPersist && _repository.TryWriteLinkMetadataEnvelope(EnvelopeKey, envelopeJson, revision);

   /// <summary>
   /// I/O and SQLite errors turn into false with revision 0; any other exception propagates to the
   /// caller.
   /// </summary>
   internal bool TryReadHighestRevision(out long revision)
   {
      try
      {
         revision = _repository.ReadHighestLinkMetadataRevision(ModelTagKey, RevisionKey);
         return true;
      }
      catch (IOException)
      {
         revision = 0;
         return false;
      }
      catch (SqliteException)
      {
         revision = 0;
         return false;
      }
   }

   public void Dispose()
   {
      // Repeated calls are harmless because the flag makes later calls return at once.
      if (_disposed)
      {
         return;
      }
      _disposed = true;
      _lease?.Dispose();
   }

   /// <summary>
   /// OpenOrCreate creates the owner file on first use; a file already held elsewhere or denied
   /// access yields null instead of an exception.
   /// </summary>
   private static FileStream? TryTakeLease(string path)
   {
      try
      {
            return new FileStream(Path.Combine(path, "resources.db.LinkMetadata.owner"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
      }
      catch (IOException)
      {
            return null;
      }
      catch (UnauthorizedAccessException)
      {
            return null;
      }
   }
}
