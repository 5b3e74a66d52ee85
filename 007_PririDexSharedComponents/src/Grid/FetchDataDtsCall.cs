/*
 * Bundles everything one grid data fetch needs (client, token, data source request, sums,
 * grouping, search and a progress callback) into one object. Clone builds a per-call copy: the
 * client, the sum column array, the cancellation token and the callback are carried over as they
 * are, while the nested info, view response and request each go through their own Clone.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using PririDex.Common.Grid;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using Telerik.DataSource;

namespace PririDex.SharedComponents.Grid
{
    public class FetchDataDtsCall
    {
        public HttpClient HttpClient { get; set; }

        public string Token { get; set; }

        public DtsInfo DtsInfo { get; set; }

        public DataSourceRequest DtsRequest { get; set; }

        public string[] SumColumns { get; set; }

        /// <summary>
        /// Defaults to CancellationToken.None, so a call that never sets a token cannot be
        /// cancelled.
        /// </summary>
        public CancellationToken CancelToken { get; set; } = CancellationToken.None;

        public bool IsGrouped { get; set; }

        public GetViewQueryResponse ViewQueryResponse { get; set; }

        public string SearchString { get; set; }

        public FetchDataDtsRequest Request { get; set; }

        /// <summary>
        /// Client-side download progress callback for byte-stream grid requests.
        /// </summary>
        public Action<ResponseDownloadProgress> DownloadProgress { get; set; }

        public FetchDataDtsCall Clone()
        {
            FetchDataDtsCall clone = new()
            {
                HttpClient = HttpClient,
                Token = Token,
                DtsInfo = DtsInfo?.Clone(),
                SumColumns = SumColumns,
                CancelToken = CancelToken,
                IsGrouped = IsGrouped,
                ViewQueryResponse = ViewQueryResponse?.Clone(),
                SearchString = SearchString,
                Request = Request?.Clone(),
                DownloadProgress = DownloadProgress
            };

            // The DataSourceRequest is rebuilt by serializing and deserializing it with the
            // standard options instead of being shared; a null request leaves the clone's null.
            if (DtsRequest != null)
            {
                JsonSerializerOptions jsonOptions = StandardSerializerOptions.GetOptions();
                string jsonString = JsonSerializer.Serialize(DtsRequest, jsonOptions);
                clone.DtsRequest = JsonSerializer.Deserialize<DataSourceRequest>(jsonString, jsonOptions);
            }

            return clone;
        }
    }
}
