-- Archive image database (ArchiveImageDB: server=archivedb.example,85;database=ArchiveImage). Nothing in the
-- library calls ArchiveImageDB yet; it holds the 014 ImageData table that archived images are kept in.
CREATE TABLE [dbo].[ImageData] (
    [ImageGUID] varchar(40) NOT NULL PRIMARY KEY,
    [SHA1] varchar(28) NULL,
    [DataContent] varbinary(max) NULL,
    [ContentType] nvarchar(100) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);
