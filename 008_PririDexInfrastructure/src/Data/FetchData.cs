/*
 * Reads a typed API response from local storage and from the server, and keeps the stored copy up
 * to date. FetchDataObjectGetInternal reads the cached SeltavanApiResponse under the storage key
 * and puts its version into the URL's {Version} placeholder. It then fetches from the server and
 * returns the fresh response, storing it first, or falls back to the cache. StoreFetchDataObject
 * writes a response obtained elsewhere. The optional JsonConverter decides whether the cache holds
 * a JSON string or the object itself, so every read and write for one key must use the same
 * converter setting. FetchDataSumColumn formats and parses decimal sums as strings.
 */
using PririDex.Common;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Exception = System.Exception;

namespace PririDex.Infrastructure.Data
{
   /// <summary>
   /// Holds one storage key and converter per instance. IsNew is shared state on the instance: each
   /// fetch or store call overwrites it, so read it right after the call it belongs to.
   /// </summary>
   public class FetchData<T>
   {
      private readonly string _storageKey;
      /// <summary>
      /// When non-null, the cache holds a JSON string made with the standard options plus this
      /// converter. When null, the response object is handed to the storage service directly.
      /// </summary>
      private readonly JsonConverter<T> _converter;

      /// <summary>
      /// True after a fresh server response was stored. False when the cache, a fetch without
      /// storage, or nothing was returned. The early local-only and no-client returns leave it
      /// unchanged.
      /// </summary>
      public bool IsNew { get; set; }

      public FetchData( string storageKey, JsonConverter<T>? converter = null )
      {
         _storageKey = storageKey;
         _converter = converter;
      }

      /// <summary>
      /// Cache-only read with no client. It returns the cached data and version if present;
      /// otherwise Data is default and no version is set.
      /// </summary>
      public async Task<FetchDataEnvelope<T>> FetchDataObjectWithOutGet( ISyncLocalStorageService localStorage )
      {
         return await FetchDataObjectGetInternal( string.Empty, localStorage, null, true );
      }

      /// <summary>
      /// Same as the internal fetch, but only Data is returned and the version is dropped. With
      /// onlyGetLocalData true, the server is still called when nothing is cached.
      /// </summary>
      public async Task<T> FetchDataObjectGet( string url, ISyncLocalStorageService localStorage, HttpClient client, bool onlyGetLocalData = false,
         Func<Func<Task>, Task>? storeCoordinator = null )
      {
         FetchDataEnvelope<T> result = await FetchDataObjectGetInternal( url, localStorage, client, onlyGetLocalData, storeCoordinator );
         return result.Data;
      }

      /// <summary>
      /// Caches a response fetched elsewhere. Returns true only when a non-null Response was
      /// written. With null storage it still sets IsNew but returns false.
      /// </summary>
      public async Task<bool> StoreFetchDataObject( SeltavanApiResponse<T>? response, ISyncLocalStorageService localStorage )
      {
         SeltavanApiResponse<T>? internalResult = null;
         bool newResults = false;

         try
         {
            if ( response is not null && response.Response is not null )
            {
               IsNew = true;
               newResults = true;
               internalResult = response!;
            }
         }
         catch
         {
         }

         bool messageReceived = false;

         //update local storage
         if ( localStorage is not null && internalResult is not null && internalResult.Response is not null )
         {
            if ( newResults )
            {
               IsNew = true;
               if ( _converter is not null )
               {
                  JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
                  options.Converters.Add( _converter );
                  // The whole response, including ResponseVersion, is stored, so a later fetch can
                  // put that version into its URL.
                  string json = JsonSerializer.Serialize( internalResult, options );
                  await localStorage.SetItemAsync( _storageKey, json );
               }
               else
               {
                  await localStorage.SetItemAsync( _storageKey, internalResult );
               }

               messageReceived = true;
            }
         }

         return messageReceived;
      }

      private async Task<FetchDataEnvelope<T>> FetchDataObjectGetInternal( string url, ISyncLocalStorageService localStorage, HttpClient client,
         bool onlyGetLocalData = false, Func<Func<Task>, Task>? storeCoordinator = null )
      {
         FetchDataEnvelope<T> internalResult = new FetchDataEnvelope<T>();
         SeltavanApiResponse<T>? oldResponse = null;
         SeltavanApiResponse<T>? resultResponse = null;
         bool storeResult = false;

         //get local storage first
         if ( localStorage is not null )
         {
            if ( _converter is not null )
            {
               // With a converter the entry is read back as a string, matching what both store
               // paths write in this mode.
               string? json = await localStorage.GetItemAsync<string>( _storageKey );
               if ( !string.IsNullOrEmpty( json ) )
               {
                  JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
                  options.Converters.Add( _converter );
                  oldResponse = JsonSerializer.Deserialize<SeltavanApiResponse<T>>( json, options );
               }
            }
            else
            {
               // Any failure reading the typed entry counts as no cache, so the server fetch still
               // runs.
               try
               {
                  oldResponse = await localStorage.GetItemAsync<SeltavanApiResponse<T>>( _storageKey );
               }
               catch
               {
                  oldResponse = null;
               }
            }
         }

         //return old if onlyGetLocalData
         if ( onlyGetLocalData && oldResponse is not null )
         {
            // A cache hit returns before any network call. Without a hit, execution goes on to the
            // server even when only local data was asked for.
            internalResult.Data = oldResponse.Response;
            internalResult.Version = oldResponse.ResponseVersion;
            return internalResult;
         }

         //return default if no client (no connection)
         if ( client is null )
         {
            // Without a client, Data is default and Version stays unset, even when a cache entry
            // exists but onlyGetLocalData was false.
            internalResult.Data = default;
            return internalResult;
         }

         //get new result from server
         if ( oldResponse is not null && !string.IsNullOrEmpty( oldResponse.ResponseVersion ) )
         {
            // Example: cached version "1 2" turns ".../{Version}" into ".../1%202".
            url = url.Replace( "{Version}", Uri.EscapeDataString( oldResponse.ResponseVersion ) );
         }
         else if ( localStorage is not null )
         {
            // With storage but no usable cached version, the placeholder becomes "X". With no
            // storage it stays literally "{Version}".
            url = url.Replace( "{Version}", "X" );
         }

         try
         {
            // The request URL is the BaseAddress text followed by url; a null BaseAddress leaves
            // url on its own.
            HttpResponseMessage response = await client.GetAsync( client.BaseAddress?.ToString() + url );
            if ( response.IsSuccessStatusCode )
            {
               // Only a body with a non-null Response counts as fresh data. A success status with
               // a null Response falls back to the cache below.
               SeltavanApiResponse<T>? newResponse = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<T>>();
               if ( newResponse is not null && newResponse.Response is not null )
               {
                  IsNew = true;
                  storeResult = true;
                  resultResponse = newResponse;
               }
            }
         }
         catch ( Exception exc )
         {
            // Server fetch failed (e.g. OperationCanceledException when component is
            // disposed mid-flight). Log at Debug and fall through to use cached data.
            Log4NetLogger.Debug( typeof( FetchData<T> ), "FetchDataObjectGetInternal failed", exc );
         }

         T? result;
         // The result is picked in this order: fresh and stored, then cached, then fresh without
         // storage, then default.
         if ( localStorage is not null && resultResponse is not null && resultResponse.Response is not null && storeResult != false )
         {
            IsNew = true;
            if ( storeCoordinator is null )
            {
               await StoreChangedDataInternal();
            }
            else
            {
               // The coordinator receives the write delegate and decides when to run it. This
               // method awaits the coordinator's task before returning.
               await storeCoordinator( StoreChangedDataInternal );
            }

            result = resultResponse.Response;
            internalResult.Version = resultResponse.ResponseVersion;
         }
         else if ( localStorage is not null && oldResponse is not null && oldResponse.Response is not null )
         {
            IsNew = false;
            result = oldResponse.Response;
            internalResult.Version = oldResponse.ResponseVersion;
         }
         else if ( localStorage is null && resultResponse is not null && resultResponse.Response is not null )
         {
            // With no storage, fresh data is returned but IsNew is false, overriding the true set
            // after the fetch.
            IsNew = false;
            result = resultResponse.Response;
            internalResult.Version = resultResponse.ResponseVersion;
         }
         else
         {
            IsNew = false;
            result = default;
         }

         internalResult.Data = result;
         return internalResult;

         // Writes resultResponse using the same converter rule as StoreFetchDataObject. It reads
         // the captured variables when it is invoked.
         async Task StoreChangedDataInternal()
         {
            if ( _converter is not null )
            {
               JsonSerializerOptions storageOptions = StandardSerializerOptions.GetOptions();
               storageOptions.Converters.Add( _converter );
               string json = JsonSerializer.Serialize( resultResponse, storageOptions );
               await localStorage.SetItemAsync( _storageKey, json );
            }
            else
            {
               await localStorage.SetItemAsync( _storageKey, resultResponse );
            }
         }
      }
   }

   /// <summary>
   /// Response shape: a DataEnvelope, an error message and a list of per-column sums.
   /// </summary>
   public class FetchDataDtsResponse
   {
      /// <summary>
      /// Header name constant; nothing in this file reads or writes that header.
      /// </summary>
      public const string PayloadLengthHeader = "X-Seltavan-Payload-Length";

      public DataEnvelope DataEnvelope { get; set; }
      public string ErrorMessage { get; set; }
      public List<FetchDataSumColumn> SumColumns { get; set; }
   }

   public class FetchDataSumColumn
   {
      public string ColumnName { get; set; }
      public string Sum { get; set; }

      // Wire format: five fixed decimals, written with the current culture's
      // decimal separator.
      public static string Format( double sum )
      {
         // Example: 1234.5 under a comma-decimal culture gives "1234,50000". The format has no
         // group separators, and rounding to five decimals happens here.
         return sum.ToString( "0.00000", System.Globalization.CultureInfo.CurrentCulture );
      }

      /// <summary>
      /// Parses a wire Sum as <see cref="Format"/> writes it: the value must end in a
      /// '.' or ',' separator followed by exactly five digits. Any '.' or ',' in the
      /// integer part is dropped and the result is parsed invariantly. Returns false
      /// for anything that is not a recognisable wire decimal.
      /// </summary>
      public static bool TryParse( string wire, out double sum )
      {
         sum = 0d;
         // Seven characters is the shortest wire value: one integer digit, a separator and five
         // decimals, as in "0.00000".
         if ( wire is null || wire.Length < 7 ) return false;
         // A wire value always carries the 5 fixed decimals, so the
         // [.,] + ^\d{5}$ tail identifies it.
         char separator = wire[wire.Length - 6];
         // Decimals are checked by character range rather than char.IsDigit, so only ASCII 0 to 9
         // pass.
         if ( ( separator != '.' && separator != ',' )
              || wire.Substring( wire.Length - 5 ).Any( character => character < '0' || character > '9' ) )
         {
            return false;
         }

         string normalized = wire;
         // Example: "-1.234,50000" becomes "-1234" + "." + "50000" and parses to -1234.5. Both '.'
         // and ',' are stripped from the integer part, so output from cultures that use either one
         // as a group separator parses the same way.
         return double.TryParse(
            normalized.Substring( 0, normalized.Length - 6 ).Replace( ".", string.Empty ).Replace( ",", string.Empty ) + "."
            + wire.Substring( wire.Length - 5 ),
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out sum );
      }
   }
}
