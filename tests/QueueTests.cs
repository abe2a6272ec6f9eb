/*
 * Exercises the PatientRecalculation queue against the test database: queuing single patients,
 * offices and companies; handing out locked batches; handling failed and unknown items; recovering
 * stalled locks; status reporting; and cache cleanup. Each test seeds rows with Execute, drives
 * the library, then checks the tables with Scalar. The checks compare one string_agg line per
 * query, so row order and null handling are part of each expectation. Settings are changed through
 * SetSetting inside try/finally so later tests see the defaults again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Encore.BL;
using Encore.CoreExceptions;
using Encore.DataContainers;
using Encore.DataContainers.PatientRecalculation;
using Xunit;

namespace Recalculation.Tests
{
    public class QueueTests : TestDatabase
    {
        /// <summary>
        /// concat_ws skips nulls, so a row without StartTime or CompanyID drops that field
        /// entirely. For example, a queued DataRecalculate for patient 1 reads "1,10,1,0".
        /// </summary>
        private const string QueueRows = "SELECT string_agg(concat_ws(',', PatientID, CompanyID, RecalculationTypeID, RecalculationAttempt, StartTime), ';' ORDER BY PatientRecalculationQueueID) FROM PatientRecalculationQueue";

        [Fact]
        public void AddPatientToRecalculationQueue_QueuesWithCompanyAndAttempt_AndRejectsHalfSpan()
        {
            Execute("INSERT INTO Patient (PatientID, CompanyID, OfficeID) VALUES (1, 10, 100)");

            // A null attempt is stored as 0, and the CompanyID 10 is looked up from the Patient
            // row.
            PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, null, null, null);
            // The given attempt of 3 is kept. Only StartTime appears in QueueRows; EndTime is not
            // shown.
            PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.AggregateDataRecalc, new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), 3);
            // A span with only one end throws EncoreSystemException, and the expected string shows
            // that neither bad call queued a row.
            Assert.Throws<EncoreSystemException>(() => PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, new DateTime(2026, 1, 1), null, null));
            Assert.Throws<EncoreSystemException>(() => PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, null, new DateTime(2026, 1, 1), null));

            Assert.Equal("1,10,1,0;1,10,6,3,2026-01-01 00:00:00", Scalar<string>(QueueRows));
        }

        [Fact]
        public void AddPatientsByOfficeAndCompany_QueueEachPatientOfIt()
        {
            // Office 100 holds patients 1 and 3, and company 10 holds patients 1 and 2.
            Execute("INSERT INTO Patient (PatientID, CompanyID, OfficeID) VALUES (1, 10, 100), (2, 10, 200), (3, 20, 100)");

            PatientRecalculation.AddPatientsByOfficeToRecalculationQueue(100, RecalculationTypes.DataRecalculate);
            PatientRecalculation.AddPatientsByCompanyToRecalculationQueue(10, RecalculationTypes.AggregateDataRecalc);

            // Rows come out in queue order: the office's two items first, then the company's. Each
            // row carries its own patient's company, so patient 3 shows 20.
            Assert.Equal("1,10,1,0;3,20,1,0;1,10,6,0;2,10,6,0", Scalar<string>(QueueRows));
        }

        [Fact]
        public void GetPatientRecalculationQueueItems_LocksOldestOfPriority_AndNeverHandsOutTwice()
        {
            long first = PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, null, null, null);
            long second = PatientRecalculation.AddPatientToRecalculationQueue(2, RecalculationTypes.DataRecalculate, null, null, null);
            long third = PatientRecalculation.AddPatientToRecalculationQueue(3, RecalculationTypes.DataRecalculate, null, null, null);
            // Inserted directly with Priority 2, unlike the API-queued items, so the priority
            // filter can be seen.
            Execute("INSERT INTO PatientRecalculationQueue (Priority, PatientID, RecalculationTypeID) VALUES (2, 4, 1)");

            // A batch limit of 2 hands out the two oldest priority-1 items.
            Assert.Equal(new[] { first, second }, PatientRecalculation.GetPatientRecalculationQueueItems(2, 1).Select(item => item.QueueID));
            // A larger limit returns only the remaining priority-1 item, so the Priority 2 row is
            // never included.
            Assert.Equal(new[] { third }, PatientRecalculation.GetPatientRecalculationQueueItems(10, 1).Select(item => item.QueueID));
            // Items that are already locked are not handed out again.
            Assert.Empty(PatientRecalculation.GetPatientRecalculationQueueItems(10, 1));
            // Only the three handed-out items are locked; the Priority 2 row stays unlocked.
            Assert.Equal(3L, Scalar<long>("SELECT count(*) FROM PatientRecalculationQueue WHERE LockedTime IS NOT NULL"));
        }

        [Fact]
        public void ProcessQueueItem_DeletesItemOfUnknownType_WithoutRetry()
        {
            // Type 99 matches no RecalculationTypes value.
            Assert.Equal(RecalculationErrorStatus.InvalidRecalculationType, Process(1, (RecalculationTypes)99));

            // The unknown item is deleted outright: it is not requeued and leaves no failure
            // record.
            Assert.Equal(0L, Scalar<long>("SELECT count(*) FROM PatientRecalculationQueue"));
            Assert.Equal(0L, Scalar<long>("SELECT count(*) FROM FailedPatientRecalculation"));
        }

        [Fact]
        public void ProcessQueueItem_RequeuesFailedItemWithNextAttempt_UntilTheLimit()
        {
            // A setting row that already exists makes the conversion fail on its key every time.
            Execute("INSERT INTO Prescription (PrescriptionID, PatientID, TherapyMode, Pressure) VALUES (1, 1, 'CPAP', 10)");
            // This row has the same prescription and setting name as the one the conversion will
            // insert.
            Execute("INSERT INTO PrescriptionSetting VALUES (1, 'Pressure', '9')");
            // The item starts at attempt 4 so that the retry limit is reached after a few rounds.
            PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataDrivenPrescriptionConversion, null, null, 4);

            List<int> attempts = new List<int>();
            IList<RecalculationItem> items;
            // The loop keeps taking batches until the queue is empty, because each failure
            // requeues the item with the next attempt until the limit.
            while ((items = PatientRecalculation.GetPatientRecalculationQueueItems(10, 1)).Count > 0)
            {
                RecalculationItem item = Assert.Single(items);
                attempts.Add(item.RecalculationAttempt);
                Assert.Equal(RecalculationErrorStatus.BL_DataDrivenRxConversion_Error, PatientRecalculation.ProcessQueueItem(item));
            }

            // Attempts 4 and 5 are requeued, and the failure at 6 ends the retries.
            Assert.Equal(new[] { 4, 5, 6 }, attempts);
            // Only the pre-existing setting remains, and the flag is still false, so the failed
            // conversion left none of its own writes behind.
            Assert.Equal("Pressure,f", Scalar<string>("SELECT concat_ws(',', s.SettingName, p.IsDataDriven) FROM PrescriptionSetting s JOIN Prescription p USING (PrescriptionID)"));
            // Only attempts 4 and 5 have a failure row whose requeued item took the very next
            // queue id.
            Assert.Equal("4,1;5,1", Scalar<string>("SELECT string_agg(concat_ws(',', f.RecalculationAttempt, f.PatientID), ';' ORDER BY f.RecalculationAttempt) " +
                "FROM FailedPatientRecalculation f WHERE f.RequeuedQueueID = f.PatientRecalculationQueueID + 1"));

            // An affected user data measure keeps the attempt count.
            RecalculationItem affected = new RecalculationItem { QueueID = 50, PatientID = 2, RecalculationTypeID = 1, RecalculationAttempt = 2 };
            // ReprocessQueueItem reports true for this status and queues a new row.
            Assert.True(PatientRecalculation.ReprocessQueueItem(affected, RecalculationErrorStatus.AffectedUserDataMeasureFound));
            // Only this row is left, so the failed conversion items were all removed. Patient 2
            // has no Patient row, so CompanyID is null and drops out, and the attempt stays at 2.
            Assert.Equal("2,1,2", Scalar<string>(QueueRows));
        }

        [Fact]
        public void RecoverStalledRecalculationJobs_UnlocksOnlyItemsLockedLongerThanTheTimeout()
        {
            long stalled = PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, null, null, null);
            PatientRecalculation.AddPatientToRecalculationQueue(2, RecalculationTypes.DataRecalculate, null, null, null);
            Assert.Equal(2, PatientRecalculation.GetPatientRecalculationQueueItems(10, 1).Count);
            // Only this item's lock is backdated past the 2-hour timeout given below. The other
            // keeps a fresh lock.
            Execute("UPDATE PatientRecalculationQueue SET LockedTime = localtimestamp - interval '3 hours' WHERE PatientRecalculationQueueID = $1", stalled);

            // An unlock that fails recovers nothing, and its error is logged.
            Execute("CREATE OR REPLACE FUNCTION RefuseUpdate() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'update refused'; END $$ LANGUAGE plpgsql; " +
                "CREATE OR REPLACE TRIGGER RefuseUpdate BEFORE UPDATE ON PatientRecalculationQueue FOR EACH ROW EXECUTE FUNCTION RefuseUpdate()");
            // Log writes to Console.Error, so standard error is swapped for a StringWriter to
            // capture the logged error.
            TextWriter standardError = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                // The trigger makes the unlock update fail; the method returns an empty list
                // instead of throwing.
                Assert.Empty(PatientRecalculation.RecoverStalledRecalculationJobs(2));
            }
            finally
            {
                // Dropping the function with CASCADE also drops the trigger that uses it, so later
                // updates work again.
                Console.SetError(standardError);
                Execute("DROP FUNCTION RefuseUpdate() CASCADE");
            }
            Assert.Contains("update refused", log.ToString());

            // With the trigger gone, only the item locked for three hours is recovered.
            Assert.Equal(new[] { stalled }, PatientRecalculation.RecoverStalledRecalculationJobs(2));
            // The recovered item is no longer locked, so a second call finds nothing.
            Assert.Empty(PatientRecalculation.RecoverStalledRecalculationJobs(2));
            // The unlocked item can be handed out again, while the freshly locked one still
            // cannot.
            Assert.Equal(new[] { stalled }, PatientRecalculation.GetPatientRecalculationQueueItems(10, 1).Select(item => item.QueueID));
        }

        [Fact]
        public void RecalculationStatus_OfOfficeAndPatient_WhileWaitingAndAfterwards()
        {
            // Office 100 holds patients 1 and 2, and patient 3 is in office 200.
            Execute("INSERT INTO Patient (PatientID, CompanyID, OfficeID) VALUES (1, 10, 100), (2, 10, 100), (3, 10, 200)");
            PatientRecalculation.AddPatientToRecalculationQueue(3, RecalculationTypes.DataRecalculate, null, null, null);
            long oldest = PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.DataRecalculate, null, null, null);
            PatientRecalculation.AddPatientToRecalculationQueue(1, RecalculationTypes.AggregateDataRecalc, null, null, null);
            bool isRecalculating, isLocked;
            int percentComplete;
            long placeInQueue, queueId;

            Assert.True(PatientRecalculation.GetOfficeRecalculationStatus(100, out isRecalculating, out percentComplete));
            // One of office 100's two patients has queued work, so the office is 50 percent
            // complete.
            Assert.Equal((true, 50), (isRecalculating, percentComplete));
            PatientRecalculation.GetPatientRecalculationStatus(1, true, out isRecalculating, out placeInQueue, out isLocked, out queueId);
            // With true, patient 1's oldest item is reported at place 1 and unlocked.
            Assert.Equal((true, 1L, false, oldest), (isRecalculating, placeInQueue, isLocked, queueId));
            // Locks all three queued items, patient 1's included.
            PatientRecalculation.GetPatientRecalculationQueueItems(10, 1);
            PatientRecalculation.GetPatientRecalculationStatus(1, false, out isRecalculating, out placeInQueue, out isLocked, out queueId);
            // Once locked, the item reports place 0 and isLocked true.
            Assert.Equal((true, 0L, true, oldest), (isRecalculating, placeInQueue, isLocked, queueId));

            Execute("DELETE FROM PatientRecalculationQueue WHERE PatientID = 1");
            // Patient 3's remaining item belongs to office 200 and does not count for office 100.
            Assert.True(PatientRecalculation.GetOfficeRecalculationStatus(100, out isRecalculating, out percentComplete));
            Assert.Equal((false, 100), (isRecalculating, percentComplete));
            PatientRecalculation.GetPatientRecalculationStatus(1, true, out isRecalculating, out placeInQueue, out isLocked, out queueId);
            // With nothing queued, every output is false or 0.
            Assert.Equal((false, 0L, false, 0L), (isRecalculating, placeInQueue, isLocked, queueId));
        }

        [Fact]
        public void UnreachableDatabase_GivesFalseStatusesAndAnEmptyRecovery()
        {
            // Port 1 points the library at a database it cannot reach.
            SetSetting("ConnectionString", "Host=localhost;Port=1;Username=recalc;Password=recalc;Database=recalculation");
            try
            {
                bool isRecalculating;
                int percentComplete;
                RecalculationErrorStatus status;
                // The status calls report failure by returning false instead of throwing.
                Assert.False(PatientRecalculation.GetOfficeRecalculationStatus(100, out isRecalculating, out percentComplete));
                Assert.False(PatientRecalculation.RecalculateTherapyDataByPatient(1, RecalculationTypes.DataRecalculate, TimeSpan.FromDays(5), out status));
                // The therapy recalculation also sets its error status.
                Assert.Equal(RecalculationErrorStatus.BL_TherapyRecalc_Error, status);
                Assert.Empty(PatientRecalculation.RecoverStalledRecalculationJobs(2));
            }
            finally
            {
                // The setting is reset so later tests don't inherit the unreachable connection
                // string.
                SetSetting("ConnectionString", null);
            }
        }

        [Fact]
        public void CleanSummarizedDataCache_DeletesRowsOlderThanTheSettingOrTheDaysGiven()
        {
            // The rows are 40 days, 10 days and 0 days old.
            Execute("INSERT INTO SummarizedDataCache (PatientID, CreatedTime) VALUES (1, localtimestamp - interval '40 days'), (2, localtimestamp - interval '10 days'), (3, localtimestamp)");

            // Without an argument, the cutoff comes from configuration. It removes the 40-day row
            // and keeps the 10-day one, so it lies between those ages.
            PatientRecalculation.CleanSummarizedDataCache();
            Assert.Equal("2,3", Scalar<string>("SELECT string_agg(PatientID::text, ',' ORDER BY PatientID) FROM SummarizedDataCache"));
            // A 5-day cutoff also removes the 10-day row.
            PatientRecalculation.CleanSummarizedDataCache(5);
            Assert.Equal("3", Scalar<string>("SELECT string_agg(PatientID::text, ',' ORDER BY PatientID) FROM SummarizedDataCache"));
        }
    }
}
