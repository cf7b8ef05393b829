/*
 * Sets up a Quartz scheduler backed by SQLite in a fixed order. It sends Quartz's logging to
 * log4net and lets sqlIBM choose the SQLite interop library. It then makes the folder and creates
 * the database from the embedded schema if the file is missing. Finally it builds the scheduler
 * under a retry policy, attaches a trigger listener and wraps the result in a SchedulerHost
 * together with the engine, the boomerang handler and the cancellation token.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using EAEngine.Boomerang;
using EAEngine.Utils;
using log4net;
using Polly;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.AdoJobStore.Common;
using Quartz.Impl.Matchers;
using Quartz.Logging;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Builds the engine's scheduler: Quartz with its jobs kept in a SQLite database (AdoJobStore),
    /// so schedules outlive a restart. The database is created from the Quartz SQLite schema that
    /// ships inside the engine.
    /// </summary>
    internal static class EASchedulerHostFactory
    {
        /// <summary>
        /// The name of the embedded resource holding the schema script; CreateDatabase reads it
        /// from this assembly.
        /// </summary>
        private const string SchemaResource = "EAEngine.Scheduler.tables_sqlite.sql";
        private const string DatabaseFileName = "Schedules.db";
        private const string DbProviderName = "SQLite";
        /// <summary>
        /// Used when misfireThreshold is null: 60000 ms, so a trigger more than a minute late
        /// counts as misfired.
        /// </summary>
        private const int DefaultMisfireThreshold = 60000;
        /// <summary>
        /// Quartz's thread pool size, so at most 10 jobs run at the same moment.
        /// </summary>
        private const int ThreadCount = 10;
        private static readonly ILog log = LogManager.GetLogger("EASchedulerHostFactory");

        /// <summary>
        /// targetDataFolder (the account's folder under the data folder) holds the database; without
        /// one it lies in the data folder itself. misfireThreshold is in milliseconds.
        /// </summary>
        public static ISchedulerHost CreateSchedulerHost(string dataFolder, string targetDataFolder, ISystemIOWraps systemIOWraps,
            IEAEngineSchedulableMethods engine, IBoomerangHandler boomerang, ISQLInteropBitnessManager sqlIBM, int? misfireThreshold,
            CancellationToken cancelToken)
        {
            // The log provider is set before the factory is built, so Quartz's start-up messages
            // already go to log4net.
            LogProvider.SetCurrentLogProvider(new QuartzLog4NetProvider());
            // This comes before any SQLite connection is opened, so the interop library chosen
            // here is the one that gets loaded.
            sqlIBM?.ApplySQLiteInteropBitness();

            // For example, dataFolder C:\Data with targetDataFolder "acct" gives
            // C:\Data\acct\Schedules.db. With null or empty it gives C:\Data\Schedules.db.
            var folder = string.IsNullOrEmpty(targetDataFolder) ? dataFolder : Path.Combine(dataFolder, targetDataFolder);
            systemIOWraps.DirectoryWrap.CreateDirectory(folder);
            var database = Path.Combine(folder, DatabaseFileName);
            var connectionString = $"Data Source={database};Version=3;";
            // The schema runs only when the file is absent; an existing file is used without
            // checking its tables.
            if (!systemIOWraps.FileWrap.Exists(database))
            {
                CreateDatabase(connectionString);
            }

            var properties = new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "EAEngineScheduler",
                ["quartz.threadPool.threadCount"] = ThreadCount.ToString(),
                ["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz",
                ["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SQLiteDelegate, Quartz",
                ["quartz.jobStore.tablePrefix"] = "QRTZ_",
                ["quartz.jobStore.dataSource"] = "default",
                ["quartz.jobStore.misfireThreshold"] = (misfireThreshold ?? DefaultMisfireThreshold).ToString(),
                ["quartz.dataSource.default.connectionString"] = connectionString,
                ["quartz.dataSource.default.provider"] = DbProviderName,
                ["quartz.serializer.type"] = SchedulerSerializationType.Binary.ToString().ToLowerInvariant()
            };

            // A database another process still holds is retried a few times before giving up.
            var scheduler = Policy.Handle<SchedulerException>()
                .WaitAndRetry(3, attempt => TimeSpan.FromSeconds(attempt),
                    (exception, wait) => log.Info($"Scheduler not ready, retrying in {wait}", exception))
                .Execute(() => new StdSchedulerFactory(properties).GetScheduler(cancelToken).Result);
            // AnyGroup makes the listener see the triggers of every group.
            scheduler.ListenerManager.AddTriggerListener(new TriggerListener(), GroupMatcher<TriggerKey>.AnyGroup());
            log.Info($"Scheduler {scheduler.SchedulerName} uses {database}");
            // The same token that bounded GetScheduler is handed to the host.
            return new SchedulerHost(scheduler, engine, boomerang, cancelToken);
        }

        private static void CreateDatabase(string connectionString)
        {
            string schema;
            // If the resource were absent, the null stream would make the StreamReader constructor
            // throw before any database work.
            using (var stream = typeof(EASchedulerHostFactory).Assembly.GetManifestResourceStream(SchemaResource))
            using (var reader = new StreamReader(stream))
            {
                schema = reader.ReadToEnd();
            }
            // The provider name and connection string are the ones the scheduler's data source
            // uses, so the tables land in the file the scheduler opens.
            var provider = new DbProvider(DbProviderName, connectionString);
            using (var connection = provider.CreateConnection())
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // The whole script is sent as one command text.
                    command.CommandText = schema;
                    command.ExecuteNonQuery();
                }
            }
            log.Info("Scheduler database created");
        }
    }
}
