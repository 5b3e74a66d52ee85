/*
 * Groups writes into one SQLite transaction on a connection the batch takes over. The constructor
 * begins the transaction and prepares four reusable parameterized commands, and SetItemAsync and
 * RemoveItem run those commands inside it. CommitAsync makes the changes durable, and DisposeAsync
 * releases the commands, the transaction and the connection. The connection must already be open
 * when it is passed in.
 */
using Microsoft.Data.Sqlite;

using System;
using System.Threading.Tasks;

using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.LocalStorage.Serialization;

namespace PririDex.Infrastructure.LocalStorage
{
  internal sealed class SqliteLocalStorageBatch : ILocalStorageBatch, IAsyncDisposable
  {
      private readonly SqliteConnection _conn;
      private readonly SqliteTransaction _tx;
      private readonly IJsonSerializer _serializer;

      private readonly SqliteCommand _find;
      private readonly SqliteCommand _update;
      private readonly SqliteCommand _insert;
      private readonly SqliteCommand _remove;

      public SqliteLocalStorageBatch(SqliteConnection conn, IJsonSerializer serializer)
      {
          this._conn = conn;
          this._serializer = serializer;
          // Microsoft.Data.Sqlite rejects commands on this connection that are not bound to its
          // open transaction, which is why Prepare sets it on each command.
          this._tx = conn.BeginTransaction();

          SqliteCommand Prepare(params string[] parameterNames)
          {
              var cmd = conn.CreateCommand();
              cmd.Transaction = this._tx;
              foreach (var p in parameterNames)
              {
                  var param = cmd.CreateParameter();
                  param.ParameterName = p;
                  cmd.Parameters.Add(param);
              }
              return cmd;
          }

          this._find = Prepare("$key");
          this._find.CommandText = "SELECT Id FROM KeyStoreItem WHERE KeyName = $key LIMIT 1";

          this._update = Prepare("$data", "$id");
          this._update.CommandText = "UPDATE KeyStoreItem SET Data = $data WHERE Id = $id";

          this._insert = Prepare("$key", "$data");
          this._insert.CommandText = "INSERT INTO KeyStoreItem (KeyName, Data) VALUES ($key, $data)";

          // KeyName is not unique, so one call deletes just one matching row: with two rows named
          // a, one row remains.
          this._remove = Prepare("$key");
          this._remove.CommandText =
              "DELETE FROM KeyStoreItem\r\n\t\t\t\t  WHERE Id = (SELECT Id FROM KeyStoreItem WHERE KeyName = $key LIMIT 1)";
      }

      public async Task RemoveItem(string keyName)
      {
          this._remove.Parameters["$key"].Value = keyName;
          await this._remove.ExecuteNonQueryAsync();
      }

      public async Task SetItemAsync<T>(string key, T data)
      {
          if (data is null)
          {
              return;
          }

          // Strings are stored as-is and other values as serializer text, the same format
          // LocalDbStorageServiceNew uses.
          string dataString = typeof(T).Equals(typeof(string))
              ? (data.ToString() ?? string.Empty)
              : this._serializer.Serialize(data);

          this._find.Parameters["$key"].Value = key;
          // The lookup sees rows written earlier in this same transaction. Setting the same key
          // twice in one batch therefore updates the row rather than inserting a second one.
          object? id = await this._find.ExecuteScalarAsync();

          if (id is not null && id is not System.DBNull)
          {
              this._update.Parameters["$data"].Value = dataString;
              this._update.Parameters["$id"].Value = (long)id;
              await this._update.ExecuteNonQueryAsync();
          }
          else
          {
              this._insert.Parameters["$key"].Value = key;
              this._insert.Parameters["$data"].Value = dataString;
              await this._insert.ExecuteNonQueryAsync();
          }
      }

      public async Task CommitAsync()
      {
          await this._tx.CommitAsync();
      }

      /// <summary>
      /// Disposing an uncommitted transaction rolls it back, so a batch disposed without
      /// CommitAsync discards its writes. The connection is disposed as well, so the batch owns it.
      /// </summary>
      public async ValueTask DisposeAsync()
      {
          await this._find.DisposeAsync();
          await this._update.DisposeAsync();
          await this._insert.DisposeAsync();
          await this._remove.DisposeAsync();
          await this._tx.DisposeAsync();
          await this._conn.DisposeAsync();
      }
  }
}
