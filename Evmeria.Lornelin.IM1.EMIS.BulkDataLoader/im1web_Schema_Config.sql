-- The im1web schema the EMIS IM1 bulk loader (010, ETL) loads into; run against the database
-- im1web (001 deploys and runs this file as im1web_Schema_Config.sql). It can run again.
-- Extract tables take bulk files (names starting "1-"); incremental files load into their stg
-- twins and process_file merges them in. public.loadstatus records each table's last load and
-- report.ets_available holds the reporting flag.
CREATE SCHEMA IF NOT EXISTS im1web;
CREATE SCHEMA IF NOT EXISTS report;

CREATE TABLE IF NOT EXISTS im1web."Admin_Patient" (
    "PatientGuid" varchar(38) PRIMARY KEY,
    "OrganisationGuid" varchar(38),
    "Sex" varchar(1),
    "DateOfBirth" date,
    "Deleted" boolean
);
CREATE TABLE IF NOT EXISTS im1web."Coding_ClinicalCode" (
    "CodeId" bigint PRIMARY KEY,
    "Term" varchar(255),
    "ReadTermId" varchar(10),
    "SnomedCTCode" bigint,
    "EmisCodeCategoryDescription" varchar(255)
);
CREATE TABLE IF NOT EXISTS im1web."stgAdmin_Patient" (LIKE im1web."Admin_Patient");
CREATE TABLE IF NOT EXISTS im1web."stgCoding_ClinicalCode" (LIKE im1web."Coding_ClinicalCode");

CREATE TABLE IF NOT EXISTS public.loadstatus (
    tablename varchar(100) PRIMARY KEY,
    flag integer,
    message varchar(100)
);

CREATE TABLE IF NOT EXISTS report.ets_available (flag boolean NOT NULL);
INSERT INTO report.ets_available (flag) SELECT false WHERE NOT EXISTS (SELECT 1 FROM report.ets_available);

-- Merges stg<tbl> into <tbl>: a row whose key is already there replaces it, others are added.
CREATE OR REPLACE FUNCTION im1web.process_file(tbl text) RETURNS varchar LANGUAGE plpgsql AS $$
DECLARE
    cols text;
    sets text;
BEGIN
    SELECT string_agg(format('%I', column_name), ', ' ORDER BY ordinal_position),
           string_agg(format('%I = EXCLUDED.%I', column_name, column_name), ', ' ORDER BY ordinal_position)
      INTO cols, sets
      FROM information_schema.columns WHERE table_schema = 'im1web' AND table_name = tbl;
    EXECUTE format('INSERT INTO im1web.%I (%s) SELECT %s FROM im1web.%I ON CONFLICT ON CONSTRAINT %I DO UPDATE SET %s',
                   tbl, cols, cols, 'stg' || tbl, tbl || '_pkey', sets);
    RETURN 'Success';
END
$$;
