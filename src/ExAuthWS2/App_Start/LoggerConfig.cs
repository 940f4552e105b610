using MIBELOR.OTX.ExAuthWS2.Models;
using Serilog;
using Serilog.Core;
using System.Web.Hosting;

namespace MIBELOR.OTX.ExAuthWS2
{
    /// <summary>
    /// Configures the application's logging.
    /// </summary>
    public static class LoggerConfig
    {
        #region Properties

        /// <summary>
        /// Controls the minimum level of the application's log.
        /// </summary>
        public static LoggingLevelSwitch LoggingLevelSwitch { get; } = new LoggingLevelSwitch();

        #endregion Properties

        #region Methods

        /// <summary>
        /// Configures <see cref="Log.Logger"/> to write to the log file in App_Data at the configured level.
        /// </summary>
        public static void RegisterLogger()
        {
            // The switch gets its level before the logger is built, so the first events already
            // use it. Later changes to LoggingLevelSwitch.MinimumLevel apply to the running logger
            // without rebuilding it.
            LoggingLevelSwitch.MinimumLevel = ConfigurationModel.FromSettings().LogLevel;

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LoggingLevelSwitch)
                .WriteTo.File(HostingEnvironment.MapPath("~/App_Data/ExAuthWS2.log"))
                .CreateLogger();
        }

        #endregion Methods
    }
}
