using System;
using System.Collections.Generic;
using System.Data;

namespace Encore.DAL.Interface.PatientTherapyData
{
    /// <summary>
    /// Data access of a patient's therapy data: the patient row, the data summarized from the
    /// therapy and the prescriptions.
    /// </summary>
    public interface ITherapyDeviceDataAccess
    {
        /// <summary>The patient's CompanyID.</summary>
        int GetCompanyIDWithPatientId(int patientId);

        /// <summary>The patient's offset from UTC in minutes.</summary>
        int GetTimeZoneOffsetMinutes(int patientId);

        /// <summary>The patient's therapy days and their usage minutes, in date order.</summary>
        IDictionary<DateTime, int> GetTherapyDaySummaries(int patientId);

        /// <summary>In one transaction, deletes the patient's therapy days (from fromDate on, where given) and inserts the days given.</summary>
        void ReplaceTherapyDaySummaries(int patientId, int companyId, DateTime? fromDate, IDictionary<DateTime, int> usageMinutesByDay);

        /// <summary>Replaces the patient's aggregated device statistics.</summary>
        void ReplaceAggregatedDeviceStatistics(int patientId, int therapyDays, int averageUsageMinutes);

        /// <summary>Replaces the patient's CMS compliance; a null windowStartDate leaves the patient without one.</summary>
        void ReplaceCMSCompliance(int patientId, DateTime? windowStartDate, int compliantDays, bool isCompliant);

        /// <summary>The patient's prescriptions.</summary>
        DataTable GetPrescriptionsByPatientID(int patientId);

        /// <summary>In one transaction, inserts each prescription's settings (name to value) and marks it data-driven.</summary>
        void ConvertPrescriptionsToDataDriven(IDictionary<int, IDictionary<string, string>> settingsByPrescriptionId);
    }
}
