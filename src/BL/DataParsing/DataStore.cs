using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Encore.DAL.Interface;
using Encore.DAL.Interface.PatientTherapyData;
using Encore.DataContainers;
using Encore.DI;
using Encore.Logger;

namespace Encore.BL.DataParsing
{
    /// <summary>
    /// Rebuilds the data summarized from a patient's device sessions: the therapy day summaries
    /// and the aggregated device statistics.
    /// </summary>
    public static class DataStore
    {
        private static IPatientRecalculationDataAccess iprda = (IPatientRecalculationDataAccess)DIContext.GetObject("PatientRecalculationDataAccess");
        private static ITherapyDeviceDataAccess itddal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

        /// <summary>
        /// Replaces all the patient's therapy days with ones rebuilt from the patient's device sessions
        /// of the company. A time zone change is recalculated the same way as any other type.
        /// </summary>
        /// <returns>True with Success; false with BL_TherapyRecalc_Error when it failed and nothing was written.</returns>
        public static bool RecalculateTherapyDataByPatient(int patientId, RecalculationTypes recalcType, int companyId, out RecalculationErrorStatus status)
        {
            return RecalculateTherapyDays(patientId, companyId, null, out status);
        }

        /// <summary>
        /// Rebuilds the patient's therapy days from the therapy day of now less amountOfDataToRecalc on;
        /// older days stay as they are.
        /// </summary>
        /// <returns>True with Success; false with BL_TherapyRecalc_Error when it failed and nothing was written.</returns>
        public static bool RecalculateTherapyDataByPatient(int patientId, RecalculationTypes recalcType, TimeSpan amountOfDataToRecalc, out RecalculationErrorStatus status)
        {
            return RecalculateTherapyDays(patientId, null, amountOfDataToRecalc, out status);
        }

        /// <summary>
        /// Replaces the patient's aggregated device statistics: the number of therapy days with use
        /// and their average use, in whole minutes rounded down.
        /// </summary>
        /// <returns>True with Success; false with BL_AggregateRecalc_Error when it failed and nothing was written.</returns>
        public static bool RecalculateAggregateDataByPatient(int patientId, out RecalculationErrorStatus status)
        {
            try
            {
                int therapyDays = 0, totalMinutes = 0;
                foreach (int usageMinutes in itddal.GetTherapyDaySummaries(patientId).Values)
                {
                    if (usageMinutes > 0)
                    {
                        therapyDays++;
                        totalMinutes += usageMinutes;
                    }
                }
                itddal.ReplaceAggregatedDeviceStatistics(patientId, therapyDays, therapyDays == 0 ? 0 : totalMinutes / therapyDays);
                status = RecalculationErrorStatus.Success;
                return true;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error recalculating the aggregated device statistics of patient " + patientId, ex, MethodBase.GetCurrentMethod().DeclaringType);
                status = RecalculationErrorStatus.BL_AggregateRecalc_Error;
                return false;
            }
        }

        /// <summary>
        /// The therapy day that a UTC time falls on for a patient: local time is UTC plus the
        /// patient's offset, and a therapy day runs from noon to noon, named after the day it starts on.
        /// </summary>
        private static DateTime TherapyDay(DateTime utcTime, int timeZoneOffsetMinutes)
        {
            return utcTime.AddMinutes(timeZoneOffsetMinutes).AddHours(-12).Date;
        }

        private static bool RecalculateTherapyDays(int patientId, int? companyId, TimeSpan? amountOfDataToRecalc, out RecalculationErrorStatus status)
        {
            try
            {
                int company = companyId ?? itddal.GetCompanyIDWithPatientId(patientId);
                int offsetMinutes = itddal.GetTimeZoneOffsetMinutes(patientId);
                DateTime? fromDay = amountOfDataToRecalc.HasValue ? TherapyDay(DateTime.UtcNow - amountOfDataToRecalc.Value, offsetMinutes) : (DateTime?)null;

                // A session's whole minutes count toward the therapy day it starts on.
                SortedDictionary<DateTime, int> usageMinutesByDay = new SortedDictionary<DateTime, int>();
                DataTable sessions;
                iprda.GetDeviceSessionsByPatient(patientId, out sessions);
                foreach (DataRow session in sessions.Rows)
                {
                    DateTime start = (DateTime)session["SessionStartTime"];
                    DateTime day = TherapyDay(start, offsetMinutes);
                    if ((int)session["CompanyID"] != company || (fromDay.HasValue && day < fromDay.Value))
                    {
                        continue;
                    }
                    int minutes;
                    usageMinutesByDay.TryGetValue(day, out minutes);
                    usageMinutesByDay[day] = minutes + (int)((DateTime)session["SessionEndTime"] - start).TotalMinutes;
                }

                itddal.ReplaceTherapyDaySummaries(patientId, company, fromDay, usageMinutesByDay);
                status = RecalculationErrorStatus.Success;
                return true;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error recalculating the therapy days of patient " + patientId, ex, MethodBase.GetCurrentMethod().DeclaringType);
                status = RecalculationErrorStatus.BL_TherapyRecalc_Error;
                return false;
            }
        }
    }
}
