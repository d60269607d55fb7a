PRAGMA encoding = "UTF-16";
BEGIN TRANSACTION;
CREATE TABLE BackupDbFiles (
    Id integer PRIMARY KEY AUTOINCREMENT,
    LocalFilePath text NOT NULL COLLATE NOCASE,
    LocalFileSize integer NOT NULL default 0,
    BackedupFileId text,
    MediaType integer NOT NULL default 0,
    BackedupFileSize integer NOT NULL default 0,
    LocalFileState integer NOT NULL default 0,
    LastBackedupTime timestamp NOT NULL,
    ModiticationTime timestamp NOT NULL,
    ModiticationTimeLocal timestamp,
    CreationTime timestamp NOT NULL,
    CreationTimeLocal timestamp,
    HashAlgorithm integer,
    HashValue text
);
CREATE INDEX IX_Files_LocalFilePath ON BackupDbFiles (LocalFilePath);
CREATE TABLE Configurations (
    Id integer PRIMARY KEY AUTOINCREMENT,
    Key text NOT NULL COLLATE NOCASE,
    Value text NOT NULL COLLATE NOCASE
);
CREATE UNIQUE INDEX IX_Configurations_Key ON Configurations (Key);
INSERT INTO Configurations(Key, Value) VALUES('Database.Version', '1.0');
PRAGMA user_version = 1;
COMMIT;
