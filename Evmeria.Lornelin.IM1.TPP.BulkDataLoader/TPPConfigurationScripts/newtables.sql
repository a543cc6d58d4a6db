-- im1tpp extract tables, run on database im1tpp after im1tpp_Schema_Config.sql.
-- Each SR table (live) has an ST twin (staging for incremental files) with the same columns in
-- the CSV's order. Values are kept as the extract's text. RemovedData = '1' marks a deletion.
CREATE TABLE IF NOT EXISTS im1tpp."SRPatient" (
    "RowIdentifier" character varying,
    "IDOrganisationVisibleTo" character varying,
    "DateBirth" character varying,
    "Gender" character varying,
    "DateDeath" character varying,
    "RemovedData" character varying
);
CREATE TABLE IF NOT EXISTS im1tpp."STPatient" (LIKE im1tpp."SRPatient");

CREATE TABLE IF NOT EXISTS im1tpp."SRCode" (
    "RowIdentifier" character varying,
    "IDOrganisationVisibleTo" character varying,
    "IDPatient" character varying,
    "DateEvent" character varying,
    "CTV3Code" character varying,
    "CTV3Text" character varying,
    "RemovedData" character varying
);
CREATE TABLE IF NOT EXISTS im1tpp."STCode" (LIKE im1tpp."SRCode");
