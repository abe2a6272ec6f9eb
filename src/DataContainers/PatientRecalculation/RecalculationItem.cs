using System;

namespace Encore.DataContainers.PatientRecalculation
{
    /// <summary>
    /// One row of the patient recalculation queue.
    /// </summary>
    public class RecalculationItem
    {
        /// <summary>The queue row's id.</summary>
        public long QueueID { get; set; }
        /// <summary>The patient to recalculate.</summary>
        public int PatientID { get; set; }
        /// <summary>The patient's company.</summary>
        public int CompanyID { get; set; }
        /// <summary>The RecalculationTypes value of the work.</summary>
        public int RecalculationTypeID { get; set; }
        /// <summary>How many times the work was tried before.</summary>
        public int RecalculationAttempt { get; set; }
        /// <summary>The start of the span to recalculate, or null for no span.</summary>
        public DateTime? StartTime { get; set; }
        /// <summary>The end of the span to recalculate, or null for no span.</summary>
        public DateTime? EndTime { get; set; }
    }
}
