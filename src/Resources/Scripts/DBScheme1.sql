-- Schema version 1 of the media library store. MediaLibrary.UpgradeDatabase runs this whole file as
-- one command on a store whose user_version is 0. The tables and columns are those of
-- Model/MediaLibrary.ssdl; every key is an identity column.

CREATE TABLE [Drive] (
    [PKDrive] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [DriveName] nvarchar NOT NULL,
    [IsConnected] bit NOT NULL,
    [VolumeId] nvarchar NULL,
    [IsSlowDevice] bit NOT NULL
);

CREATE TABLE [Folder] (
    [PKFolder] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [FKDrive] integer NOT NULL,
    [FolderName] nvarchar NOT NULL
);

CREATE INDEX [IX_Folder_FKDrive] ON [Folder] ([FKDrive]);

CREATE TABLE [File] (
    [PKFile] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [FKFolder] integer NOT NULL,
    [FileName] nvarchar NOT NULL,
    [Extension] nvarchar NOT NULL,
    [FileSize] integer NOT NULL,
    [FileModificationTime] datetime NOT NULL,
    [FileCreationTime] datetime NOT NULL,
    [MediaKindString] nvarchar NOT NULL,
    [EventName] nvarchar NOT NULL,
    [ItemCreationTime] datetime NULL,
    [Artist] nvarchar NULL,
    [AlbumArtist] nvarchar NULL,
    [Album] nvarchar NULL,
    [Title] nvarchar NULL,
    [Genre] nvarchar NULL,
    [Duration] integer NULL,
    [TrackNumber] int NULL,
    [ProductionYear] int NULL,
    [Width] int NULL,
    [Height] int NULL,
    [IsFavorite] bit NULL,
    [Guid] nvarchar NOT NULL,
    [RecordAddedTime] datetime NOT NULL,
    [RecordUpdatedTime] datetime NULL,
    [IsHidden] bit NULL,
    [ScanSource] int NULL,
    [MetaDataExtraction] int NULL,
    [ThumbnailStateInternal] int NOT NULL,
    [EditSteps] int NOT NULL,
    [ErrorState] int NOT NULL,
    [AspectRatio] real NOT NULL,
    [DiskNumber] int NULL,
    [HashValueAtImport] nvarchar NULL
);

-- A file is stored once per folder: Entities.Save drops an insert that breaks this as a duplicate,
-- and MediaLibrary.AddFiles keys the files of a folder by name and extension.
CREATE UNIQUE INDEX [IX_File_FKFolder_FileName_Extension] ON [File] ([FKFolder], [FileName], [Extension]);

CREATE TABLE [Playlist] (
    [PKPlaylist] integer NOT NULL PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [PlaylistFile] (
    [PKPlaylistFile] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [FKPlaylist] integer NOT NULL,
    [FKFile] integer NOT NULL,
    [Position] int NOT NULL
);

CREATE TABLE [Slideshow] (
    [PKSlideshow] integer NOT NULL PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [SlideshowFile] (
    [PKSlideshowFile] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [FKSlideshow] integer NOT NULL,
    [FKFile] integer NOT NULL
);

CREATE TABLE [FolderConfiguration] (
    [PKFolderConfiguration] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [FKDrive] integer NOT NULL,
    [FolderName] nvarchar NOT NULL
);

-- Key/value pairs; several rows may share a key.
CREATE TABLE [Configuration] (
    [PKConfiguration] integer NOT NULL PRIMARY KEY AUTOINCREMENT,
    [Key] nvarchar NOT NULL,
    [Value] nvarchar NULL
);

-- The files of each folder counted by media kind and by whether they are edited (IsEdited 1) or
-- not (IsEdited 0).
CREATE VIEW [FileGroupedByMediaKindView] AS
    SELECT [FKFolder] AS [PKFolder],
           [MediaKindString] AS [MediaKindString],
           ([EditSteps] > 0) AS [IsEdited],
           COUNT(*) AS [ItemCount]
    FROM [File]
    GROUP BY [FKFolder], [MediaKindString], ([EditSteps] > 0);

-- The code only detaches the dependants of a deleted row (EntityBase.RemoveFromContext), so the
-- store deletes them. Foreign keys would cascade only on connections that turn them on with
-- PRAGMA foreign_keys, which the connection string does not; triggers cascade on every connection.
CREATE TRIGGER [TR_Drive_Delete] AFTER DELETE ON [Drive]
BEGIN
    DELETE FROM [Folder] WHERE [FKDrive] = OLD.[PKDrive];
    DELETE FROM [FolderConfiguration] WHERE [FKDrive] = OLD.[PKDrive];
END;

CREATE TRIGGER [TR_Folder_Delete] AFTER DELETE ON [Folder]
BEGIN
    DELETE FROM [File] WHERE [FKFolder] = OLD.[PKFolder];
END;

CREATE TRIGGER [TR_File_Delete] AFTER DELETE ON [File]
BEGIN
    DELETE FROM [PlaylistFile] WHERE [FKFile] = OLD.[PKFile];
    DELETE FROM [SlideshowFile] WHERE [FKFile] = OLD.[PKFile];
END;

CREATE TRIGGER [TR_Playlist_Delete] AFTER DELETE ON [Playlist]
BEGIN
    DELETE FROM [PlaylistFile] WHERE [FKPlaylist] = OLD.[PKPlaylist];
END;

CREATE TRIGGER [TR_Slideshow_Delete] AFTER DELETE ON [Slideshow]
BEGIN
    DELETE FROM [SlideshowFile] WHERE [FKSlideshow] = OLD.[PKSlideshow];
END;

INSERT INTO [Configuration] ([Key], [Value]) VALUES ('Database.Version.Version', '1.0');

PRAGMA user_version = 1;
