using System;
using Encore.BL;
using Encore.DataContainers;
using Encore.DataContainers.PatientRecalculation;

namespace RecalculationWorker
{
    /// <summary>
    /// Does a background worker's part: queues one patient, then takes up to 10 priority-1 queue
    /// items and processes each, printing its queue id, patient, type and status.
    /// </summary>
    public static class Program
    {
        /// <summary>Usage: PATIENT_ID RECALCULATION_TYPE_ID</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- PATIENT_ID RECALCULATION_TYPE_ID");
                return 1;
            }

            PatientRecalculation.AddPatientToRecalculationQueue(int.Parse(args[0]), (RecalculationTypes)int.Parse(args[1]), null, null, null);

            foreach (RecalculationItem item in PatientRecalculation.GetPatientRecalculationQueueItems(10, 1))
            {
                RecalculationErrorStatus status = PatientRecalculation.ProcessQueueItem(item);
                Console.WriteLine("queue " + item.QueueID + ", patient " + item.PatientID + ", type " + item.RecalculationTypeID + ": " + status);
            }
            return 0;
        }
    }
}
