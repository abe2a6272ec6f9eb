/*
 * Checks against the real database how the recalculation types rebuild stored results: daily usage
 * from device sessions, the CMS compliance window and aggregate statistics. Each test seeds rows,
 * runs one recalculation and compares a single string_agg text built from the result table.
 */
using System;
using Encore.BL;
using Encore.DataContainers;
using Xunit;

namespace Recalculation.Tests
{
    public class TherapyTests : TestDatabase
    {
        /// <summary>
        /// One date-ordered CompanyID,date,minutes list lets a single comparison check both which
        /// days exist and their totals.
        /// </summary>
        private const string Days = "SELECT string_agg(concat_ws(',', CompanyID, TherapyDate, UsageMinutes), ';' ORDER BY TherapyDate) FROM TherapyDaySummary WHERE PatientID = 1";

        [Fact]
        public void TherapyRecalculation_BuildsNoonToNoonLocalDays_AndMovesThemOnTimeZoneChange()
        {
            Execute("INSERT INTO Patient (PatientID, CompanyID, TimeZoneOffsetMinutes) VALUES (1, 10, 0)");
            Execute("INSERT INTO TherapyDaySummary VALUES (1, 10, '2026-02-01', 30)");
            Execute("INSERT INTO DeviceSessions (InteractionID, AppSessionID, CompanyID, PatientID, SessionStartTime, SessionEndTime) VALUES " +
                "(1, 1, 10, 1, '2026-03-01 22:00', '2026-03-02 06:00'), (1, 2, 10, 1, '2026-03-02 01:30', '2026-03-02 03:30:59'), " +
                "(1, 3, 10, 1, '2026-03-02 13:00', '2026-03-02 14:00'), (2, 1, 20, 1, '2026-03-03 22:00', '2026-03-04 06:00')");

            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.DataRecalculate));
            // At offset 0, the 22:00 and 01:30 starts both fall in the day running from noon March
            // 1, and the overlapping sessions add: 480 + 120 = 600, with the extra 59 seconds
            // dropped. The company 20 session and the February row do not appear.
            Assert.Equal("10,2026-03-01,600;10,2026-03-02,60", Scalar<string>(Days));

            Execute("UPDATE Patient SET TimeZoneOffsetMinutes = 720");
            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.TherapyTimeZoneChanged));
            // With 720 minutes added, the starts become 10:00, 13:30 and 01:00 the next morning
            // local. The first session stays whole on March 1 at 480, and March 2 gets 120 + 60 =
            // 180.
            Assert.Equal("10,2026-03-01,480;10,2026-03-02,180", Scalar<string>(Days));
        }

        [Fact]
        public void RecalculateTherapyDataByPatient_WithSpan_LeavesOlderDaysAlone()
        {
            DateTime today = DateTime.UtcNow.Date;
            Execute("INSERT INTO Patient (PatientID, CompanyID) VALUES (1, 10)");
            Execute("INSERT INTO TherapyDaySummary VALUES (1, 10, $1, 999), (1, 10, $2, 999)", today.AddDays(-10), today.AddDays(-1));
            Execute("INSERT INTO DeviceSessions (InteractionID, AppSessionID, CompanyID, PatientID, SessionStartTime, SessionEndTime) VALUES (1, 1, 10, 1, $1, $2), (1, 2, 10, 1, $3, $4)",
                today.AddDays(-10).AddHours(13), today.AddDays(-10).AddHours(14), today.AddDays(-1).AddHours(13), today.AddDays(-1).AddHours(15));
            RecalculationErrorStatus status;

            Assert.True(PatientRecalculation.RecalculateTherapyDataByPatient(1, RecalculationTypes.DataRecalculate, TimeSpan.FromDays(5), out status));

            Assert.Equal(RecalculationErrorStatus.Success, status);
            // The day ten days back lies outside the five-day span and keeps its 999. Yesterday
            // becomes 120 from its 13:00 to 15:00 session.
            Assert.Equal("10," + today.AddDays(-10).ToString("yyyy-MM-dd") + ",999;10," + today.AddDays(-1).ToString("yyyy-MM-dd") + ",120", Scalar<string>(Days));
        }

        [Fact]
        public void CMSCompliance_FindsEarliestBest30DayWindowInFirst90Days()
        {
            // Patient 1: 21 days of 4 hours on days 40 to 60; patient 2: 20 days on days 40 to 59;
            // patient 3 has no therapy days and loses its old row.
            Execute("INSERT INTO TherapyDaySummary SELECT p, 10, date '2026-01-01', 60 FROM generate_series(1, 2) p");
            Execute("INSERT INTO TherapyDaySummary SELECT 1, 10, date '2026-01-01' + g, 240 FROM generate_series(40, 60) g");
            Execute("INSERT INTO TherapyDaySummary SELECT 2, 10, date '2026-01-01' + g, 300 FROM generate_series(40, 59) g");
            Execute("INSERT INTO TherapyDaySummary SELECT p, 10, date '2026-01-01' + 91, 600 FROM generate_series(1, 2) p");
            Execute("INSERT INTO CMSCompliance VALUES (3, '2025-01-01', 25, true)");

            foreach (int patientId in new[] { 1, 2, 3 })
            {
                Assert.Equal(RecalculationErrorStatus.Success, Process(patientId, RecalculationTypes.CMSConformanceAvailableOnROC));
            }

            // A 30-day window holding all of days 40 to 60 must start between day 31 and day 40.
            // The earliest, February 1, has 21 four-hour days and passes. Patient 2's days 40 to
            // 59 give January 31 with 20 days, which fails, and patient 3's row is deleted.
            Assert.Equal("1,2026-02-01,21,t;2,2026-01-31,20,f", Scalar<string>(
                "SELECT string_agg(concat_ws(',', PatientID, WindowStartDate, CompliantDays, IsCompliant), ';' ORDER BY PatientID) FROM CMSCompliance"));
        }

        [Fact]
        public void AggregateDataRecalc_StoresDaysWithUseAndTheirAverage()
        {
            Execute("INSERT INTO TherapyDaySummary VALUES (1, 10, '2026-03-01', 300), (1, 10, '2026-03-02', 0), (1, 10, '2026-03-03', 301), (2, 10, '2026-03-01', 50)");
            Execute("INSERT INTO AggregatedDeviceStatistics VALUES (1, 9, 9)");

            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.AggregateDataRecalc));

            // Patient 1's zero-minute day is not counted, (300 + 301) / 2 = 300.5 is stored as
            // 300, and the seeded row is replaced.
            Assert.Equal("1,2,300", Scalar<string>("SELECT string_agg(concat_ws(',', PatientID, TherapyDays, AverageUsageMinutes), ';') FROM AggregatedDeviceStatistics"));
        }
    }
}
