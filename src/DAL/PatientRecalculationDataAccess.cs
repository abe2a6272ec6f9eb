/*
 * Implements queue and blob-table data access on PostgreSQL through the Database helper, with each
 * call opening its own connection. A queue item counts as taken while its LockedTime is set.
 * Taking items stamps LockedTime on unlocked rows in one statement, the status query reports it,
 * the stalled-job lookup compares it with a timeout, and unlocking clears it. Blob tables are read
 * whole per patient into DataTables and written back by Database.Save, which builds its statements
 * from the changes made in memory. ReadItem maps the shared QueueColumns order into a
 * RecalculationItem both for taken items and for stalled ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Encore.DAL.Interface;
using Encore.DataContainers;
using Encore.DataContainers.PatientRecalculation;
using Encore.Logger;
using Encore.Utilities;
using Npgsql;

namespace Encore.DAL
{
    /// <summary>
    /// PostgreSQL data access of the patient recalculation queue and of the recompressed blob tables.
    /// </summary>
    public class PatientRecalculationDataAccess : IPatientRecalculationDataAccess
    {
        /// <summary>
        /// ReadItem reads these columns by position, so adding or moving one here must be matched
        /// there; both the RETURNING of the take and the stalled-job select use this order.
        /// </summary>
        private const string QueueColumns = "PatientRecalculationQueueID, PatientID, CompanyID, RecalculationTypeID, RecalculationAttempt, StartTime, EndTime";

        /// <inheritdoc />
        public IList<RecalculationItem> GetPatientRecalculationQueueItems(int getJobs, int priority)
        {
            // SKIP LOCKED keeps a row that another worker is taking out of this statement, so
            // no row is handed out twice.
            return Database.Query(
                "UPDATE PatientRecalculationQueue SET LockedTime = localtimestamp WHERE PatientRecalculationQueueID IN (" +
                "SELECT PatientRecalculationQueueID FROM PatientRecalculationQueue WHERE Priority = @priority AND LockedTime IS NULL " +
                "ORDER BY PatientRecalculationQueueID LIMIT @getJobs FOR UPDATE SKIP LOCKED) RETURNING " + QueueColumns,
                ReadItem, "priority", priority, "getJobs", getJobs).OrderBy(item => item.QueueID).ToList();
        }

        /// <inheritdoc />
        public bool GetOfficeRecalculationStatus(int officeId, out bool isRecalculating, out int percentComplete)
        {
            // The outs are set before the try so that a failed query still yields not
            // recalculating and 0 percent alongside the false return.
            isRecalculating = false;
            percentComplete = 0;
            try
            {
                // An aggregate without GROUP BY returns exactly one row, even for an office with
                // no patients, so indexing [0] does not fail. The first count is the office's
                // patients and the second is those with any queue item, whatever its priority or
                // lock.
                long[] counts = Database.Query(
                    "SELECT count(*), count(*) FILTER (WHERE EXISTS (SELECT 1 FROM PatientRecalculationQueue q WHERE q.PatientID = p.PatientID)) " +
                    "FROM Patient p WHERE p.OfficeID = @officeId",
                    reader => new[] { reader.GetInt64(0), reader.GetInt64(1) }, "officeId", officeId)[0];
                isRecalculating = counts[1] > 0;
                // An office with no patients counts as complete. For example, 8 patients with 2
                // queued gives (8 - 2) * 100 / 8 = 75, and 3 with 1 queued gives 200 / 3 = 66,
                // because long division rounds down after the multiply.
                percentComplete = counts[0] == 0 ? 100 : (int)((counts[0] - counts[1]) * 100 / counts[0]);
                return true;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Could not read the recalculation status of office " + officeId, ex, MethodBase.GetCurrentMethod().DeclaringType);
                return false;
            }
        }

        /// <inheritdoc />
        public void GetPatientRecalculationStatus(int patientId, bool getPlaceInQueue, out bool isRecalculating, out long placeInQueue, out bool isLocked, out long queueId)
        {
            // Only the patient's lowest queue id is read. Its place counts every item of the same
            // priority with a lower id, locked or not. When getPlaceInQueue is false, the CASE
            // yields 0 without counting.
            List<object[]> oldest = Database.Query(
                "SELECT q.PatientRecalculationQueueID, q.LockedTime IS NOT NULL, CASE WHEN @getPlaceInQueue THEN " +
                "(SELECT count(*) FROM PatientRecalculationQueue a WHERE a.Priority = q.Priority AND a.PatientRecalculationQueueID < q.PatientRecalculationQueueID) ELSE 0 END " +
                "FROM PatientRecalculationQueue q WHERE q.PatientID = @patientId ORDER BY q.PatientRecalculationQueueID LIMIT 1",
                reader => new object[] { reader.GetInt64(0), reader.GetBoolean(1), reader.GetInt64(2) },
                "getPlaceInQueue", getPlaceInQueue, "patientId", patientId);
            // With no queue row, every out is false or 0, so a queueId of 0 means the patient has
            // no item.
            isRecalculating = oldest.Count > 0;
            queueId = isRecalculating ? (long)oldest[0][0] : 0;
            isLocked = isRecalculating && (bool)oldest[0][1];
            placeInQueue = isRecalculating ? (long)oldest[0][2] : 0;
        }

        /// <inheritdoc />
        public void InsertFailedPatientRecalculation(RecalculationItem item, long queueId)
        {
            // The failed item's own queue id and fields are stored next to the id it was requeued
            // as, which ties the failed run to its replacement.
            Database.Execute(
                "INSERT INTO FailedPatientRecalculation (PatientRecalculationQueueID, PatientID, RecalculationTypeID, RecalculationAttempt, StartTime, EndTime, RequeuedQueueID) " +
                "VALUES (@queueId, @patientId, @typeId, @attempt, @startTime, @endTime, @requeuedQueueId)",
                "queueId", item.QueueID, "patientId", item.PatientID, "typeId", item.RecalculationTypeID, "attempt", item.RecalculationAttempt,
                "startTime", item.StartTime, "endTime", item.EndTime, "requeuedQueueId", queueId);
        }

        /// <inheritdoc />
        public IList<RecalculationItem> GetStalledRecalculationJobs(int timeOutInHours)
        {
            // LockedTime is compared with localtimestamp, the same clock the take stamps it with.
            // Unlocked rows, with NULL, never match. With a timeout of 2, an item locked 3 hours
            // ago is returned.
            return Database.Query(
                "SELECT " + QueueColumns + " FROM PatientRecalculationQueue WHERE LockedTime < localtimestamp - make_interval(hours => @hours) ORDER BY PatientRecalculationQueueID",
                ReadItem, "hours", timeOutInHours);
        }

        /// <inheritdoc />
        public long AddPatientToRecalculationQueue(int priority, int patientId, RecalculationTypes type, DateTime? startTime, DateTime? endTime, int? recalculationAttempt)
        {
            // The attempt column and value are added only when there is an attempt, so a null
            // attempt leaves the table's default instead of writing NULL.
            string attemptColumn = recalculationAttempt.HasValue ? ", RecalculationAttempt" : "";
            string attemptValue = recalculationAttempt.HasValue ? ", @attempt" : "";
            // CompanyID is copied from the Patient row inside the insert. A patient with no row
            // gets NULL there, which ReadItem later reads as 0.
            return (long)Database.Scalar(
                "INSERT INTO PatientRecalculationQueue (Priority, PatientID, CompanyID, RecalculationTypeID, StartTime, EndTime" + attemptColumn + ") " +
                "VALUES (@priority, @patientId, (SELECT CompanyID FROM Patient WHERE PatientID = @patientId), @typeId, @startTime, @endTime" + attemptValue + ") " +
                "RETURNING PatientRecalculationQueueID",
                "priority", priority, "patientId", patientId, "typeId", (int)type, "startTime", startTime, "endTime", endTime, "attempt", recalculationAttempt);
        }

        /// <inheritdoc />
        public void AddPatientsByOfficeToRecalculationQueue(int priority, int officeId, RecalculationTypes type)
        {
            AddPatients("OfficeID", priority, officeId, type);
        }

        /// <inheritdoc />
        public void AddPatientsByCompanyToRecalculationQueue(int priority, int companyId, RecalculationTypes type)
        {
            AddPatients("CompanyID", priority, companyId, type);
        }

        /// <inheritdoc />
        public void DeleteRecalculationQueueItem(long queueId)
        {
            Database.Execute("DELETE FROM PatientRecalculationQueue WHERE PatientRecalculationQueueID = @queueId", "queueId", queueId);
        }

        /// <inheritdoc />
        public bool UnlockRecalculationQueueItems(IList<long> queueIds)
        {
            // The list becomes an array parameter for ANY. Ids with no row are skipped, and the
            // method reports true whenever the statement does not throw.
            Database.Execute("UPDATE PatientRecalculationQueue SET LockedTime = NULL WHERE PatientRecalculationQueueID = ANY(@queueIds)", "queueIds", queueIds.ToArray());
            return true;
        }

        /// <inheritdoc />
        public void CleanSummarizedDataCache()
        {
            // 30 is the default handed to Config.GetInt for this setting.
            CleanSummarizedDataCache(Config.GetInt("SummarizedCacheExpirationInDays", 30));
        }

        /// <inheritdoc />
        public void CleanSummarizedDataCache(int summarizedCacheExpirationInDays)
        {
            // With 30 days, rows created within the last 30 days of the server's local time are
            // kept.
            Database.Execute("DELETE FROM SummarizedDataCache WHERE CreatedTime < localtimestamp - make_interval(days => @days)", "days", summarizedCacheExpirationInDays);
        }

        /// <inheritdoc />
        public bool GetTherapyDataRepositoryByPatientID(int patientId, int companyId, out DataTable therapyData)
        {
            // Unlike the other blob tables, this one is filtered by company as well as patient.
            therapyData = Database.Fill("SELECT * FROM TherapyDataRepository WHERE PatientID = @patientId AND CompanyID = @companyId", "patientId", patientId, "companyId", companyId);
            return therapyData.Rows.Count > 0;
        }

        /// <inheritdoc />
        public bool GetTherapyDayStorageByPatientID(int patientId, out DataTable therapyDayStorage)
        {
            // A SELECT * is needed here because Database.Save expects the table filled with all
            // the columns of the table it writes.
            return FillByPatient("TherapyDayStorage", patientId, out therapyDayStorage);
        }

        /// <inheritdoc />
        public bool GetTherapySplitDayStorageByPatientID(int patientId, out DataTable therapySplitDayStorage)
        {
            return FillByPatient("TherapySplitDayStorage", patientId, out therapySplitDayStorage);
        }

        /// <inheritdoc />
        public bool GetWaveFormsByPatientID(int patientId, out DataTable waveForms)
        {
            return FillByPatient("WaveForm", patientId, out waveForms);
        }

        /// <inheritdoc />
        public bool GetDeviceSessionsByPatient(int patientId, out DataTable deviceSessions)
        {
            return FillByPatient("DeviceSessions", patientId, out deviceSessions);
        }

        /// <inheritdoc />
        public void UpdateTherapyDataRepository(DataTable therapyData)
        {
            Database.Save("TherapyDataRepository", therapyData);
        }

        /// <inheritdoc />
        public void UpdateTherapyDayStorage(DataTable therapyDayStorage)
        {
            Database.Save("TherapyDayStorage", therapyDayStorage);
        }

        /// <inheritdoc />
        public void UpdateTherapySplitDayStorage(DataTable therapySplitDayStorage)
        {
            Database.Save("TherapySplitDayStorage", therapySplitDayStorage);
        }

        /// <inheritdoc />
        public void UpdateWaveForms(DataTable waveForms)
        {
            Database.Save("WaveForm", waveForms);
        }

        /// <inheritdoc />
        public void UpdateDeviceSessions(DataTable deviceSessions)
        {
            Database.Save("DeviceSessions", deviceSessions);
        }

        /// <summary>
        /// patientColumn is joined into the SQL text, so it must be a column name; the two callers
        /// pass only OfficeID or CompanyID. StartTime, EndTime and RecalculationAttempt are not
        /// listed, so they take the column defaults.
        /// </summary>
        private static void AddPatients(string patientColumn, int priority, int id, RecalculationTypes type)
        {
            // One statement queues the whole office or company, with its rows selected in patient
            // id order.
            Database.Execute(
                "INSERT INTO PatientRecalculationQueue (Priority, PatientID, CompanyID, RecalculationTypeID) " +
                "SELECT @priority, PatientID, CompanyID, @typeId FROM Patient WHERE " + patientColumn + " = @id ORDER BY PatientID",
                "priority", priority, "typeId", (int)type, "id", id);
        }

        private static bool FillByPatient(string tableName, int patientId, out DataTable table)
        {
            // tableName is joined into the SQL text, so it must be a table name; the callers pass
            // only fixed names.
            table = Database.Fill("SELECT * FROM " + tableName + " WHERE PatientID = @patientId", "patientId", patientId);
            return table.Rows.Count > 0;
        }

        /// <summary>
        /// CompanyID and the two times may be NULL in the queue: CompanyID becomes 0, and the times
        /// become null.
        /// </summary>
        private static RecalculationItem ReadItem(NpgsqlDataReader reader)
        {
            return new RecalculationItem
            {
                QueueID = reader.GetInt64(0),
                PatientID = reader.GetInt32(1),
                CompanyID = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                RecalculationTypeID = reader.GetInt32(3),
                RecalculationAttempt = reader.GetInt32(4),
                StartTime = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5),
                EndTime = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6)
            };
        }
    }
}
