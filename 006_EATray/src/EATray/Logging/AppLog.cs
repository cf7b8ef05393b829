/*
 * Offers level helpers that write one preformatted message and exception to any ILogger, ignoring
 * a null logger, and a factory whose loggers pass each entry to one shared queue-or-forward step.
 * Until a target is set, each entry waits as a closure, up to 1000 of them. Setting the target
 * replays the queue in arrival order under the same lock that new writes take, so no new entry
 * overtakes an earlier one.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace EATray.Logging
{
    /// <summary>
    /// The tray's logging front. View models create their loggers in static initializers, before
    /// App.GetLoggerSettings has built the configured factory, so LoggerFactory is a forwarding
    /// factory from the start: its loggers keep what they are given until a factory is set, then
    /// write it there and forward everything after.
    /// </summary>
    public static class AppLog
    {
        private static readonly ForwardingLoggerFactory _factory = new ForwardingLoggerFactory();

        public static ILoggerFactory LoggerFactory
        {
            get => _factory;
            set => _factory.SetTarget(value);
        }

        public static void Debug(ILogger log, string message, Exception ex = null) => Write(log, LogLevel.Debug, message, ex);

        public static void Info(ILogger log, string message, Exception ex = null) => Write(log, LogLevel.Information, message, ex);

        public static void Warn(ILogger log, string message, Exception ex = null) => Write(log, LogLevel.Warning, message, ex);

        public static void Error(ILogger log, string message, Exception ex = null) => Write(log, LogLevel.Error, message, ex);

        /// <summary>
        /// Uses the exception's message as the text, so a null exception logs a null message.
        /// </summary>
        public static void Debug(ILogger log, Exception ex) => Write(log, LogLevel.Debug, ex?.Message, ex);

        public static void Error(ILogger log, Exception ex) => Write(log, LogLevel.Error, ex?.Message, ex);

        private static void Write(ILogger log, LogLevel level, string message, Exception ex)
        {
            // The message is the state itself, so braces in logged JSON are not read as a template.
            log?.Log(level, default(EventId), message, ex, (m, e) => m);
        }

        private sealed class ForwardingLoggerFactory : ILoggerFactory
        {
            /// <summary>
            /// Once this many entries are waiting, later ones are dropped until a target is set.
            /// </summary>
            private const int MaxPending = 1000;
            private readonly object _sync = new object();
            private readonly Queue<Action<ILoggerFactory>> _pending = new Queue<Action<ILoggerFactory>>();
            private ILoggerFactory _target;

            public void SetTarget(ILoggerFactory target)
            {
                lock (_sync)
                {
                    _target = target;
                    // Replay stops at a null target, so setting null leaves the queue in place,
                    // and later writes go on queueing.
                    while (_target != null && _pending.Count > 0)
                    {
                        _pending.Dequeue()(_target);
                    }
                }
            }

            public ILogger CreateLogger(string categoryName) => new ForwardingLogger(this, categoryName);

            /// <summary>
            /// Providers and disposal reach only the target; with no target set they are ignored.
            /// </summary>
            public void AddProvider(ILoggerProvider provider) => _target?.AddProvider(provider);

            public void Dispose() => _target?.Dispose();

            internal void Write(string category, Action<ILogger> write)
            {
                lock (_sync)
                {
                    if (_target != null)
                    {
                        // A logger is created from the target for every entry, so the target's
                        // category settings apply at the moment of writing.
                        write(_target.CreateLogger(category));
                    }
                    else if (_pending.Count < MaxPending)
                    {
                        // The closure keeps the category and the logger call, so the real logger
                        // is created on replay from whichever factory is set by then.
                        _pending.Enqueue(f => write(f.CreateLogger(category)));
                    }
                }
            }

            internal bool IsEnabled(string category, LogLevel level)
            {
                var target = _target;
                // Returns true while there is no target, so every entry gets queued; on replay the
                // target's own level check decides what is written.
                return target == null || target.CreateLogger(category).IsEnabled(level);
            }
        }

        private sealed class ForwardingLogger : ILogger
        {
            private readonly ForwardingLoggerFactory _factory;
            private readonly string _category;

            public ForwardingLogger(ForwardingLoggerFactory factory, string category)
            {
                _factory = factory;
                _category = category;
            }

            /// <summary>
            /// Scopes are not kept; callers get null back.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => _factory.IsEnabled(_category, logLevel);

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                _factory.Write(_category, l => l.Log(logLevel, eventId, state, exception, formatter));
            }
        }
    }
}
