-- Central database (CentralDB: server=centraldb.example,7366;database=Central): communities, their licences and
-- machines, synchronisation logs, users across communities, and the element tables their elements use.

CREATE TABLE [dbo].[Community] (
    [CommunityGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    [ConnString] nvarchar(max) NULL,
    [LocalConnString] nvarchar(max) NULL,
    [AdministrativeRegion] nvarchar(100) NULL,
    [Address] nvarchar(200) NULL,
    [Telephone] nvarchar(50) NULL,
    [Fax] nvarchar(50) NULL,
    [SectorNumber] nvarchar(100) NULL,
    [BaseArea] float NULL,
    [BuildingCount] int NULL,
    [OngroundFloorCount] int NULL,
    [UndergroundFloorCount] int NULL,
    [ResidentCount] int NULL,
    [CommonBasedArea] nvarchar(100) NULL,
    [AgreeCommonBasedArea] nvarchar(100) NULL,
    [AgreeSpecialBasedArea] nvarchar(100) NULL,
    [ParkingLotCount] int NULL,
    [MachineParkingLotCount] int NULL,
    [BikeParkingLotCount] int NULL,
    [ZipCode] varchar(10) NULL,
    [Area] varchar(10) NULL,
    [SerialNum] int NULL,
    [UrlStr] nvarchar(200) NULL,
    [UpdateTime] datetime NULL,
    [CreateTime] datetime NULL,
    [Applications] int NULL,
    [Builder] nvarchar(200) NULL,
    [LatitudeE6] int NULL,
    [LongitudeE6] int NULL,
    [Direction360] int NULL,
    [PrefWeb] nvarchar(max) NULL,
    [Agents] nvarchar(max) NULL,
    [IsLive] bit NOT NULL
);

-- 023 CommunityMachine (the table name is the code's)
CREATE TABLE [dbo].[CommunityMachineGUID] (
    [CommunityMachineGUID] varchar(40) NOT NULL PRIMARY KEY,
    [CommunityGUID] varchar(40) NULL,
    [CPUID] nvarchar(100) NULL,
    [Version] nvarchar(50) NULL,
    [SN] nvarchar(50) NULL,
    [Description] nvarchar(max) NULL,
    [ActiveTime] datetime NULL,
    [LiveDay] int NULL,
    [UpdateTime] datetime NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[CommunityUserStatus] (
    [CommunityGUID] varchar(40) NOT NULL,
    [UserGUID] varchar(40) NOT NULL,
    [ElementType] varchar(200) NOT NULL,
    [Authority] smallint NULL,
    [CreateTime] datetime NULL,
    [CopartnerGUID] varchar(40) NULL
);

-- 023 Community.PlusUserGUIDs
CREATE TABLE [dbo].[UserMap] (
    [UserGUID] varchar(40) NOT NULL,
    [Type] int NOT NULL,
    [CommunityGUIDs] nvarchar(max) NULL
);

-- 016 LicenseCore: one row a seat of a serial (Tag counts the seats down)
CREATE TABLE [dbo].[SerialNumber] (
    [Number] varchar(22) NOT NULL,
    [Tag] int NOT NULL,
    [CommunityGuid] varchar(40) NULL,
    [OrderCode] nvarchar(50) NULL,
    [MachineId] nvarchar(100) NULL,
    [MachineId2] nvarchar(100) NULL,
    [LifeDay] int NULL,
    [CreateTime] datetime NULL,
    [ActiveTime] datetime NULL,
    [Description] nvarchar(max) NULL,
    [Trial] bit NULL,
    [Applications] int NULL,
    [Channel] nvarchar(50) NULL,
    [IsLive] bit NOT NULL,
    [Versions] nvarchar(max) NULL,
    [Accesses] nvarchar(max) NULL,
    PRIMARY KEY ([Number], [Tag])
);

-- 026 SYNCLog
CREATE TABLE [dbo].[SYNCLog] (
    [SYNCLogGUID] varchar(40) NOT NULL PRIMARY KEY,
    [CommunityGUID] varchar(40) NULL,
    [IP] varchar(50) NULL,
    [State] int NULL,
    [Msg] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

-- 006 MSSQLSchema
CREATE TABLE [dbo].[MSSQLSchema] (
    [MSSQLSchemaGUID] varchar(40) NOT NULL PRIMARY KEY,
    [TargetID] varchar(40) NULL,
    [TargetTableName] nvarchar(128) NULL,
    [Grammar] nvarchar(max) NULL,
    [ExecutionTime] datetime2 NULL,
    [CreateTime] datetime NULL,
    [IsActive] bit NULL,
    [IsFail] bit NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Hierarchy] (
    [ElementGUID] varchar(40) NOT NULL,
    [ElementType] varchar(200) NOT NULL,
    [ParentGUID] varchar(40) NOT NULL,
    [ParentType] varchar(200) NOT NULL,
    [OrderNo] int NULL,
    [CreateTime] datetime NULL,
    [UpdateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ElementAuthority] (
    [ElementGUID] varchar(40) NOT NULL,
    [ElementType] varchar(200) NOT NULL,
    [GroupGUID] varchar(40) NOT NULL,
    [Authority] varchar(20) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ExtentedData] (
    [SourceGUID] varchar(40) NOT NULL,
    [SourceType] varchar(200) NOT NULL,
    [ValueType] nvarchar(100) NOT NULL,
    [OrderNO] int NOT NULL,
    [Value] nvarchar(max) NULL,
    [Category] nvarchar(100) NULL,
    [UpdateTime] datetime NULL
);

CREATE TABLE [dbo].[EnumType] (
    [KeyName] nvarchar(100) NOT NULL,
    [Value] int NOT NULL,
    [Type] nvarchar(200) NOT NULL
);

CREATE TABLE [dbo].[LogRecord] (
    [LogGUID] varchar(40) NOT NULL PRIMARY KEY,
    [UserGUID] varchar(40) NULL,
    [UserType] varchar(200) NULL,
    [TargetGUID] varchar(40) NULL,
    [TargetType] varchar(200) NULL,
    [Event] nvarchar(50) NULL,
    [TriggerGUID] varchar(40) NULL,
    [TriggerType] varchar(200) NULL,
    [CreateTime] datetime NULL,
    [LogUrl] nvarchar(500) NULL,
    [IP] varchar(50) NULL,
    [Annotation] nvarchar(max) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[User] (
    [UserGUID] varchar(40) NOT NULL PRIMARY KEY,
    [UserID] nvarchar(100) NULL,
    [Password] varchar(64) NULL,
    [FirstName] nvarchar(50) NULL,
    [LastName] nvarchar(50) NULL,
    [NickName] nvarchar(50) NULL,
    [MailingAddress] nvarchar(200) NULL,
    [Address] nvarchar(200) NULL,
    [PhoneNum] nvarchar(50) NULL,
    [OfficePhone] nvarchar(50) NULL,
    [CellNum] nvarchar(50) NULL,
    [Fax] nvarchar(50) NULL,
    [EMail] nvarchar(200) NULL,
    [Description] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [UpdateTime] datetime NULL,
    [ExtensionState] int NULL,
    [IsVerified] bit NULL,
    [Gender] int NULL,
    [PhoneJson] nvarchar(max) NULL,
    [SocialNetworkInfo] nvarchar(max) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[UserRequestKey] (
    [RequestKey] varchar(12) NOT NULL PRIMARY KEY,
    [UserGUID] varchar(40) NULL,
    [CreateTime] datetime NULL,
    [Param] int NULL,
    [Value] nvarchar(max) NULL,
    [CommunityGUID] varchar(40) NULL,
    [DeadLine] datetime NULL
);

CREATE TABLE [dbo].[UserStatus] (
    [UserStatusGUID] varchar(40) NOT NULL PRIMARY KEY,
    [IDNumber] nvarchar(50) NULL,
    [LicenseNumber] nvarchar(50) NULL,
    [WorkBeginDate] datetime NULL,
    [WorkEndDate] datetime2 NULL,
    [Position] nvarchar(50) NULL,
    [UserGUID] varchar(40) NULL,
    [UpdateTime] datetime NULL,
    [CreateTime] datetime NULL,
    [ElementType] varchar(200) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Salesman] (
    [SalesmanGUID] varchar(40) NOT NULL PRIMARY KEY,
    [UserGUID] varchar(40) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[UserConvertLog] (
    [FromGuid] varchar(40) NOT NULL,
    [ToGuid] varchar(40) NOT NULL,
    [Version] int NULL,
    [ConvertTime] datetime NULL
);
