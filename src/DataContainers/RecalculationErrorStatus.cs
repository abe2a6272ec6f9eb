namespace Encore.DataContainers
{
    /// <summary>
    /// The outcome of processing a recalculation queue item.
    /// </summary>
    public enum RecalculationErrorStatus
    {
        /// <summary>The work completed.</summary>
        Success = 0,
        /// <summary>The item's RecalculationTypeID names no known type.</summary>
        InvalidRecalculationType,
        /// <summary>An affected user data measurement was found; the retry keeps its attempt count.</summary>
        AffectedUserDataMeasureFound,
        /// <summary>The therapy day recalculation failed.</summary>
        BL_TherapyRecalc_Error,
        /// <summary>The CMS compliance recalculation failed.</summary>
        BL_CMSRecalc_Error,
        /// <summary>The aggregated statistics recalculation failed.</summary>
        BL_AggregateRecalc_Error,
        /// <summary>The therapy data recompression failed.</summary>
        BL_TherapyDataRecompression_Error,
        /// <summary>The data-driven prescription conversion failed.</summary>
        BL_DataDrivenRxConversion_Error
    }
}
