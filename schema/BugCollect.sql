-- Bug database (001 BugCollector: server=bugdb.example,7366;database=BugCollect): one row per distinct stack hash.
CREATE TABLE [dbo].[Bugs] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Hash] varchar(32) NOT NULL,
    [App] nvarchar(100) NULL,
    [Version] nvarchar(50) NULL,
    [Message] nvarchar(max) NULL,
    [Trace] nvarchar(max) NULL,
    [Count] int NOT NULL,
    [Host] nvarchar(100) NULL,
    [Time] datetime NULL,
    [Hidden] bit NOT NULL,
    [Handler] nvarchar(100) NULL,
    [RawName] nvarchar(260) NULL,
    [RawType] nvarchar(100) NULL,
    [RawData] varbinary(max) NULL
);
