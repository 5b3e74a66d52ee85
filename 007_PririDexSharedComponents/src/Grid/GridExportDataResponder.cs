using System;
using System.Text.Json;
using PririDex.Common.Infrastructure;
using PririDex.Common.Serialization;
using PririDex.Common;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Serves a GridExportDataRequest from the operation held in the per-session
    /// GridExportOperationHolder: slices the prepared row set into a byte-budgeted
    /// chunk and, for the first request, ships the caption row. Any request while
    /// the operation is cancelled, failed or expired, or its cancellation is
    /// requested, returns status "cancelled".
    /// </summary>
    public static class GridExportDataResponder
    {
        /// <summary>
        /// Byte budget of one chunk (the row payload; captions ride extra).
        /// </summary>
        public const int MaxChunkBytes = 8000000;

        /// <summary>
        /// Keys of the GRIDEXPORTSEL message body.
        /// </summary>
        private const string CallBackIdKey = "CALLBACKID";

        private const string ExportIdKey = "EXPORTID";
        private const string RequestIdKey = "REQUESTID";

        /// <summary>
        /// Shared serializer options for chunk requests and row measurement.
        /// </summary>
        public static readonly JsonSerializerOptions SerializerOptions =
            StandardSerializerOptions.GetOptions();

        /// <summary>
        /// Parses one chunk request from a GRIDEXPORT message, resolves the operation
        /// by its callbackId and builds the response.
        /// </summary>
        /// <param name="content">The JSON request of a message whose key was GRIDEXPORT.</param>
        /// <param name="holder">The per-session holder owning the operation.</param>
        /// <param name="timeProvider">The clock used for the expiry safety net.</param>
        /// <returns>The chunk response; "bad-range" when the request does not deserialize.</returns>
        public static GridExportDataResponse Respond(string content, GridExportOperationHolder holder, TimeProvider timeProvider)
        {
            GridExportDataRequest request = ParseRequest(content);
            if (request == null)
            {
                return new GridExportDataResponse { Status = "bad-range" };
            }

            // An unknown callbackId passes a null operation to Build, which answers
            // "no-operation".
            return Build(request, holder.Get(request.CallBackId), timeProvider.GetUtcNow());
        }

        /// <summary>
        /// Builds the response for one chunk request against the given operation.
        /// Captions ship with the chunk at offset 0.
        /// </summary>
        /// <param name="request">The parsed chunk request.</param>
        /// <param name="operation">The held operation, or null when there is none.</param>
        /// <param name="now">The current time, for the expiry safety net.</param>
        /// <returns>The chunk response to serialize; failures travel as a status, never an exception.</returns>
        public static GridExportDataResponse Build(GridExportDataRequest request, GridExportOperation operation, DateTimeOffset now)
        {
            GridExportDataResponse response = new()
            {
                CallBackId = request.CallBackId,
                ExportId = request.ExportId,
                RequestId = request.RequestId,
                Offset = request.Offset
            };

            // The export id must match exactly, so a request from an earlier export of the same
            // callback cannot read the rows of a newer one.
            if (operation is null || !string.Equals(operation.ExportId, request.ExportId, StringComparison.Ordinal))
            {
                response.Status = "no-operation";
                return response;
            }

            string[][] rows = operation.Rows;
            string[] captions = operation.Captions;
            GridExportState state = operation.State;

            // cancelled/failed, a requested cancellation or expiry end the export
            if (state is GridExportState.Cancelled or GridExportState.Failed ||
                operation.CancellationToken.IsCancellationRequested ||
                operation.IsExpired(now))
            {
                response.Status = "cancelled";
                return response;
            }

            // an operation that is not yet prepared or already completed serves no chunks
            if (state == GridExportState.Created || state == GridExportState.Completed)
            {
                response.Status = "no-operation";
                return response;
            }

            // Total is set before the range check, so even a bad-range reply tells the client the
            // row count.
            response.Total = rows.Length;

            // An offset equal to rows.Length is accepted and returns an empty chunk. Count is
            // capped at 50000 rows per request.
            if (request.Offset < 0 || request.Count <= 0 || request.Count > 50000 ||
                request.Offset > rows.Length)
            {
                response.Status = "bad-range";
                return response;
            }

            response.Status = "ok";
            response.Rows = CutChunk(rows, request.Offset, request.Count);
            if (request.Offset == 0)
            {
                // Captions are sent only with offset 0, and only that request marks the operation
                // as sent.
                response.Captions = captions;
                operation.MarkSent();
            }

            // single-row probes are not reported as served rows
            if (request.Count > 1)
            {
                // The reported figure is the end of the served window. For example, offset 100
                // with 40 rows reports 140.
                operation.ReportRowsServed(request.Offset + response.Rows.Length);
            }

            return response;
        }

        /// <summary>
        /// Parses the JSON body of a GRIDEXPORT message into a chunk request.
        /// </summary>
        /// <param name="content">The message content.</param>
        /// <returns>The parsed request, or null when the content is unusable.</returns>
        public static GridExportDataRequest ParseRequest(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                // Only malformed JSON is caught. A body that parses to the JSON literal null also
                // returns null.
                return JsonSerializer.Deserialize<GridExportDataRequest>(content, SerializerOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the semicolon separated key=value body of a GRIDEXPORTSEL message
        /// into its callbackId/exportId/requestId routing: segments split on ';',
        /// pairs on the first '=', keys case-insensitive, missing keys empty.
        /// </summary>
        /// <param name="content">The raw message content of the GRIDEXPORTSEL message.</param>
        /// <returns>The parsed routing ids; empty fields when a key is absent.</returns>
        public static GridSelectionRequest ParseSelectionRequest(string content)
        {
            string callBackId = string.Empty;
            string exportId = string.Empty;
            string requestId = string.Empty;

            string[] segments = (content ?? string.Empty).Split(';');
            foreach (string segment in segments)
            {
                // Segments without '=' are ignored. Splitting on the first '=' keeps any later '='
                // inside the value.
                int index = segment.IndexOf('=');
                if (index < 0)
                {
                    continue;
                }

                string key = segment.Substring(0, index).Trim();
                string value = segment.Substring(index + 1).Trim();
                if (string.Equals(key, CallBackIdKey, StringComparison.OrdinalIgnoreCase))
                {
                    callBackId = value;
                }
                else if (string.Equals(key, ExportIdKey, StringComparison.OrdinalIgnoreCase))
                {
                    exportId = value;
                }
                else if (string.Equals(key, RequestIdKey, StringComparison.OrdinalIgnoreCase))
                {
                    // When a key repeats, the last occurrence wins.
                    requestId = value;
                }
            }

            return new GridSelectionRequest(callBackId, exportId, requestId);
        }

        /// <summary>
        /// Resolves the rows of a GRIDEXPORTSEL message against the given operation:
        /// only a running or completed operation whose export id equals the
        /// request's yields its export-time marked row ids.
        /// </summary>
        /// <param name="request">The parsed routing of the message.</param>
        /// <param name="operation">The held operation, or null when there is none.</param>
        /// <returns>
        /// The matching operation's selection keys; null when the request has no
        /// export id; otherwise an empty array when nothing matches.
        /// </returns>
        public static string[] SelectKeys(GridSelectionRequest request, GridExportOperation operation)
        {
            return SelectKeys(request, operation, out _);
        }

        /// <summary>
        /// Resolves the rows of a GRIDEXPORTSEL message like the two-argument overload and
        /// additionally returns the export row ids belonging to the same selection.
        /// </summary>
        /// <param name="request">The parsed routing of the message.</param>
        /// <param name="operation">The held operation, or null when there is none.</param>
        /// <param name="rowIds">Receives the marked rows' export ids (null on no match).</param>
        /// <returns>The selection keys, as on the two-argument overload.</returns>
        public static string[] SelectKeys(GridSelectionRequest request, GridExportOperation operation, out string[] rowIds)
        {
            rowIds = null;
            // This assumes ExportId is never null, which ParseSelectionRequest guarantees by
            // defaulting to an empty string.
            if (request.ExportId.Length == 0)
            {
                return null;
            }

            string[] keys = Array.Empty<string>();
            string[] exportRowIds = null;
            if (operation is not null)
            {
                (string[] heldKeys, string[] heldRowIds) = operation.GetSelection();
                keys = heldKeys;
                exportRowIds = heldRowIds;
            }

            // only a running or completed operation with the requested export id
            // yields its selection; serving it marks the selection as requested
            bool isMatch = operation is not null &&
                (operation.State is GridExportState.Running or GridExportState.Completed) &&
                operation.ExportId == request.ExportId;
            if (isMatch)
            {
                // Only a matching request marks the selection as requested and hands out the row
                // ids.
                operation.ReportSelectionRequested();
                rowIds = exportRowIds;
            }

            return isMatch ? keys : Array.Empty<string>();
        }

        /// <summary>
        /// Cuts the chunk window starting at <paramref name="offset"/>: at most
        /// <paramref name="count"/> rows, at most ~MaxChunkBytes of serialized
        /// payload, always at least one row so a row larger than the budget
        /// still makes progress.
        /// </summary>
        /// <param name="rows">The operation's full prepared row set.</param>
        /// <param name="offset">The resolved window offset, within range.</param>
        /// <param name="count">The requested row count.</param>
        /// <returns>The chunk window, a freshly allocated array.</returns>
        private static string[][] CutChunk(string[][] rows, int offset, int count)
        {
            // The sum is done in long so that offset + count cannot overflow int before the clamp
            // to rows.Length.
            int end = (int)Math.Min((long)offset + count, rows.Length);
            long bytes = 0;
            int take = 0;
            for (int i = offset; i < end; i++)
            {
                long rowBytes = MeasureRow(rows[i]);
                // The first row is always taken, even if it alone exceeds MaxChunkBytes, so every
                // request moves forward by at least one row.
                if (take > 0 && bytes + rowBytes > MaxChunkBytes)
                {
                    break;
                }

                bytes += rowBytes;
                take++;
            }

            string[][] chunk = new string[take][];
            // The chunk is a new outer array, but the row arrays themselves are shared with the
            // operation.
            Array.Copy(rows, offset, chunk, 0, take);
            return chunk;
        }

        /// <summary>
        /// Approximates a row's share of the chunk budget from its serialized
        /// form: the JSON length, plus four bytes of escaping headroom per
        /// cell and a small per-row overhead.
        /// </summary>
        /// <param name="row">The row to measure.</param>
        /// <returns>The approximate serialized byte size of the row.</returns>
        private static long MeasureRow(string[] row)
        {
            // The estimate is the JSON length plus 4 bytes per cell plus 16. For example, a 3-cell
            // row serialized to 30 bytes counts as 30 + 12 + 16 = 58.
            return JsonSerializer.SerializeToUtf8Bytes(row, SerializerOptions).Length +
                row.Length * 4L + 16L;
        }
    }
}
