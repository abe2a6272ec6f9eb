/*
 * Gives the tests one PostgreSQL database to seed, run the business layer against and read back.
 * The constructor empties the tables before each test. Execute seeds rows, Rows and Scalar read
 * results, and Process runs one patient through the queue. All tests share this database and each
 * one truncates it, so the assembly attribute turns off parallel runs; otherwise one test could
 * wipe another's rows mid-run.
 */
using System.Collections.Generic;
using System.Configuration;
using Encore.BL;
using Encore.DataContainers;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recalculation.Tests
{
    /// <summary>
    /// Each test starts on empty tables of the database that scripts/setup-database.sh makes.
    /// </summary>
    public abstract class TestDatabase
    {
        private const string ConnectionString = "Host=localhost;Username=recalc;Password=recalc;Database=recalculation";

        protected TestDatabase()
        {
            // Truncating all these tables in one statement also empties the recalculation queue,
            // and Process relies on that to find only the item its own test queued.
            Execute("TRUNCATE Patient, PatientRecalculationQueue, FailedPatientRecalculation, SummarizedDataCache, TherapyDataRepository, TherapyDayStorage, " +
                "TherapySplitDayStorage, WaveForm, DeviceSessions, TherapyDaySummary, AggregatedDeviceStatistics, CMSCompliance, Prescription, PrescriptionSetting");
        }

        /// <summary>
        /// Each value becomes an unnamed parameter bound in order, so the SQL refers to them as $1,
        /// $2 and so on. Every call opens and disposes its own connection.
        /// </summary>
        protected static void Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = value });
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row. An empty result throws, and a NULL, such as
        /// string_agg over no rows, comes back as DBNull and fails the cast.
        /// </summary>
        protected static T Scalar<T>(string sql)
        {
            return (T)Rows(sql)[0][0];
        }

        /// <summary>
        /// Reads every row into memory before the connection closes, each row an object array
        /// filled in column order.
        /// </summary>
        protected static List<object[]> Rows(string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>Queues the patient as the example worker does, takes the one item and processes it.</summary>
        protected static RecalculationErrorStatus Process(int patientId, RecalculationTypes type)
        {
            PatientRecalculation.AddPatientToRecalculationQueue(patientId, type, null, null, null);
            // Assert.Single fails the test unless exactly one queue item comes back.
            return PatientRecalculation.ProcessQueueItem(Assert.Single(PatientRecalculation.GetPatientRecalculationQueueItems(10, 1)));
        }

        /// <summary>Sets an appSettings value of the running program, or removes it when value is null.</summary>
        protected static void SetSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            config.Save(ConfigurationSaveMode.Modified);
            // Without the refresh, ConfigurationManager keeps serving its cached appSettings and
            // the code under test would not see the change.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
