/*
 * Adapts a Microsoft.Extensions.Logging ILogger to IMileVioLogger by forwarding each call to the
 * matching LogInformation, LogDebug or LogError extension method. Nothing is filtered or
 * reformatted here.
 */
using System;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Contracts.Attributes;
using ZentaNor.MileVio.Contracts.Interfaces;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <inheritdoc cref="IMileVioLogger"/>
    public class MileVioLogger : IMileVioLogger
    {
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MileVioLogger"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public MileVioLogger(ILogger logger)
        {
            // Rejecting null at construction means the forwarding methods need no null checks of
            // their own.
            ArgumentNullException.ThrowIfNull(logger, nameof(logger));
            this.logger = logger;
        }

        /// <inheritdoc/>
        public void Information(string message)
        {
            logger.LogInformation(message);
        }

        /// <inheritdoc/>
        public void Debug(string message)
        {
            logger.LogDebug(message);
        }

        /// <inheritdoc/>
        public void Error(Exception ex)
        {
            // Forwards with an empty message, so every exception entry goes through the same
            // two-argument LogError call.
            Error(ex, string.Empty);
        }

        /// <inheritdoc/>
        public void Error(Exception ex, string message)
        {
            logger.LogError(ex, message);
        }

        /// <inheritdoc/>
        public void Error(string message)
        {
            logger.LogError(message);
        }
    }
}
