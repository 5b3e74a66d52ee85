using System.Collections.Concurrent;
using PririDex.Common.Requests;

namespace PririDex.SharedComponents.ProfileCard.Model;

public static class TableDataCache
{
    // Cache-Key: (TypeId, Ansicht-Name). Die Definition ist serverseitig für alle Benutzer
    // identisch, daher reicht diese Kombination als Schlüssel.
    public static readonly ConcurrentDictionary<(int TypeId, string CtltDataSet), TableDefinitionResponse> Definitions = new();

    // Synchronisationsmerker: (TableId, ClassId, Filter). Der Wert ist unerheblich; der Schlüssel zeigt,
    // dass im Server dieser Datensatz bereits gelesen wurde.
    public static readonly ConcurrentDictionary<(int TableId, int ClassId, string Filter), bool> SyncedObjects = new();
}
