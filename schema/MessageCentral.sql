-- Message database (MessageDB: server=centraldb.example,7366;database=MessageCentral): notifications, the message
-- queue and its outbox, and the users' message settings.

-- 035 Notification
CREATE TABLE [dbo].[Notification] (
    [NotificationGUID] varchar(40) NOT NULL PRIMARY KEY,
    [CommunityGUID] varchar(40) NULL,
    [EventCode] varchar(50) NULL,
    [Arguments] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [ReleaseTime] datetime NULL,
    [SourceGUID] varchar(40) NULL,
    [IsLive] int NOT NULL
);

CREATE TABLE [dbo].[NotificationReadLog] (
    [NotificationGUID] varchar(40) NOT NULL,
    [CommunityGUID] varchar(40) NULL,
    [SerialNumber] varchar(50) NULL,
    [Status] int NULL,
    [CreateTime] datetime NULL,
    [IsLive] int NOT NULL
);

-- 033 MessageOutbox: one row per receiver of a queued message (MessageID = the queue's ID)
CREATE TABLE [dbo].[MessageOutbox] (
    [MessageID] int NOT NULL,
    [Mail] nvarchar(200) NOT NULL,
    [Name] nvarchar(100) NULL,
    [Proirity] int NULL,
    [SendTime] datetime NULL,
    [IsSent] int NULL,
    [Error] nvarchar(max) NULL
);

CREATE TABLE [dbo].[MessageOutboxBackup] (
    [MessageID] int NOT NULL,
    [Mail] nvarchar(200) NOT NULL,
    [Name] nvarchar(100) NULL,
    [SendTime] datetime NULL,
    [IsSent] int NULL,
    [Error] nvarchar(max) NULL
);

-- 033 MessageQueue2: the queue (MessageID numbers the messages) and its backup
CREATE TABLE [dbo].[MessageQueue2] (
    [MessageID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MsgFromName] nvarchar(100) NULL,
    [MsgFromAddr] nvarchar(200) NULL,
    [MsgFromHandler] nvarchar(200) NULL,
    [MsgTo] nvarchar(max) NULL,
    [Hash] varchar(64) NULL,
    [Proirity] int NULL,
    [SendTime] datetime NULL,
    [Deadline] datetime NULL,
    [MsgApplication] int NULL,
    [MsgParams] nvarchar(max) NULL,
    [MsgAttach] varchar(40) NULL,
    [MsgGuid] varchar(40) NULL,
    [Errors] nvarchar(max) NULL
);

CREATE TABLE [dbo].[MessageQueue2Backup] (
    [MessageID] int NOT NULL PRIMARY KEY,
    [MsgFromName] nvarchar(100) NULL,
    [MsgFromAddr] nvarchar(200) NULL,
    [MsgFromHandler] nvarchar(200) NULL,
    [MsgTo] nvarchar(max) NULL,
    [Hash] varchar(64) NULL,
    [Proirity] int NULL,
    [SendTime] datetime NULL,
    [Deadline] datetime NULL,
    [MsgApplication] int NULL,
    [MsgParams] nvarchar(max) NULL,
    [MsgAttach] varchar(40) NULL,
    [MsgGuid] varchar(40) NULL,
    [DecodeToNumber] int NULL
);

-- 033 MessageServiceUserSetting
CREATE TABLE [dbo].[MessageServiceUserSetting] (
    [ReceiverGUID] varchar(41) NOT NULL,
    [CommunityGUID] varchar(40) NOT NULL,
    [Application] smallint NOT NULL,
    [Target] nvarchar(200) NULL,
    [UpdateTime] datetime NULL
);

-- 033 MessageTemplate: a community's own templates first, else the default one (CommunityGUID '')
CREATE TABLE [dbo].[MessageTemplate] (
    [Application] int NOT NULL,
    [CommunityGUID] varchar(40) NOT NULL,
    [Target] int NOT NULL,
    [Title] nvarchar(200) NULL,
    [Content] nvarchar(max) NULL
);
