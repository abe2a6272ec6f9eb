using System;
using System.Data;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Encore.Logger;
using Encore.CoreExceptions;
using Encore.Exception;
using Encore.DI;
using Encore.Utilities;
using Encore.DAL.Interface;
using Encore.BL.DataParsing;
using Encore.DAL.Interface.PatientTherapyData;
using Encore.DataContainers;
using Encore.DataContainers.PatientRecalculation;
using Compression;
using Encore.BL.Entity;
namespace Encore.BL
{
    /// <summary>
    /// Class contains methods used for patient recalculation, which is the process of managing data that is summarized off from therapies which consist of:
    /// 	1. Therapy Day summary records
    /// 	2. CMS Compliance Day Summary
    /// 	3. Aggregated Device Statistics
    /// 
    /// Recalculation processes are done within a single transaction, if anything fails - rollback.
    /// Methods are written to be called by an asynchronous component, however, methods can be called anytime a recalc is needed.
    /// Methods are written assuming the calling application implements the following strategy:
    /// 	
    /// 		1. Call GetPatientRecalculationQueueItems and pass that ref to the next method.
    /// 		2. Call ProcessQueueItem and pass the ref to the next method.  All work is done here.
    /// 		3. For transactioned.  Call either Recalculate***By*** methods to process the work in single trans or
    /// 			call DeleteRecalculationQueueItem when work is completed successfully,
    /// 		   or
    /// 			call ReprocessQueueItem and pass a val for attempted retries.
    /// </summary>
    public static class PatientRecalculation
    {
        /// <summary>
        /// Resolved once when the class is first used and shared by every method and thread
        /// afterwards. If the lookup fails, the class cannot be used at all.
        /// </summary>
        private static IPatientRecalculationDataAccess iprda = (IPatientRecalculationDataAccess)DIContext.GetObject("PatientRecalculationDataAccess");

        /// <summary>
        /// Retrieves a collection of queue items ready for processing
        /// </summary>
        /// <param name="getJobs">The number of jobs to return for processing.</param>
        /// <param name="priority">Queues are sorted with the following priority codes:
        ///     0 = Recalculate all data since the last recalc (used for full or partial database reprocess)
        ///     1 = Used for a per-patient recalc for recent therapy days
        ///     2 = Used for all data based recalculations (CMS, Conformance), to process these jobs every X days
        ///     3 = General retries 
        ///     4 = Retries for time zone change dependent recalcs (Therapy or CMS Compliance)
        ///     5 = Recalculation of ALL data for a patient
        ///     6 = Re-processing of aggregated data.  This type will do a DROP/RECALC on the user defined measure tables (priority level 11).
        /// </param>
        /// <returns>A collection of (zero or more) queue items to process.</returns>
        public static IList<RecalculationItem> GetPatientRecalculationQueueItems(int getJobs, int priority)
        {
            return iprda.GetPatientRecalculationQueueItems(getJobs, priority);
        }

        /// <summary>
        /// Returns information about a recalculation in progress for an office
        /// </summary>
        /// <param name="officeId">The office to check for recalculation status.</param>
        /// <param name="isRecalculating">Is the office recalculating</param>
        /// <param name="percentComplete">% of recalculations queued that are complete</param>
        /// <returns>true if operation is successful, false otherwise.</returns>
        public static bool GetOfficeRecalculationStatus(int officeId, out bool isRecalculating, out int percentComplete)
        {
            return iprda.GetOfficeRecalculationStatus(officeId, out isRecalculating, out percentComplete);
        }


        /// <summary>
        /// Returns information about a full recalculation in progress for a patient.  This method is in support of AirView updating the status
        /// bar in the event a user re-logs into the software, allowing recalculation to run async.  AirView calls this method to reconnect and make
        /// it appear recalculation is still running.
        /// </summary>
        /// <param name="patientId">The patientId to check for recalculation status.</param>
        /// <param name="getPlaceInQueue">Flag to tell the method to return the position in queue number.</param>
        /// <param name="isRecalculating">Is the patient recalculating</param>
        /// <param name="placeInQueue">Estimated number of items ahead of patient, so AirView can display a message while recalculating.</param>
        /// <param name="isLocked">Is the patient locked for therapy data recalculation</param>
        /// <param name="queueId">patientRecalculationQueueId for use to display message when recalculation is complete to let user know to reload data to see new therapy days.</param>
        public static void GetPatientRecalculationStatus(int patientId, bool getPlaceInQueue, out bool isRecalculating, out long placeInQueue, out bool isLocked, out long queueId)
        {
            iprda.GetPatientRecalculationStatus(patientId, getPlaceInQueue, out isRecalculating, out placeInQueue, out isLocked, out queueId);
        }

        /// <summary>
        /// Call method after a call to GetPatientRecalculationQueueItems, a collection is returned.  This method is passed a queue item that is processed based upon the
        /// time and date information specified by StartDate and EndDate of the item.  Although this class contains specialized methods that trigger recalculation in their own
        /// transactions, this method is missing transaction boundaries so they can be controlled for polarity within the DataStore methods.
        /// </summary>
        /// <param name="item">The queue item to process.</param>
        /// <returns>Error stats/status of processing the item.</returns>
        public static RecalculationErrorStatus ProcessQueueItem(RecalculationItem item)
        {
            // Status starts as InvalidRecalculationType so an unhandled type reports that status,
            // while result starts true so such an item gets no retry.
            RecalculationErrorStatus status = RecalculationErrorStatus.InvalidRecalculationType;
            bool result = true;
            // The cast is not range-checked, so an ID that matches no listed case lands in
            // default. There result stays true, the item is deleted and it is never requeued.
            switch ((RecalculationTypes)item.RecalculationTypeID)
            {
                case RecalculationTypes.DataRecalculate:
                case RecalculationTypes.TherapyTimeZoneChanged:
                    result = PatientRecalculation.RecalculateTherapyDataByPatient(item.PatientID, (RecalculationTypes)item.RecalculationTypeID, out status);
                    if (!result)
                    {
                        Log.LogError("Could not process therapy data recalculation or time zone change for patient " + item.PatientID + " attempt: " + item.RecalculationAttempt, MethodBase.GetCurrentMethod().DeclaringType);
                    }
                    break;

                case RecalculationTypes.CMSConformanceAvailableOnROC:
                    result = RecalculateCMSStatsByPatient(item, out status);
                    if (!result)
                    {
                        Log.LogError("Could not process CMS Recalculation for patient " + item.PatientID + " attempt: " + item.RecalculationAttempt, MethodBase.GetCurrentMethod().DeclaringType);
                    }
                    break;

                case RecalculationTypes.TherapyDataRecompression:
                    // BST-349 - Patient Recalc - Recompression of Therapy Data to match the current values saved to database
                    result = PatientRecalculation.RecompressTherapyDataByPatient(item, out status);
                    if (!result)
                    {
                        Log.LogError("Could not process Therapy Data Recompression for patient " + item.PatientID + " attempt: " + item.RecalculationAttempt, MethodBase.GetCurrentMethod().DeclaringType);
                    }

                    break;
                case RecalculationTypes.DataDrivenPrescriptionConversion:
                    result = ConvertDataDrivenPrescriptionData(item, out status);
                    if (!result)
                    {
                        Log.LogError("Could not process Data Driven Prescription Conversion for patient " + item.PatientID + " attempt: " + item.RecalculationAttempt, MethodBase.GetCurrentMethod().DeclaringType);
                    }
                    break;
                case RecalculationTypes.AggregateDataRecalc:
                    // BST-2115 - Single patient must be re-recalcualted and hooked into the recalc utility
                    result = PatientRecalculation.RecalculateAggregateData(item, out status);
                    if (!result)
                    {
                        Log.LogError("Could not process Aggregate Date Recalculation for patient " + item.PatientID + " attempt: " + item.RecalculationAttempt, MethodBase.GetCurrentMethod().DeclaringType);
                    }

                    break;
                default:
                    status = RecalculationErrorStatus.InvalidRecalculationType;
                    break;
            }

            //
            // remove the queue item before reque, in the cases that we need to
            // in case of a re-process act
            //
            DeleteRecalculationQueueItem(item.QueueID);

            //
            // see if a retry needs to happen
            //
            if (!result)
            {
                ReprocessQueueItem(item, status);
            }

            return status;
        }

        /// <summary>
        /// Any exception from the compliance update is logged and turned into false plus
        /// BL_CMSRecalc_Error, which lets ProcessQueueItem schedule a retry.
        /// </summary>
        private static bool RecalculateCMSStatsByPatient(RecalculationItem item, out RecalculationErrorStatus status)
        {
            bool returnValue = true;

            try
            {
                // The second argument is passed as false here for every queue-driven CMS
                // recalculation.
                SummarizedTherapyDataRetriever.UpdateBest30in90DaysCompliance(item.PatientID, false);

                status = RecalculationErrorStatus.Success;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error processing Best 30 in 90 Compliance.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                returnValue = false;
                status = RecalculationErrorStatus.BL_CMSRecalc_Error;
            }

            return returnValue;
        }


        /// <summary>
        /// Method passed a queueitem that inserts the item back onto the queue for re-processing again.    
        /// </summary>
        /// <param name="item">The queue item to process.</param>
        /// <param name="lastRecalcStatus">The status of the last recalculation.</param>
        /// <returns>True if operation completed successfully; otherwise false.</returns>
        public static bool ReprocessQueueItem(RecalculationItem item, RecalculationErrorStatus lastRecalcStatus)
        {
            bool returnValue = true;
            // Requeueing happens only while the attempt count is below 6. An item at 6 or more is
            // dropped silently, and the method still returns true. Example: an item failing on
            // attempt 5 is requeued with 6, and its next failure ends the chain.
            if (item.RecalculationAttempt < 6)
            {
                try
                {
                    int attempts = item.RecalculationAttempt;

                    //
                    // Bug#59195
                    // don't increment attempts where an affected user data measurement operation is encountered,
                    // however addition was made to not retrigger affected user reporting from within the method to avoid
                    // an infinite loop.
                    //
                    if (lastRecalcStatus != RecalculationErrorStatus.AffectedUserDataMeasureFound)
                    {
                        attempts++;
                    }

                    //
                    // valid attempts remaining, build up new queue item
                    // send new queue item into processing
                    //
                    long queueId = PatientRecalculation.AddPatientToRecalculationQueue(item.PatientID, (RecalculationTypes)item.RecalculationTypeID
                        , item.StartTime, item.EndTime, attempts);

                    // The failure is recorded against the new queue ID, which ties the failed run
                    // to the row that retries it.
                    iprda.InsertFailedPatientRecalculation(item, queueId);
                }
                catch (System.Exception error)
                {
                    // Returns false only when requeueing itself threw. The patient's job is then
                    // lost from the queue, because the original row was already deleted by the
                    // caller.
                    returnValue = false;
                    Log.LogError("Failed to reprocess queue item " + item.QueueID + ", patient: " + item.PatientID, error, MethodBase.GetCurrentMethod().DeclaringType);
                }
            }

            return returnValue;
        }


        /// <summary>
        /// This method finds jobs that are locked for over the passed timeout value and then unlocks them so the jobs can be recovered
        /// by normal worker threads. 
        /// </summary>
        /// <param name="timeOutInHours">Timeout in hours</param>
        /// <returns>null or a list of the queues ids recovered</returns>
        public static IList<long> RecoverStalledRecalculationJobs(int timeOutInHours)
        {
            // The list is created before the try, so callers always get a list and never null. It
            // can be empty, and it is emptied if the query or the unlock throws.
            IList<long> recoveredQueueIds = new List<long>();
            try
            {
                IList<RecalculationItem> stalledJobs = iprda.GetStalledRecalculationJobs(timeOutInHours);

                // With no stalled jobs the unlock call is skipped entirely.
                if (stalledJobs.Count > 0)
                {
                    //
                    // enumerate jobs and put in param for unlock
                    //
                    foreach (RecalculationItem stalledJob in stalledJobs)
                    {
                        recoveredQueueIds.Add(stalledJob.QueueID);
                    }

                    // All stalled IDs are unlocked in one call. Worker threads can pick those jobs
                    // up again, with their attempt counts unchanged.
                    UnlockRecalculationQueueItems(recoveredQueueIds);
                }
            }
            catch (System.Exception error)
            {
                recoveredQueueIds.Clear();
                Log.LogError("Could not recover stalled jobs.", error, MethodBase.GetCurrentMethod().DeclaringType);
            }
            return recoveredQueueIds;
        }


        /// <summary>
        /// Queues up a patient for recalculation based upon the specified type and time span of data.
        /// </summary>
        /// <param name="patientId">The patient to queue.</param>
        /// <param name="type">The type of recalculation. The following should be called from the same transaction:
        /// 	PatientRecalculation.AddPatientToRecalculationQueue(patientId, RecalculationTypes.RecalcCMSCompliance);
        /// 	PatientRecalculation.AddPatientToRecalculationQueue(patientId, RecalculationTypes.RecalcDataAggregation);
        /// </param>
        /// <param name="startTime">The start date.</param>
        /// <param name="endTime">The end date.</param>
        /// <param name="recalculationAttempt">The attempt value to place in the attempts column.  Pass null to let the system set the default.</param>
        /// <returns>The queueId for the inserted row.</returns>
        public static long AddPatientToRecalculationQueue(int patientId, RecalculationTypes type, DateTime? startTime, DateTime? endTime, int? recalculationAttempt)
        {
            // The span must be all or nothing: both times null means no span, and exactly one null
            // is rejected before anything is queued.
            if ((!startTime.HasValue && endTime.HasValue) || (startTime.HasValue && !endTime.HasValue))
            {
                throw new EncoreSystemException("When supplying a timespan, both startTime and endTime must be supplied");
            }

            // A null recalculationAttempt is passed through as is, leaving the default to the data
            // layer.
            return iprda.AddPatientToRecalculationQueue(1, patientId, type, startTime, endTime, recalculationAttempt);
        }

        /// <summary>
        /// Inserts all patients for a office to the recalculation queue.
        /// </summary>
        /// <param name="officeId">The office.</param>
        /// <param name="type">The type of recalculation.</param>
        public static void AddPatientsByOfficeToRecalculationQueue(int officeId, RecalculationTypes type)
        {
            iprda.AddPatientsByOfficeToRecalculationQueue(1, officeId, type);
        }

        /// <summary>
        /// Inserts all patients for a company to the recalculation queue.
        /// </summary>
        /// <param name="companyId">The company.</param>
        /// <param name="type">The type of recalculation.</param>
        public static void AddPatientsByCompanyToRecalculationQueue(int companyId, RecalculationTypes type)
        {
            iprda.AddPatientsByCompanyToRecalculationQueue(1, companyId, type);
        }

        /// <summary>
        /// Simple pass through to retrieve method.
        /// </summary>
        /// <param name="queueId">The queue item to clean up.</param>
        public static void DeleteRecalculationQueueItem(long queueId)
        {
            iprda.DeleteRecalculationQueueItem(queueId);
        }

        public static bool RecalculateTherapyDataByPatient(int patientId, RecalculationTypes recalcType, out RecalculationErrorStatus status)
        {
            status = RecalculationErrorStatus.Success;

            // The company ID is looked up per call because the DataStore overload needs it and the
            // queue item is not passed here.
            ITherapyDeviceDataAccess itddal = (ITherapyDeviceDataAccess)DIContext.GetObject("TherapyDeviceDataAccess");

            int companyId = itddal.GetCompanyIDWithPatientId(patientId);

            return DataStore.RecalculateTherapyDataByPatient(patientId, recalcType, companyId, out status);
        }

        /// <summary>
        /// This overload limits the work to amountOfDataToRecalc instead of looking up the company.
        /// </summary>
        public static bool RecalculateTherapyDataByPatient(int patientId, RecalculationTypes recalcType, TimeSpan amountOfDataToRecalc, out RecalculationErrorStatus status)
        {
            status = RecalculationErrorStatus.Success;
            return DataStore.RecalculateTherapyDataByPatient(patientId, recalcType, amountOfDataToRecalc, out status);
        }


        /// <summary>
        /// BST-349 - Patient Recalc - Recompression of Therapy Data to match the current values saved to database
        /// This method will Recompress Therapy Data to match the current values saved to database. 2 variables defined in AdminTool-AdvancedSettings page are used to get setting for recompression
        /// </summary>
        /// <param name="item"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private static bool RecompressTherapyDataByPatient(RecalculationItem item, out RecalculationErrorStatus status)
        {
            bool returnValue = true;
            try
            {

                CompressionTypes defaultCompressionType, summarizedDayCompressionType, summarizedSessionCompressionType, summarizedSplitDayCompressionType, therapyDataCompressionType, waveformCompressionType;
                CompressionTypes existingCompressionType;
                bool recompressDeviceSessions, recompressTherapyDays, recompressPatientTherapyData, recompressWaveform;
                // Each per-table type falls back to CompressionType, which itself defaults to Gzip
                // when unset. Changing only CompressionType therefore moves every table that has
                // no setting of its own.
                defaultCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("CompressionType", (int)CompressionTypes.Gzip);
                summarizedDayCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("SummarizedDayCompressionType", (int)defaultCompressionType); // CompressionTypes.Gzip
                summarizedSessionCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("SummarizedSessionCompressionType", (int)defaultCompressionType); // CompressionTypes.Gzip
                summarizedSplitDayCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("SummarizedSplitDayCompressionType", (int)defaultCompressionType); // CompressionTypes.Gzip
                therapyDataCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("TherapyDataCompressionType", (int)defaultCompressionType); // CompressionTypes.Gzip
                waveformCompressionType = (CompressionTypes)Encore.Utilities.Config.GetInt("WaveformDataCompressionType", (int)defaultCompressionType); // CompressionTypes.Gzip

                // Flags are read as integers: 0 means off and any other value means on. Example: a
                // setting of 2 turns recompression on.
                recompressDeviceSessions = Convert.ToBoolean(Encore.Utilities.Config.GetInt("RecompressDeviceSessions", 1)); // true
                recompressTherapyDays = Convert.ToBoolean(Encore.Utilities.Config.GetInt("RecompressTherapyDays", 1)); // true
                recompressPatientTherapyData = Convert.ToBoolean(Encore.Utilities.Config.GetInt("RecompressPatientTherapyData", 1)); // true
                recompressWaveform = Convert.ToBoolean(Encore.Utilities.Config.GetInt("RecompressWaveform", 1)); // true

                DataTable therapyData = null, therapyDayStorage = null, therapySplitDayStorage = null, waveform = null, deviceSessions = null;
                // A table whose flag is off is never read. Its has* value stays false and its
                // DataTable stays null.
                bool hasTherapyData = recompressPatientTherapyData ? PatientRecalculation.iprda.GetTherapyDataRepositoryByPatientID(item.PatientID, item.CompanyID, out therapyData) : false;
                // Day and split-day storage share the RecompressTherapyDays flag, so they are
                // always recompressed together.
                bool hasTherapyDayStorage = recompressTherapyDays ? PatientRecalculation.iprda.GetTherapyDayStorageByPatientID(item.PatientID, out therapyDayStorage) : false;
                bool hasTherapySplitDayStorage = recompressTherapyDays ? PatientRecalculation.iprda.GetTherapySplitDayStorageByPatientID(item.PatientID, out therapySplitDayStorage) : false;
                bool hasWaveform = recompressWaveform ? PatientRecalculation.iprda.GetWaveFormsByPatientID(item.PatientID, out waveform) : false;
                bool hasDeviceSessions = recompressDeviceSessions ? PatientRecalculation.iprda.GetDeviceSessionsByPatient(item.PatientID, out deviceSessions) : false;


                //get TherapyDataRepository for given Patient and Recompress
                existingCompressionType = 0;

                if (hasTherapyData == true)
                {
                    foreach (DataRow row in therapyData.Rows)
                    {
                        //get existing compression Type for row
                        existingCompressionType = (CompressionTypes)row["CompressionTypeID"];
                        // skip rows with correct compression type

                        if (existingCompressionType != therapyDataCompressionType)
                        {
                            // The edit is opened before the blob is read, so every path below must
                            // close it with EndEdit or CancelEdit.
                            row.BeginEdit(); // IMPORTANT for 'setting new data' to row.

                            //create a new blob in new compression type from existing blob for therapyData
                            byte[] blob = (byte[])row["TherapyData"];
                            byte[] compressedBlob = null;
                            try
                            {
                                byte[] decompressedBlob = DecompressBlob(blob, existingCompressionType);

                                compressedBlob = CompressBlob(decompressedBlob, therapyDataCompressionType);
                            }
                            catch (CompressionException)
                            {
                                Log.LogWarn("Recompression of the blob failed, the blob will remain in the old compression type.", MethodBase.GetCurrentMethod().DeclaringType);
                            }
                            catch (SystemException se)
                            {
                                Log.LogError("A General Error occurred the recompression of the TherapyDataRepository record, CompanyID: " + row["CompanyID"].ToString() + ", InteractionID: " + row["InteractionID"].ToString(), se, MethodBase.GetCurrentMethod().DeclaringType);
                            }

                            // A null or empty result counts as a failed conversion. The type ID
                            // and the blob are only ever changed together, so a row never claims a
                            // type its data is not in.
                            if (compressedBlob != null && compressedBlob.Length > 0)
                            {
                                // Update the compressionType and Blob in existing row in memory (NOT in DB yet)
                                row["CompressionTypeID"] = (int)therapyDataCompressionType;
                                row["TherapyData"] = compressedBlob;
                                row.EndEdit();
                            }
                            else
                            {
                                // Cancelling restores the row's original values for the data layer
                                // that saves the table.
                                row.CancelEdit();
                            }
                        }
                    }
                }

                //get TherapyDayStorage for given Patient and Recompress
                if (hasTherapyDayStorage == true)
                {
                    foreach (DataRow row in therapyDayStorage.Rows)
                    {
                        //get existing compression Type for row
                        existingCompressionType = (CompressionTypes)row["CompressionTypeID"];
                        // skip rows with correct compression type

                        if (existingCompressionType != summarizedDayCompressionType)
                        {
                            row.BeginEdit(); // IMPORTANT step, otherwise data will not be saved to new record.

                            //create a new blob in new compression type from existing blob
                            byte[] blob = (byte[])row["TherapyDayStorageData"];
                            byte[] compressedBlob = null;
                            try
                            {
                                byte[] decompressedBlob = DecompressBlob(blob, existingCompressionType);

                                compressedBlob = CompressBlob(decompressedBlob, summarizedDayCompressionType);
                            }
                            catch (CompressionException)
                            {
                                Log.LogWarn("Recompression of the blob failed, the blob will remain in the old compression type.", MethodBase.GetCurrentMethod().DeclaringType);
                            }
                            catch (SystemException se)
                            {
                                Log.LogError("A General Error occurred the recompression of the TherapyDayStorage record, CompanyID: " + row["CompanyID"].ToString() + ", InteractionID: " + row["InteractionID"].ToString() + ", DayStorageDate: " + row["DayStorageDate"].ToString(), se, MethodBase.GetCurrentMethod().DeclaringType);
                            }

                            if (compressedBlob != null && compressedBlob.Length > 0)
                            {
                                // Update the compressionType and Blob in existing row in memory (NOT in DB yet)
                                row["CompressionTypeID"] = (int)summarizedDayCompressionType;
                                row["TherapyDayStorageData"] = compressedBlob;
                                row.EndEdit();
                            }
                            else
                            {
                                row.CancelEdit();
                            }


                        }
                    }
                }


                //get TherapySplitDayStorage for given Patient and Recompress
                if (hasTherapySplitDayStorage == true)
                {
                    foreach (DataRow row in therapySplitDayStorage.Rows)
                    {
                        //get existing compression Type for row
                        existingCompressionType = (CompressionTypes)row["CompressionTypeID"];
                        // skip rows with correct compression type
                        if (existingCompressionType != summarizedSplitDayCompressionType)
                        {
                            row.BeginEdit(); // IMPORTANT step, otherwise data will not be saved to new record.
                            //create a new blob in new compression type from existing blob
                            byte[] blob = (byte[])row["TherapyDayStorageData"];
                            byte[] compressedBlob = null;
                            try
                            {
                                byte[] decompressedBlob = DecompressBlob(blob, existingCompressionType);

                                compressedBlob = CompressBlob(decompressedBlob, summarizedSplitDayCompressionType);
                            }
                            catch (CompressionException)
                            {
                                Log.LogWarn("Recompression of the blob failed, the blob will remain in the old compression type.", MethodBase.GetCurrentMethod().DeclaringType);
                            }
                            catch (SystemException se)
                            {
                                Log.LogError("A General Error occurred the recompression of the TherapySplitDayStorage record, CompanyID: " + row["CompanyID"].ToString() + ", PatientID: " + row["PatientID"].ToString() + ", DayStorageDate: " + row["DayStorageDate"].ToString(), se, MethodBase.GetCurrentMethod().DeclaringType);
                            }

                            if (compressedBlob != null && compressedBlob.Length > 0)
                            {
                                // Update the compressionType and Blob in existing row in memory (NOT in DB yet)
                                row["CompressionTypeID"] = (int)summarizedSplitDayCompressionType;
                                row["TherapyDayStorageData"] = compressedBlob;
                                row.EndEdit();
                            }
                            else
                            {
                                row.CancelEdit();
                            }

                        }
                    }
                }


                //get WaveForm for given Patient and Recompress
                if (hasWaveform == true)
                {
                    foreach (DataRow row in waveform.Rows)
                    {
                        //get existing compression Type for row
                        existingCompressionType = (CompressionTypes)row["CompressionTypeID"];
                        // skip rows with correct compression type
                        if (existingCompressionType != waveformCompressionType)
                        {
                            row.BeginEdit(); // IMPORTANT step, otherwise data will not be saved to new record.

                            //create a new blob in new compression type from existing blob
                            byte[] blob = (byte[])row["WaveFormData"];
                            byte[] compressedBlob = null;
                            try
                            {
                                byte[] decompressedBlob = DecompressBlob(blob, existingCompressionType);
                                compressedBlob = CompressBlob(decompressedBlob, waveformCompressionType);
                            }
                            catch (CompressionException)
                            {
                                Log.LogWarn("Recompression of the blob failed, the blob will remain in the old compression type.", MethodBase.GetCurrentMethod().DeclaringType);
                            }
                            catch (SystemException se)
                            {
                                Log.LogError("A General Error occurred the recompression of the WaveForm record, CompanyID: " + row["CompanyID"].ToString() + ", InteractionID: " + row["InteractionID"].ToString() + ", AppSessionID: " + row["AppSessionID"].ToString(), se, MethodBase.GetCurrentMethod().DeclaringType);
                            }

                            if (compressedBlob != null && compressedBlob.Length > 0)
                            {
                                // Update the compressionType and Blob in existing row in memory (NOT in DB yet)
                                row["CompressionTypeID"] = (int)waveformCompressionType;
                                row["WaveFormData"] = compressedBlob;
                                row.EndEdit();
                            }
                            else
                            {
                                row.CancelEdit();
                            }
                        }
                    }
                }


                //get DeviceSessions for given Patient and Recompress
                if (hasDeviceSessions == true)
                {
                    foreach (DataRow row in deviceSessions.Rows)
                    {
                        //get existing compression Type for row
                        existingCompressionType = (CompressionTypes)row["CompressionTypeID"];
                        // skip rows with correct compression type
                        if (existingCompressionType != summarizedSessionCompressionType)
                        {
                            row.BeginEdit(); // IMPORTANT step, otherwise data will not be saved to new record.

                            //create a new blob in new compression type from existing blob
                            byte[] blob = (byte[])row["TherapySessionSummaryData"];
                            byte[] compressedBlob = null;
                            try
                            {
                                byte[] decompressedBlob = DecompressBlob(blob, existingCompressionType);
                                compressedBlob = CompressBlob(decompressedBlob, summarizedSessionCompressionType);
                            }
                            catch (CompressionException)
                            {
                                Log.LogWarn("Recompression of the blob failed, the blob will remain in the old compression type.", MethodBase.GetCurrentMethod().DeclaringType);
                            }
                            catch (SystemException se)
                            {
                                Log.LogError("A General Error occurred the recompression of the DeviceSessions record, CompanyID: " + row["CompanyID"].ToString() + ", InteractionID: " + row["InteractionID"].ToString() + ", AppSessionID: " + row["AppSessionID"].ToString(), se, MethodBase.GetCurrentMethod().DeclaringType);
                            }

                            if (compressedBlob != null && compressedBlob.Length > 0)
                            {
                                // Update the compressionType and Blob in existing row in memory (NOT in DB yet)
                                row["CompressionTypeID"] = (int)summarizedSessionCompressionType;
                                row["TherapySessionSummaryData"] = compressedBlob;
                                row.EndEdit();
                            }
                            else
                            {
                                row.CancelEdit();
                            }

                        }
                    }
                }


                //Now Save the Compressed data to appropriate tables
                if (recompressPatientTherapyData)
                {
                    PatientRecalculation.iprda.UpdateTherapyDataRepository(therapyData);
                }
                if (recompressTherapyDays)
                {
                    // Both day tables are saved under the single days flag.
                    PatientRecalculation.iprda.UpdateTherapyDayStorage(therapyDayStorage);
                    PatientRecalculation.iprda.UpdateTherapySplitDayStorage(therapySplitDayStorage);
                }
                if (recompressWaveform)
                {
                    PatientRecalculation.iprda.UpdateWaveForms(waveform);
                }
                if (recompressDeviceSessions)
                {
                    PatientRecalculation.iprda.UpdateDeviceSessions(deviceSessions);
                }
                status = RecalculationErrorStatus.Success;
            }
            catch (System.Exception ex)
            {
                Log.LogError("Error processing Therapy Data Recompression.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                returnValue = false;
                status = RecalculationErrorStatus.BL_TherapyDataRecompression_Error;
            }

            return returnValue;
        }


        private static bool ConvertDataDrivenPrescriptionData(RecalculationItem item, out RecalculationErrorStatus status)
        {

            bool returnValue = DataDrivenRxConversion.ConvertDataDrivenPrescriptionData(item.PatientID);
            // The status simply mirrors the boolean result of the conversion, so a false result
            // always carries BL_DataDrivenRxConversion_Error.
            if (returnValue)
            {
                status = RecalculationErrorStatus.Success;
            }
            else
            {
                status = RecalculationErrorStatus.BL_DataDrivenRxConversion_Error;
            }

            return returnValue;
        }


        /// <summary>
        /// Method wraps call to decompress blob with a retry for NAS/VPN style environment scenarios
        /// </summary>
        /// <param name="origBlob"></param>
        /// <param name="compType"></param>
        /// <returns>byte[] representing the uncompressed blob</returns>
        private static byte[] DecompressBlob(byte[] origBlob, CompressionTypes compType)
        {
            // Allows up to 5 tries with a 1 second pause after each of the first 4 failures, so a
            // failing blob costs about 4 seconds of sleep before giving up.
            int attempts = 0;
            //
            // From Bug 59169
            // On this error, only retry 5 times as this is an edge case for IO related issues (exception from NAS, VPN).
            //
            const int RETRIES = 5;
            byte[] uncompressedBlob = null;

            // The loop leaves either by break on success or by the throw on the fifth failure, so
            // a null return is only possible if Decompress itself returns null.
            while (attempts < RETRIES)
            {
                try
                {
                    // The counter is incremented before the call so the catch can tell whether
                    // this was the final try.
                    ++attempts;
                    uncompressedBlob = Compression.Compression.Decompress(origBlob, compType);
                    break;
                }
                catch (SystemException se)
                {
                    // Only the last failure escapes, wrapped as CompressionException, which the
                    // recompression loop treats as a skip rather than a job failure.
                    if (attempts < RETRIES)
                    {
                        Log.LogWarn("An exception was thrown while trying to Decompress the blob, retrying.", se, MethodBase.GetCurrentMethod().DeclaringType);
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        throw new CompressionException("An exception was thrown while trying to Decompress a compliance blob, retrying the operation didn't help.", se);
                    }
                }
            }

            return uncompressedBlob;
        }

        /// <summary>
        /// Method wraps call to compress blob with a retry for NAS/VPN style environment scenarios.
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="compType"></param>
        /// <returns>byte[] representing the compressed blob</returns>
        private static byte[] CompressBlob(byte[] blob, CompressionTypes compType)
        {
            // Uses the same retry rule as DecompressBlob: 5 tries and about 4 seconds of total
            // sleep in the worst case.
            int attempts = 0;
            //
            // From Bug 59169
            // On this error, only retry 5 times as this is an edge case for IO related issues (exception from NAS, VPN).
            //
            const int RETRIES = 5;
            byte[] compressedBlob = null;

            while (attempts < RETRIES)
            {
                try
                {
                    ++attempts;
                    compressedBlob = Compression.Compression.Compress(blob, compType);
                    break;
                }
                catch (SystemException se)
                {
                    // On the fifth failure the exception is wrapped rather than retried, so
                    // callers only see CompressionException and never the raw SystemException.
                    if (attempts < RETRIES)
                    {
                        Log.LogWarn("An exception was thrown while trying to Compress the blob, retrying.", se, MethodBase.GetCurrentMethod().DeclaringType);
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        throw new CompressionException("An exception was thrown while trying to Compress a compliance blob, retrying the operation didn't help.", se);
                    }
                }
            }

            return compressedBlob;
        }

        /// <summary>
        /// Collect data for aggregation process on next Drop/Recalc.
        /// </summary>
        /// <param name="item">The queue item to process.</param>
        /// <param name="status">Recalculation error status of the aggregation process</param>
        /// <returns>True if recalculation completed successfully; otherwise false.</returns>
        private static bool RecalculateAggregateData(RecalculationItem item, out RecalculationErrorStatus status)
        {
            status = RecalculationErrorStatus.Success;
            return DataStore.RecalculateAggregateDataByPatient(item.PatientID, out status);
        }

        /// <summary>
        /// Unlocks recalculation queue items
        /// </summary>
        /// <param name="queueIds"></param>
        public static bool UnlockRecalculationQueueItems(IList<long> queueIds)
        {
            return iprda.UnlockRecalculationQueueItems(queueIds);
        }

        /// <summary>
        /// Cleans the summarized data cache using default configuration.
        /// </summary>
        public static void CleanSummarizedDataCache()
        {
            iprda.CleanSummarizedDataCache();
        }

        /// <summary>
        /// Cleans the summarized data cache using configuration override.
        /// </summary>
        /// <param name="summarizedCacheExpirationInDays">Number of days after which cached summarized data expires.</param>
        public static void CleanSummarizedDataCache(int summarizedCacheExpirationInDays)
        {
            iprda.CleanSummarizedDataCache(summarizedCacheExpirationInDays);
        }

    }
}
