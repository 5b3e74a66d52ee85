using Microsoft.Extensions.Logging;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Exception = System.Exception;

namespace PririDex.Infrastructure.Data
{
   /// <summary>
   /// Handles the work of giving data back to the server by calling the API and letting the backend (hopefully) know what has changed.
   /// </summary>
   /// <typeparam name="T"></typeparam>
   public class PostData<T>
   {
      private SeltavanApiResponse<T>? _lastResponse;
      private Exception? _lastException;
      private HttpStatusCode? _lastHttpStatusCode;
      private IAccountManagement? _stateProvider;

      public PostData( IAccountManagement stateProvider )
      {
         _stateProvider = stateProvider;
      }

      /// <summary>
      /// The full server response (including its <see cref="SeltavanApiResponse{T}.Message"/>) read after the last POST returned a success status, or null.
      /// </summary>
      public SeltavanApiResponse<T>? GetLastResponse() => _lastResponse;

      /// <summary>
      /// After a POST that did not complete successfully, the exception that aborted the request (transport, timeout, parse, etc.), or null.
      /// </summary>
      public Exception? GetLastException() => _lastException;

      /// <summary>
      /// The HTTP status code of the last POST. Null when the request threw before a status was read.
      /// </summary>
      public HttpStatusCode? GetLastHttpStatusCode() => _lastHttpStatusCode;

      /// <summary>
      /// True when the last POST was not sent because the app reported it was offline.
      /// Check this after a null post result.
      /// </summary>
      public bool WasOffline { get; private set; }

      /// <summary>
      /// Same as the overload below with no cancellation.
      /// </summary>
      public Task<T?> PostDataObject( string url, HttpClient client, SeltavanApiRequest request, Type requestType, JsonSerializerOptions? serializerOptions = null )
      {
         return PostDataObject( url, client, request, requestType, serializerOptions, CancellationToken.None );
      }

      /// <summary>
      /// Returns null both when offline and on failure; tell them apart with WasOffline,
      /// GetLastException and GetLastHttpStatusCode.
      /// </summary>
      public async Task<T?> PostDataObject( string url, HttpClient client, SeltavanApiRequest request, Type requestType, JsonSerializerOptions? serializerOptions,
         CancellationToken ct )
      {
         SeltavanApiResponse<T>? resultResponse = null;
         _lastException = null;
         _lastHttpStatusCode = null;
         WasOffline = false;

         // When offline, nothing is sent and the previous _lastResponse is kept.
         if ( _stateProvider.IsOnline == false )
         {
            WasOffline = true;
            return default;
         }

         _lastResponse = null;
         try
         {
            ct.ThrowIfCancellationRequested();
            if ( serializerOptions is null )
            {
               serializerOptions = StandardSerializerOptions.GetOptions();
            }

            // Explicitly serialize the request object using the provided type
            // request is already the right type, just do a straight serialize
            var content = new StringContent( JsonSerializer.Serialize( request, requestType, serializerOptions ), Encoding.UTF8, "application/json" );

            // The URL is the base address concatenated with the relative path as plain text, so
            // the pair must agree on slashes.
            HttpResponseMessage response = await client.PostAsync( client.BaseAddress?.ToString() + url, content, ct );

            _lastHttpStatusCode = response.StatusCode;

            if ( response.IsSuccessStatusCode )
            {
               SeltavanApiResponse<T>? newResponse = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<T>>( ct );
               if ( newResponse is not null && newResponse.Response is not null )
               {
                  resultResponse = newResponse;
               }

               // Kept even when Response is null so the caller can still read the server's
               // Message.
               _lastResponse = newResponse;
            }
         }
         catch ( Exception exc )
         {
            // Every exception, cancellation included, is recorded instead of thrown.
            _lastException = exc;
         }

         return resultResponse is null ? default : resultResponse.Response;
      }
   }
}
