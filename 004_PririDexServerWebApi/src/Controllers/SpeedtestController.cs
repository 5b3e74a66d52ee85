/*
 * Two throughput endpoints: one streams random bytes to the client and the other drains and counts
 * an uploaded body. Both call ValidateToken first and answer 401 on failure. Both rent a pooled
 * buffer, work in 64 KiB chunks and return the buffer in finally. Cancellation requested by the
 * client ends either transfer quietly with an empty result.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public sealed class SpeedtestController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public SpeedtestController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // Downloads `bytes` random bytes; clamped 1 KiB–256 MiB.
        [HttpGet("Download")]
        public async Task<IActionResult> DownloadAsync([FromQuery] int bytes, CancellationToken cancellationToken)
        {
            var tokenCheck = ValidateToken();
            if (tokenCheck is not null) return tokenCheck;

            // A missing or zero bytes parameter becomes 1024, and 500000000 is clamped to
            // 268435456 (256 MiB).
            int target = Math.Clamp(bytes, 1024, 256 * 1024 * 1024);

            Response.ContentType = "application/octet-stream";
            // The length is declared before writing, so a client that cancels early receives fewer
            // bytes than announced.
            Response.ContentLength = target;
            Response.Headers.CacheControl = "no-store";

            // Rent can return a larger array than requested, so every use slices exactly chunk
            // bytes.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                int remaining = target;
                while (remaining > 0)
                {
                    // For target 100000 this writes one chunk of 65536 and then one of 34464.
                    int chunk = Math.Min(remaining, 64 * 1024);
                    Random.Shared.NextBytes(buffer.AsSpan(0, chunk));
                    await Response.Body.WriteAsync(buffer.AsMemory(0, chunk), cancellationToken);
                    remaining -= chunk;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Client stopped the transfer early — nothing to do.
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            return new EmptyResult();
        }

        // Reads the uploaded body and returns the number of bytes received.
        [HttpPost("Upload")]
        [RequestSizeLimit(25 * 1024 * 1024)]
        public async Task<IActionResult> UploadAsync(CancellationToken cancellationToken)
        {
            var tokenCheck = ValidateToken();
            if (tokenCheck is not null) return tokenCheck;

            byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                // long keeps the count from overflowing even if the size limit were raised above
                // int range.
                long total = 0;
                int read;
                // ReadAsync returns 0 at the end of the body, which ends the loop.
                while ((read = await Request.Body.ReadAsync(buffer.AsMemory(0, 64 * 1024), cancellationToken)) > 0)
                {
                    total += read;
                }
                return Ok(total);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new EmptyResult();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// Returns null on success, otherwise a 401 result. The token comes from the
        /// X-Seltavan-Token header, and a blank header is rejected even if CheckToken set no
        /// message.
        /// </summary>
        private IActionResult? ValidateToken()
        {
            string token = Request.Headers["X-Seltavan-Token"].ToString();
            string retMessage = string.Empty;
            ClientCom.CheckToken(_configuration, token, ref retMessage);
            if (string.IsNullOrWhiteSpace(token) || !string.IsNullOrEmpty(retMessage))
            {
                return Unauthorized(string.IsNullOrEmpty(retMessage) ? "Ungültiges Token." : retMessage);
            }
            return null;
        }
    }
}
