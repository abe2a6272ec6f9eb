/*
 * Checks that the data-driven prescription conversion writes one setting row for each non-null
 * prescription value, and that running it again adds nothing.
 */
using Encore.DataContainers;
using Xunit;

namespace Recalculation.Tests
{
    public class PrescriptionTests : TestDatabase
    {
        [Fact]
        public void DataDrivenPrescriptionConversion_AddsASettingForEachValue_Once()
        {
            // Patient 1 has two prescriptions, one with a null Pressure. Prescription 3 belongs to
            // patient 2.
            Execute("INSERT INTO Prescription (PrescriptionID, PatientID, TherapyMode, Pressure) VALUES (1, 1, 'CPAP', 10.5), (2, 1, 'APAP', NULL), (3, 2, 'CPAP', 8)");
            const string Settings = "SELECT string_agg(concat_ws(',', s.PrescriptionID, s.SettingName, s.SettingValue), ';' ORDER BY s.PrescriptionID, s.SettingName) FROM PrescriptionSetting s";

            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.DataDrivenPrescriptionConversion));
            // The second run for the same patient must succeed without adding duplicate settings.
            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.DataDrivenPrescriptionConversion));
            // This run reports Success, yet prescription 3 stays unconverted, as the last
            // assertion shows.
            Assert.Equal(RecalculationErrorStatus.Success, Process(3, RecalculationTypes.DataDrivenPrescriptionConversion));

            // The null Pressure of prescription 2 yields no setting, and each setting is named
            // after its column.
            Assert.Equal("1,Pressure,10.5;1,TherapyMode,CPAP;2,TherapyMode,APAP", Scalar<string>(Settings));
            // PostgreSQL prints booleans as t and f.
            Assert.Equal("1,t;2,t;3,f", Scalar<string>("SELECT string_agg(concat_ws(',', PrescriptionID, IsDataDriven), ';' ORDER BY PrescriptionID) FROM Prescription"));
        }
    }
}
