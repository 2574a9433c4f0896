using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;

namespace AlleRen.Tools
{
    /// <summary>
    /// Process-wide logger. Writes each message through the host's <see cref="ILoggerFactory"/>,
    /// one logger per category. Until the host hands its factory over (and after <see cref="Stop"/>)
    /// messages go to a <see cref="NullLoggerFactory"/>.
    /// </summary>
    public sealed class CLog
    {
        private const string DEFAULT_CATEGORY = "AlleRen";

        private static readonly CLog _instance = new CLog();
        private static volatile ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;
        private static readonly ConcurrentDictionary<string, ILogger> _loggers = new ConcurrentDictionary<string, ILogger>();

        public static CLog Instance => _instance;

        private CLog()
        {
        }

        public static void SetLoggerFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            _loggers.Clear();
        }

        public static ILoggerFactory GetLoggerFactory()
        {
            return _loggerFactory;
        }

        public void Write(string message, string category)
        {
            var name = string.IsNullOrEmpty(category) ? DEFAULT_CATEGORY : category;
            var logger = _loggers.GetOrAdd(name, n => _loggerFactory.CreateLogger(n));
            logger.LogInformation("{Message}", message);
        }

        /// <summary>
        /// Called when the host shuts down: the host's factory is disposed with it, so later
        /// messages are dropped instead of written to a disposed logger.
        /// </summary>
        public void Stop()
        {
            SetLoggerFactory(null);
        }
    }
}
