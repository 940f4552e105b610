using Serilog;
using System;
using System.Runtime.CompilerServices;

namespace MIBELOR.OTX.ExAuthWS2
{
    /// <summary>
    /// Extension methods for Serilog's logger.
    /// </summary>
    public static class LoggerExtensions
    {
        #region Methods

        /// <summary>
        /// Writes a verbose event when a method is entered, and another when the returned object is disposed.
        /// </summary>
        /// <param name="pLogger">The logger to write to.</param>
        /// <param name="pMethodName">The name of the calling method (set by the compiler).</param>
        /// <returns>An object that writes the leaving event when it is disposed.</returns>
        public static IDisposable TraceMethodCall(this ILogger pLogger, [CallerMemberName] string pMethodName = "")
        {
            // Both events are at Verbose, so they appear only when the minimum level is Verbose.
            // The caller must dispose the result, usually with a using block, or the leaving event
            // is never written.
            pLogger.Verbose("Entering method {MethodName}", pMethodName);
            return new MethodCallTrace(pLogger, pMethodName);
        }

        #endregion Methods

        #region Nested Types

        private sealed class MethodCallTrace : IDisposable
        {
            private readonly ILogger logger;
            private readonly string methodName;

            public MethodCallTrace(ILogger pLogger, string pMethodName)
            {
                this.logger = pLogger;
                this.methodName = pMethodName;
            }

            public void Dispose()
            {
                // This is written also when the block is left by an exception, since using
                // disposes in a finally.
                this.logger.Verbose("Leaving method {MethodName}", this.methodName);
            }
        }

        #endregion Nested Types
    }
}
