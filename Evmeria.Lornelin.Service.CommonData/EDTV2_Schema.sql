-- The configuration database EDTV2 in its plainest form: the tables and columns that
-- CommonAccess and CalneLia's statements use. PostgreSQL (behind the SQL Server stand-in) runs it
-- in the database edtv2.
CREATE TABLE LoaderType (
    LoaderTypeID serial PRIMARY KEY,
    Name varchar(50),
    Description text,
    RunDuration int
);

CREATE TABLE Loader (
    LoadID serial PRIMARY KEY,
    Name varchar(50),
    Description text,
    LoaderAssembly text,
    LoaderEntryClass text,
    LoaderTypeID int REFERENCES LoaderType
);

CREATE TABLE ControlSource (
    SourceID serial PRIMARY KEY,
    Name varchar(50),
    LoadID int REFERENCES Loader
);

CREATE TABLE SourceConfiguration (
    ConfigurationID serial PRIMARY KEY,
    Name varchar(50),
    Value text,
    SourceID int REFERENCES ControlSource
);

CREATE TABLE RegulatorLog (
    TimeStamp timestamp
);
