using System;
using System.Collections.Generic;
using System.Data;
using Encore.DataContainers;
using Encore.DataContainers.PatientRecalculation;

namespace Encore.DAL.Interface
{
    /// <summary>
    /// Data access of the patient recalculation queue and of the blob tables that recompression rewrites.
    /// </summary>
    public interface IPatientRecalculationDataAccess
    {
        /// <summary>Locks and returns at most getJobs unlocked items of that priority, oldest first.</summary>
        IList<RecalculationItem> GetPatientRecalculationQueueItems(int getJobs, int priority);

        /// <summary>Whether any patient of the office waits in the queue, and the share (0 to 100) of its patients that do not; false when the query fails.</summary>
        bool GetOfficeRecalculationStatus(int officeId, out bool isRecalculating, out int percentComplete);

        /// <summary>The state of the patient's oldest queue item; placeInQueue counts the items of its priority ahead of it, only when getPlaceInQueue.</summary>
        void GetPatientRecalculationStatus(int patientId, bool getPlaceInQueue, out bool isRecalculating, out long placeInQueue, out bool isLocked, out long queueId);

        /// <summary>Records a failed item and the queue id it was requeued as.</summary>
        void InsertFailedPatientRecalculation(RecalculationItem item, long queueId);

        /// <summary>The items locked longer ago than the timeout.</summary>
        IList<RecalculationItem> GetStalledRecalculationJobs(int timeOutInHours);

        /// <summary>Queues a patient and returns the new queue id; a null attempt leaves the column's default.</summary>
        long AddPatientToRecalculationQueue(int priority, int patientId, RecalculationTypes type, DateTime? startTime, DateTime? endTime, int? recalculationAttempt);

        /// <summary>Queues every patient of the office.</summary>
        void AddPatientsByOfficeToRecalculationQueue(int priority, int officeId, RecalculationTypes type);

        /// <summary>Queues every patient of the company.</summary>
        void AddPatientsByCompanyToRecalculationQueue(int priority, int companyId, RecalculationTypes type);

        /// <summary>Deletes a queue item.</summary>
        void DeleteRecalculationQueueItem(long queueId);

        /// <summary>Clears the lock of the items; true when done.</summary>
        bool UnlockRecalculationQueueItems(IList<long> queueIds);

        /// <summary>Deletes the summarized data cache rows older than the SummarizedCacheExpirationInDays setting.</summary>
        void CleanSummarizedDataCache();

        /// <summary>Deletes the summarized data cache rows older than the given number of days.</summary>
        void CleanSummarizedDataCache(int summarizedCacheExpirationInDays);

        /// <summary>The patient's TherapyDataRepository rows of the company; true when there are any.</summary>
        bool GetTherapyDataRepositoryByPatientID(int patientId, int companyId, out DataTable therapyData);

        /// <summary>The patient's TherapyDayStorage rows; true when there are any.</summary>
        bool GetTherapyDayStorageByPatientID(int patientId, out DataTable therapyDayStorage);

        /// <summary>The patient's TherapySplitDayStorage rows; true when there are any.</summary>
        bool GetTherapySplitDayStorageByPatientID(int patientId, out DataTable therapySplitDayStorage);

        /// <summary>The patient's WaveForm rows; true when there are any.</summary>
        bool GetWaveFormsByPatientID(int patientId, out DataTable waveForms);

        /// <summary>The patient's DeviceSessions rows; true when there are any.</summary>
        bool GetDeviceSessionsByPatient(int patientId, out DataTable deviceSessions);

        /// <summary>Saves the TherapyDataRepository rows changed in memory.</summary>
        void UpdateTherapyDataRepository(DataTable therapyData);

        /// <summary>Saves the TherapyDayStorage rows changed in memory.</summary>
        void UpdateTherapyDayStorage(DataTable therapyDayStorage);

        /// <summary>Saves the TherapySplitDayStorage rows changed in memory.</summary>
        void UpdateTherapySplitDayStorage(DataTable therapySplitDayStorage);

        /// <summary>Saves the WaveForm rows changed in memory.</summary>
        void UpdateWaveForms(DataTable waveForms);

        /// <summary>Saves the DeviceSessions rows changed in memory.</summary>
        void UpdateDeviceSessions(DataTable deviceSessions);
    }
}
