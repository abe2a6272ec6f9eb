/*
 * Reads and rewrites one patient's therapy rows in PostgreSQL through the static Database helper,
 * with every query keyed by PatientID or PrescriptionID. The two lookups return single Patient
 * columns as integers. The day-summary pair works as read-then-replace: the summaries come back
 * sorted by date, and the replace removes a date range and writes new rows. Statistics and
 * compliance are upserts, so each patient keeps at most one row in those tables. The two
 * multi-statement writes run inside Database.InTransaction on the connection it passes in, so all
 * of their statements share that connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Encore.DAL.Interface.PatientTherapyData;

namespace Encore.DAL
{
    /// <summary>
    /// PostgreSQL data access of a patient's therapy data.
    /// </summary>
    public class TherapyDeviceDataAccess : ITherapyDeviceDataAccess
    {
        /// <inheritdoc />
        public int GetCompanyIDWithPatientId(int patientId)
        {
            // If the scalar comes back as a plain null, Convert.ToInt32 yields 0 rather than
            // throwing.
            return Convert.ToInt32(Database.Scalar("SELECT CompanyID FROM Patient WHERE PatientID = @patientId", "patientId", patientId));
        }

        /// <inheritdoc />
        public int GetTimeZoneOffsetMinutes(int patientId)
        {
            return Convert.ToInt32(Database.Scalar("SELECT TimeZoneOffsetMinutes FROM Patient WHERE PatientID = @patientId", "patientId", patientId));
        }

        /// <inheritdoc />
        public IDictionary<DateTime, int> GetTherapyDaySummaries(int patientId)
        {
            // A SortedDictionary hands the caller the days in ascending date order, whatever order
            // the query returns.
            SortedDictionary<DateTime, int> days = new SortedDictionary<DateTime, int>();
            foreach (KeyValuePair<DateTime, int> day in Database.Query(
                "SELECT TherapyDate, UsageMinutes FROM TherapyDaySummary WHERE PatientID = @patientId",
                reader => new KeyValuePair<DateTime, int>(reader.GetDateTime(0), reader.GetInt32(1)), "patientId", patientId))
            {
                // Add throws an ArgumentException if two rows share a TherapyDate.
                days.Add(day.Key, day.Value);
            }
            return days;
        }

        /// <inheritdoc />
        public void ReplaceTherapyDaySummaries(int patientId, int companyId, DateTime? fromDate, IDictionary<DateTime, int> usageMinutesByDay)
        {
            Database.InTransaction(connection =>
            {
                // A null fromDate removes all of the patient's summaries. Otherwise only dates on
                // or after fromDate go, and earlier days stay. The ::date cast gives the parameter
                // a type even when it is null, and it compares whole days.
                Database.Execute(connection,
                    "DELETE FROM TherapyDaySummary WHERE PatientID = @patientId AND (@fromDate::date IS NULL OR TherapyDate >= @fromDate::date)",
                    "patientId", patientId, "fromDate", fromDate);
                // Every given day is inserted, including any before fromDate. The ::date cast
                // drops the key's time of day, and each row also records companyId.
                foreach (KeyValuePair<DateTime, int> day in usageMinutesByDay)
                {
                    Database.Execute(connection,
                        "INSERT INTO TherapyDaySummary (PatientID, CompanyID, TherapyDate, UsageMinutes) VALUES (@patientId, @companyId, @therapyDate::date, @usageMinutes)",
                        "patientId", patientId, "companyId", companyId, "therapyDate", day.Key, "usageMinutes", day.Value);
                }
            });
        }

        /// <inheritdoc />
        public void ReplaceAggregatedDeviceStatistics(int patientId, int therapyDays, int averageUsageMinutes)
        {
            // ON CONFLICT (PatientID) turns the insert into an update of the patient's existing
            // row, so a repeat call overwrites the numbers instead of adding a row.
            Database.Execute(
                "INSERT INTO AggregatedDeviceStatistics (PatientID, TherapyDays, AverageUsageMinutes) VALUES (@patientId, @therapyDays, @average) " +
                "ON CONFLICT (PatientID) DO UPDATE SET TherapyDays = EXCLUDED.TherapyDays, AverageUsageMinutes = EXCLUDED.AverageUsageMinutes",
                "patientId", patientId, "therapyDays", therapyDays, "average", averageUsageMinutes);
        }

        /// <inheritdoc />
        public void ReplaceCMSCompliance(int patientId, DateTime? windowStartDate, int compliantDays, bool isCompliant)
        {
            // Without a window start, the patient's compliance row is deleted and nothing is
            // written, so compliantDays and isCompliant are ignored.
            if (!windowStartDate.HasValue)
            {
                Database.Execute("DELETE FROM CMSCompliance WHERE PatientID = @patientId", "patientId", patientId);
                return;
            }
            // An upsert on PatientID, like the statistics write, so the patient keeps at most one
            // compliance row.
            Database.Execute(
                "INSERT INTO CMSCompliance (PatientID, WindowStartDate, CompliantDays, IsCompliant) VALUES (@patientId, @windowStartDate::date, @compliantDays, @isCompliant) " +
                "ON CONFLICT (PatientID) DO UPDATE SET WindowStartDate = EXCLUDED.WindowStartDate, CompliantDays = EXCLUDED.CompliantDays, IsCompliant = EXCLUDED.IsCompliant",
                "patientId", patientId, "windowStartDate", windowStartDate, "compliantDays", compliantDays, "isCompliant", isCompliant);
        }

        /// <inheritdoc />
        public DataTable GetPrescriptionsByPatientID(int patientId)
        {
            // Returns all Prescription columns, ordered by PrescriptionID so callers see a stable
            // order.
            return Database.Fill("SELECT * FROM Prescription WHERE PatientID = @patientId ORDER BY PrescriptionID", "patientId", patientId);
        }

        /// <inheritdoc />
        public void ConvertPrescriptionsToDataDriven(IDictionary<int, IDictionary<string, string>> settingsByPrescriptionId)
        {
            // For each prescription, its settings are inserted first, then the prescription is
            // flagged IsDataDriven.
            Database.InTransaction(connection =>
            {
                foreach (KeyValuePair<int, IDictionary<string, string>> prescription in settingsByPrescriptionId)
                {
                    foreach (KeyValuePair<string, string> setting in prescription.Value)
                    {
                        // There is no conflict clause, so a setting row that already exists makes
                        // this insert fail. The queue tests use this to force a conversion error.
                        Database.Execute(connection,
                            "INSERT INTO PrescriptionSetting (PrescriptionID, SettingName, SettingValue) VALUES (@prescriptionId, @name, @value)",
                            "prescriptionId", prescription.Key, "name", setting.Key, "value", setting.Value);
                    }
                    // The flag is set only after all of that prescription's settings were inserted
                    // without error.
                    Database.Execute(connection,
                        "UPDATE Prescription SET IsDataDriven = true WHERE PrescriptionID = @prescriptionId", "prescriptionId", prescription.Key);
                }
            });
        }
    }
}
