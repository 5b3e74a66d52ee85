/*
 * Holds a process-wide flag saying whether the LLM API key storage can be used, plus a reason when
 * it cannot. Before any Mark call it reports unavailable with no reason; each Mark call replaces
 * both values together.
 */
namespace PririDex.Server.WebApi.Services.Llm
{
    public sealed class LlmApiAvailability
    {
        /// <summary>
        /// Every read and write of the two fields below takes this lock, so each Mark call updates
        /// the flag and reason as one step.
        /// </summary>
        private readonly object _sync = new();
        private bool _isAvailable;
        private string? _failureReason;

        public bool IsAvailable
        {
            get
            {
                lock (_sync)
                {
                    return _isAvailable;
                }
            }
        }

        public string? FailureReason
        {
            get
            {
                lock (_sync)
                {
                    return _failureReason;
                }
            }
        }

        internal void MarkAvailable()
        {
            lock (_sync)
            {
                _isAvailable = true;
                _failureReason = null;
            }
        }

        internal void MarkUnavailable(string failureReason)
        {
            lock (_sync)
            {
                _isAvailable = false;
                _failureReason = failureReason;
            }
        }
    }
}
