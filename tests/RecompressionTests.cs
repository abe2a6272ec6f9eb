/*
 * Checks that TherapyDataRecompression re-encodes patient 1's Deflate blobs (CompressionTypeID 1)
 * into Gzip (CompressionTypeID 2) across five tables. It also checks that other patients' rows,
 * rows already in Gzip, and the row the test marks as Broken are left as they were. The
 * constructor seeds one Deflate blob for patient 1 in each table, plus a repository row for
 * patient 2. Each test adds its own rows, runs the recompression, then reads the blobs back with
 * Rows and Scalar.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Encore.DataContainers;
using Xunit;
using Blobs = Compression.Compression;
using CompressionTypes = Compression.CompressionTypes;

namespace Recalculation.Tests
{
    public class RecompressionTests : TestDatabase
    {
        /// <summary>
        /// Repetitive text, so Deflate and Gzip encode it into visibly different bytes.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("therapy data therapy data therapy data");
        /// <summary>
        /// Stored as a type 1 waveform blob in the first test, which expects it to stay as it is.
        /// </summary>
        private static readonly byte[] Broken = { 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// One query per seeded patient-1 row. The InteractionID and AppSessionID filters keep out
        /// the rows the first test adds. The second test refers to the waveform and device-session
        /// entries by index 3 and 4.
        /// </summary>
        private static readonly string[] BlobQueries =
        {
            "SELECT CompressionTypeID, TherapyData FROM TherapyDataRepository WHERE PatientID = 1",
            "SELECT CompressionTypeID, TherapyDayStorageData FROM TherapyDayStorage WHERE PatientID = 1 AND InteractionID = 1",
            "SELECT CompressionTypeID, TherapyDayStorageData FROM TherapySplitDayStorage WHERE PatientID = 1",
            "SELECT CompressionTypeID, WaveFormData FROM WaveForm WHERE PatientID = 1 AND AppSessionID = 1",
            "SELECT CompressionTypeID, TherapySessionSummaryData FROM DeviceSessions WHERE PatientID = 1"
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so this seeding runs before every test.
        /// </summary>
        public RecompressionTests()
        {
            byte[] deflate = Blobs.Compress(Data, CompressionTypes.Deflate);
            Execute("INSERT INTO Patient (PatientID, CompanyID) VALUES (1, 10), (2, 10)");
            // Patient 2's row checks that only the queued patient is touched.
            Execute("INSERT INTO TherapyDataRepository VALUES (1, 10, 1, 1, $1), (2, 10, 2, 1, $1)", deflate);
            Execute("INSERT INTO TherapyDayStorage VALUES (1, '2026-03-01', 10, 1, 1, $1)", deflate);
            Execute("INSERT INTO TherapySplitDayStorage VALUES (1, '2026-03-01', 10, 1, $1)", deflate);
            Execute("INSERT INTO WaveForm VALUES (1, 1, 10, 1, 1, $1)", deflate);
            Execute("INSERT INTO DeviceSessions (InteractionID, AppSessionID, CompanyID, PatientID, CompressionTypeID, TherapySessionSummaryData) VALUES (1, 1, 10, 1, 1, $1)", deflate);
        }

        [Fact]
        public void TherapyDataRecompression_ConvertsThePatientsBlobsToGzip_AndLeavesTheRestAlone()
        {
            // A Gzip blob in another encoding than the library writes shows whether it was left as it was.
            MemoryStream stored = new MemoryStream();
            // NoCompression makes valid Gzip that differs from what the library would write, so
            // any rewrite of this row would change its bytes.
            using (GZipStream gzip = new GZipStream(stored, CompressionLevel.NoCompression))
            {
                gzip.Write(Data, 0, Data.Length);
            }
            // This row is already labelled type 2.
            Execute("INSERT INTO TherapyDayStorage VALUES (2, '2026-03-01', 10, 1, 2, $1)", stored.ToArray());
            // A second type 1 waveform holding the Broken bytes.
            Execute("INSERT INTO WaveForm VALUES (1, 2, 10, 1, 1, $1)", Broken);

            // The run reports Success despite the Broken row.
            Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.TherapyDataRecompression));

            foreach (string query in BlobQueries)
            {
                object[] row = Assert.Single(Rows(query));
                Assert.Equal(2, row[0]);
                // Each seeded row now carries type 2 and decodes back to the original text with
                // Gzip.
                Assert.Equal(Data, Blobs.Decompress((byte[])row[1], CompressionTypes.Gzip));
            }
            // The row already in Gzip is left byte for byte.
            Assert.Equal(stored.ToArray(), Scalar<byte[]>("SELECT TherapyDayStorageData FROM TherapyDayStorage WHERE InteractionID = 2"));
            // The Broken waveform keeps type 1 and its exact bytes.
            Assert.Equal(new object[] { 1, Broken }, Assert.Single(Rows("SELECT CompressionTypeID, WaveFormData FROM WaveForm WHERE AppSessionID = 2")));
            // Patient 2's repository row keeps Deflate.
            Assert.Equal(1, Scalar<int>("SELECT CompressionTypeID FROM TherapyDataRepository WHERE PatientID = 2"));
        }

        [Fact]
        public void TherapyDataRecompression_LeavesWaveformsAlone_WhenRecompressWaveformIsOff()
        {
            // "0" switches waveform recompression off. The value is reset in finally.
            SetSetting("RecompressWaveform", "0");
            try
            {
                Assert.Equal(RecalculationErrorStatus.Success, Process(1, RecalculationTypes.TherapyDataRecompression));
            }
            finally
            {
                SetSetting("RecompressWaveform", null);
            }

            // The waveform keeps Deflate while the setting is off.
            Assert.Equal(1, Assert.Single(Rows(BlobQueries[3]))[0]);
            // Device sessions are still converted, so the setting affects only waveforms.
            Assert.Equal(2, Assert.Single(Rows(BlobQueries[4]))[0]);
        }
    }
}
