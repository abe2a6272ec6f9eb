namespace Encore.DataContainers
{
    /// <summary>
    /// The kinds of work a recalculation queue item asks for; the values are stored as RecalculationTypeID.
    /// </summary>
    public enum RecalculationTypes
    {
        /// <summary>Rebuild the patient's therapy day summaries.</summary>
        DataRecalculate = 1,
        /// <summary>Rebuild the therapy day summaries after the patient's time zone changed.</summary>
        TherapyTimeZoneChanged = 2,
        /// <summary>Recalculate the patient's Best-30-in-90 CMS compliance.</summary>
        CMSConformanceAvailableOnROC = 3,
        /// <summary>Re-encode the patient's stored blobs into the configured compression types.</summary>
        TherapyDataRecompression = 4,
        /// <summary>Convert the patient's prescriptions into data-driven settings.</summary>
        DataDrivenPrescriptionConversion = 5,
        /// <summary>Recalculate the patient's aggregated device statistics.</summary>
        AggregateDataRecalc = 6
    }
}
