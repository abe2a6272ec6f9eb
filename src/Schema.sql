-- The library's PostgreSQL schema; scripts/setup-database.sh applies it, and applying it again changes nothing.
SET client_min_messages = warning;

CREATE TABLE IF NOT EXISTS Patient (
    PatientID int PRIMARY KEY,
    CompanyID int,
    OfficeID int,
    TimeZoneOffsetMinutes int NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS PatientRecalculationQueue (
    PatientRecalculationQueueID bigserial PRIMARY KEY,
    Priority int,
    PatientID int,
    CompanyID int,
    RecalculationTypeID int,
    StartTime timestamp NULL,
    EndTime timestamp NULL,
    RecalculationAttempt int NOT NULL DEFAULT 0,
    LockedTime timestamp NULL
);

CREATE TABLE IF NOT EXISTS FailedPatientRecalculation (
    FailedPatientRecalculationID bigserial PRIMARY KEY,
    PatientRecalculationQueueID bigint,
    PatientID int,
    RecalculationTypeID int,
    RecalculationAttempt int,
    StartTime timestamp NULL,
    EndTime timestamp NULL,
    RequeuedQueueID bigint,
    FailedTime timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS SummarizedDataCache (
    PatientID int,
    CreatedTime timestamp,
    SummarizedData bytea
);

CREATE TABLE IF NOT EXISTS TherapyDataRepository (
    InteractionID int PRIMARY KEY,
    CompanyID int,
    PatientID int,
    CompressionTypeID integer,
    TherapyData bytea
);

CREATE TABLE IF NOT EXISTS TherapyDayStorage (
    InteractionID int,
    DayStorageDate date,
    CompanyID int,
    PatientID int,
    CompressionTypeID integer,
    TherapyDayStorageData bytea,
    PRIMARY KEY (InteractionID, DayStorageDate)
);

CREATE TABLE IF NOT EXISTS TherapySplitDayStorage (
    PatientID int,
    DayStorageDate date,
    CompanyID int,
    CompressionTypeID integer,
    TherapyDayStorageData bytea,
    PRIMARY KEY (PatientID, DayStorageDate)
);

CREATE TABLE IF NOT EXISTS WaveForm (
    InteractionID int,
    AppSessionID int,
    CompanyID int,
    PatientID int,
    CompressionTypeID integer,
    WaveFormData bytea,
    PRIMARY KEY (InteractionID, AppSessionID)
);

-- SessionStartTime and SessionEndTime are in UTC.
CREATE TABLE IF NOT EXISTS DeviceSessions (
    InteractionID int,
    AppSessionID int,
    CompanyID int,
    PatientID int,
    SessionStartTime timestamp,
    SessionEndTime timestamp,
    CompressionTypeID integer,
    TherapySessionSummaryData bytea,
    PRIMARY KEY (InteractionID, AppSessionID)
);

CREATE TABLE IF NOT EXISTS TherapyDaySummary (
    PatientID int,
    CompanyID int,
    TherapyDate date,
    UsageMinutes int,
    PRIMARY KEY (PatientID, TherapyDate)
);

CREATE TABLE IF NOT EXISTS AggregatedDeviceStatistics (
    PatientID int PRIMARY KEY,
    TherapyDays int,
    AverageUsageMinutes int
);

CREATE TABLE IF NOT EXISTS CMSCompliance (
    PatientID int PRIMARY KEY,
    WindowStartDate date,
    CompliantDays int,
    IsCompliant bool
);

CREATE TABLE IF NOT EXISTS Prescription (
    PrescriptionID serial PRIMARY KEY,
    PatientID int,
    TherapyMode text,
    Pressure numeric,
    IsDataDriven bool NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS PrescriptionSetting (
    PrescriptionID int,
    SettingName text,
    SettingValue text,
    PRIMARY KEY (PrescriptionID, SettingName)
);
