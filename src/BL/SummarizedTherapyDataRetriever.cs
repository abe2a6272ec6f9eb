using System;
using System.Collections.Generic;
using System.Linq;
using Encore.CoreExceptions;
using Encore.DAL.Interface.PatientTherapyData;
using Encore.DataContainers;
using Encore.DI;

namespace Encore.BL
{
    /// <summary>
    /// Computes compliance from a patient's therapy day summaries.
    /// </summary>
    public static class SummarizedTherapyDataRetriever
    {
        private const int ComplianceDays = 90;
        private const int WindowDays = 30;
        private const int CompliantUsageMinutes = 240;
        private const int RequiredCompliantDays = 21;

        private static ITherapyDeviceDataAccess itddal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

        /// <summary>
        /// Stores the patient's Best-30-in-90 CMS compliance: over the 90 days from the first therapy
        /// day, the 30-day window with the most days of at least 240 minutes of use (the earliest on a
        /// tie), compliant with 21 such days or more. A patient with no therapy days has none.
        /// Errors are thrown to the caller.
        /// </summary>
        /// <param name="patientId">The patient.</param>
        /// <param name="recalculateTherapyDays">Rebuild the patient's therapy days first.</param>
        public static void UpdateBest30in90DaysCompliance(int patientId, bool recalculateTherapyDays)
        {
            RecalculationErrorStatus status;
            if (recalculateTherapyDays && !PatientRecalculation.RecalculateTherapyDataByPatient(patientId, RecalculationTypes.DataRecalculate, out status))
            {
                throw new EncoreSystemException("The therapy days of patient " + patientId + " could not be recalculated: " + status);
            }

            IDictionary<DateTime, int> usageMinutesByDay = itddal.GetTherapyDaySummaries(patientId);
            if (usageMinutesByDay.Count == 0)
            {
                itddal.ReplaceCMSCompliance(patientId, null, 0, false);
                return;
            }

            DateTime firstDay = usageMinutesByDay.Keys.Min();
            DateTime bestStart = firstDay;
            int bestCount = -1;
            for (int offset = 0; offset <= ComplianceDays - WindowDays; offset++)
            {
                DateTime windowStart = firstDay.AddDays(offset);
                int count = 0;
                for (int day = 0; day < WindowDays; day++)
                {
                    int minutes;
                    if (usageMinutesByDay.TryGetValue(windowStart.AddDays(day), out minutes) && minutes >= CompliantUsageMinutes)
                    {
                        count++;
                    }
                }
                if (count > bestCount)
                {
                    bestStart = windowStart;
                    bestCount = count;
                }
            }

            itddal.ReplaceCMSCompliance(patientId, bestStart, bestCount, bestCount >= RequiredCompliantDays);
        }
    }
}
