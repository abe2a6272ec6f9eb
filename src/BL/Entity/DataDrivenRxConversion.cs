using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using Encore.DAL.Interface.PatientTherapyData;
using Encore.DI;
using Encore.Logger;

namespace Encore.BL.Entity
{
    /// <summary>
    /// Converts prescriptions from fixed setting columns into data-driven name/value settings.
    /// </summary>
    public static class DataDrivenRxConversion
    {
        /// <summary>The prescription columns that hold settings; each becomes a setting of its name.</summary>
        private static readonly string[] SettingColumns = { "TherapyMode", "Pressure" };

        private static ITherapyDeviceDataAccess itddal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

        /// <summary>
        /// In one transaction, gives each of the patient's prescriptions that is not data-driven yet
        /// one setting for each setting column that holds a value, as invariant-culture text, and marks
        /// it data-driven. A converted prescription is left alone.
        /// </summary>
        /// <param name="patientId">The patient.</param>
        /// <returns>True on success, also with nothing to convert; false when it failed and nothing was written.</returns>
        public static bool ConvertDataDrivenPrescriptionData(int patientId)
        {
            try
            {
                Dictionary<int, IDictionary<string, string>> settingsByPrescriptionId = new Dictionary<int, IDictionary<string, string>>();
                foreach (DataRow prescription in itddal.GetPrescriptionsByPatientID(patientId).Rows)
                {
                    if ((bool)prescription["IsDataDriven"])
                    {
                        continue;
                    }
                    Dictionary<string, string> settings = new Dictionary<string, string>();
                    foreach (string column in SettingColumns)
                    {
                        if (prescription[column] != DBNull.Value)
                        {
                            settings.Add(column, Convert.ToString(prescription[column], CultureInfo.InvariantCulture));
                        }
                    }
                    settingsByPrescriptionId.Add((int)prescription["PrescriptionID"], settings);
                }
                itddal.ConvertPrescriptionsToDataDriven(settingsByPrescriptionId);
                return true;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error converting the prescriptions of patient " + patientId + " to data-driven settings.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                return false;
            }
        }
    }
}
