-- im1tpp schema for the TPP bulk data loader (011), run on database im1tpp before newtables.sql.
-- Holds what the loader keeps besides the extract tables: the manifest of the last drop folder,
-- the reporting flag (one row) and the load log.
CREATE SCHEMA IF NOT EXISTS im1tpp;

CREATE TABLE IF NOT EXISTS im1tpp."SRManifest" (
    "FileName" character varying,
    "IsDelta" character varying,
    "DateExtractFrom" character varying,
    "DateExtractTo" character varying,
    "FileDate" character varying
);

CREATE TABLE IF NOT EXISTS im1tpp."ReportFlag" (
    "CanReport" boolean NOT NULL
);
INSERT INTO im1tpp."ReportFlag" ("CanReport") SELECT false WHERE NOT EXISTS (SELECT 1 FROM im1tpp."ReportFlag");

-- Dates as the manifest gives them (or today in the "s" form for SRMapping/SRMappingGroup).
CREATE TABLE IF NOT EXISTS im1tpp."LoadedTables" (
    "TableName" character varying PRIMARY KEY,
    "BulkLoaded" character varying,
    "IncrementalLoaded" character varying
);
