-- A community's own database (Community.ConnString / LocalConnString; each community names its own).
-- Tables and columns as the library's classes read and write them. GUID keys are GuidString.New() (22 characters;
-- card copies and voided liabilities add one prefix character), element types are .NET type names.

-- 009 AElement: parent/child links of every element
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

-- 009 AElement.GetAuthority
CREATE TABLE [dbo].[ElementAuthority] (
    [ElementGUID] varchar(40) NOT NULL,
    [ElementType] varchar(200) NOT NULL,
    [GroupGUID] varchar(40) NOT NULL,
    [Authority] varchar(20) NULL,
    [IsLive] bit NOT NULL
);

-- 010 ExtendedData (the spelling is the code's)
CREATE TABLE [dbo].[ExtentedData] (
    [SourceGUID] varchar(40) NOT NULL,
    [SourceType] varchar(200) NOT NULL,
    [ValueType] nvarchar(100) NOT NULL,
    [OrderNO] int NOT NULL,
    [Value] nvarchar(max) NULL,
    [Category] nvarchar(100) NULL,
    [UpdateTime] datetime NULL
);

-- 024 EnumType
CREATE TABLE [dbo].[EnumType] (
    [KeyName] nvarchar(100) NOT NULL,
    [Value] int NOT NULL,
    [Type] nvarchar(200) NOT NULL
);

-- 025 Log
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

-- 008 Card
CREATE TABLE [dbo].[Card] (
    [CardGUID] varchar(40) NOT NULL PRIMARY KEY,
    [CardCode] varchar(50) NOT NULL,
    [CardName] nvarchar(100) NOT NULL,
    [CardType] nvarchar(50) NOT NULL,
    [RegisterUserGUID] varchar(40) NOT NULL,
    [ApartmentGUID] varchar(40) NOT NULL,
    [BuildTime] datetime NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[CardCodeTransform] (
    [source] varchar(50) NOT NULL PRIMARY KEY,
    [dest] varchar(50) NOT NULL
);

-- 002 FileResourceCore
CREATE TABLE [dbo].[FileResource] (
    [ResID] varchar(40) NOT NULL PRIMARY KEY,
    [ResOwner] varchar(40) NULL,
    [ContentID] varchar(64) NULL,
    [CreateTime] datetime NULL,
    [AccessTime] datetime NULL,
    [ResName] nvarchar(260) NULL,
    [ResDescript] nvarchar(max) NULL,
    [ResReference] nvarchar(100) NULL,
    [ResReferenceType] varchar(50) NULL
);

CREATE TABLE [dbo].[FileResourceContent] (
    [ContentID] varchar(64) NOT NULL PRIMARY KEY,
    [ContentSize] int NULL,
    [ContentType] varchar(100) NULL,
    [ContentData] varbinary(max) NULL
);

CREATE TABLE [dbo].[FileRelevance] (
    [RelevanceID] varchar(40) NOT NULL PRIMARY KEY,
    [ElementGUID] varchar(40) NULL,
    [ElementType] varchar(200) NULL,
    [ResID] varchar(40) NULL,
    [ResKey] nvarchar(100) NULL
);

-- 002 FileManagement reads these
CREATE TABLE [dbo].[Movable] (
    [MovableGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NULL,
    [ID] nvarchar(100) NULL
);

CREATE TABLE [dbo].[Topic] (
    [TopicGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Title] nvarchar(200) NULL,
    [EndTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Pages] (
    [PageGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Title] nvarchar(200) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Contract] (
    [ContractGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NULL,
    [Period] int NULL,
    [BeginDate] datetime NULL,
    [_CopartnerGUID] varchar(40) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Copartner] (
    [CopartnerGUID] varchar(40) NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NULL
);

-- 012 CashRegister2
CREATE TABLE [dbo].[Goods2] (
    [guid] varchar(40) NOT NULL PRIMARY KEY,
    [category] int NULL,
    [name] nvarchar(200) NULL,
    [charge] int NULL,
    [token] int NULL,
    [tokenalive] int NULL,
    [menu] nvarchar(200) NULL,
    [serial] int NULL,
    [createtime] datetime NULL,
    [updatetime] datetime2 NULL,
    [residentonly] bit NULL
);

-- 013 GuestCore
CREATE TABLE [dbo].[Guest] (
    [GuestGUID] varchar(40) NOT NULL PRIMARY KEY,
    [GuestName] nvarchar(100) NULL,
    [GuestPhone] nvarchar(50) NULL,
    [GuestIDNumber] nvarchar(50) NULL,
    [VisitApartmentGUID] varchar(40) NULL,
    [VisitResidentGUID] varchar(40) NULL,
    [GuestNum] int NULL,
    [CardGUID] varchar(40) NULL,
    [GuestType] int NULL,
    [IDType] int NULL,
    [CarNumber] nvarchar(50) NULL,
    [GuestMemo] nvarchar(max) NULL,
    [RegisterImageGUID] varchar(40) NULL,
    [UnregisterImageGUID] varchar(40) NULL,
    [RegisterUserGUID] varchar(40) NULL,
    [EnterTime] datetime NULL,
    [LeaveTime] datetime NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[GuestExtendedData] (
    [GuestGUID] varchar(40) NOT NULL,
    [Type] int NOT NULL,
    [Vals] nvarchar(max) NULL,
    [UpdateTime] datetime NULL
);

CREATE TABLE [dbo].[GuestReservation] (
    [GuestReservationGUID] varchar(40) NOT NULL PRIMARY KEY,
    [CreateTime] datetime NULL,
    [ArriveDate] datetime NULL,
    [ArrivePeroid] varchar(5) NULL,
    [RegisterGUID] varchar(40) NULL,
    [GuestName] nvarchar(100) NULL,
    [RegisterApartmentGUID] varchar(40) NULL,
    [VisitApartmentGUID] varchar(40) NULL,
    [VisitResidentGUID] varchar(40) NULL,
    [GuestNum] int NULL,
    [GuestType] int NULL,
    [CarNumber] nvarchar(50) NULL,
    [GuestMemo] nvarchar(max) NULL,
    [UpdateTime] datetime NULL,
    [HandlerGUID] varchar(40) NULL,
    [Status] int NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[GuestReservationLog] (
    [GuestReservationLogGUID] varchar(40) NOT NULL PRIMARY KEY,
    [GuestReservationGUID] varchar(40) NULL,
    [ActionUserGUID] varchar(40) NULL,
    [GuestGUID] varchar(40) NULL,
    [LogEvent] int NULL,
    [Description] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

-- 014 ImageData
CREATE TABLE [dbo].[ImageData] (
    [ImageGUID] varchar(40) NOT NULL PRIMARY KEY,
    [SHA1] varchar(28) NULL,
    [DataContent] varbinary(max) NULL,
    [ContentType] nvarchar(100) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

-- 015 ImmovableCore
CREATE TABLE [dbo].[Building] (
    [BuildingGUID] varchar(40) NOT NULL PRIMARY KEY,
    [BuildingName] nvarchar(100) NULL,
    [Address] nvarchar(200) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Floor] (
    [FloorGUID] varchar(40) NOT NULL PRIMARY KEY,
    [FloorIndex] int NULL,
    [FloorName] nvarchar(100) NULL,
    [BuildingGUID] varchar(40) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Apartment] (
    [ApartmentGUID] varchar(40) NOT NULL PRIMARY KEY,
    [ApartmentID] int NULL,
    [Address] nvarchar(200) NULL,
    [PhoneNum] nvarchar(50) NULL,
    [Extention] nvarchar(50) NULL,
    [Num] nvarchar(50) NULL,
    [Description] nvarchar(max) NULL,
    [Feature] nvarchar(100) NULL,
    [SquareMeter] float NULL,
    [HaveGas] bit NULL,
    [FloorGUID] varchar(40) NULL,
    [ApartmentCode] nvarchar(50) NULL,
    [State] int NULL,
    [ChargeSquareMeter] float NULL,
    [CreateTime] datetime NULL,
    [MailMemo] nvarchar(max) NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ParkingArea] (
    [ParkingAreaGUID] varchar(40) NOT NULL PRIMARY KEY,
    [ApartmentGUID] varchar(40) NULL,
    [Number] nvarchar(50) NULL,
    [Feature] nvarchar(100) NULL,
    [SquareMeter] float NULL,
    [State] int NULL,
    [Category] nvarchar(100) NULL,
    [CreateTime] datetime NULL,
    [OwnerCategory] int NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ParkingAreaCar] (
    [ParkingAreaCarGUID] varchar(40) NOT NULL PRIMARY KEY,
    [ParkingAreaGUID] varchar(40) NULL,
    [LicensePlate] nvarchar(50) NULL,
    [Brand] nvarchar(50) NULL,
    [Color] nvarchar(50) NULL,
    [Note] nvarchar(max) NULL,
    [OwnerGUID] varchar(40) NULL,
    [OwnerApartmentGUID] varchar(40) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

-- 015 Apartment reads the gas meter readings
CREATE TABLE [dbo].[Gas] (
    [ApartmentGUID] varchar(40) NOT NULL,
    [MeterPeriod] nvarchar(20) NULL,
    [Meter] nvarchar(20) NULL,
    [IsLive] bit NOT NULL
);

-- 017 MailCore
CREATE TABLE [dbo].[MailLog] (
    [MailLogGUID] varchar(40) NOT NULL PRIMARY KEY,
    [TargetMailGUID] varchar(40) NULL,
    [ActionUserGUID] varchar(40) NULL,
    [MailLogEvent] int NULL,
    [Description] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[TurnBackList] (
    [TurnBackListGUID] varchar(40) NOT NULL PRIMARY KEY,
    [MailSource] int NULL,
    [DateCode] char(8) NULL,
    [OrderNO] int NULL,
    [IsProcessed] bit NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Mail] (
    [MailGUID] varchar(40) NOT NULL PRIMARY KEY,
    [MailSource] int NULL,
    [MailType] int NULL,
    [MailPosition] int NULL,
    [MailNote] nvarchar(max) NULL,
    [MailState] int NULL,
    [ReceiverApartmentGUID] varchar(40) NULL,
    [ReceiverUserGUID] varchar(40) NULL,
    [DeadLine] datetime2 NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

-- 018 UserCore (Guard and the other roles share UserStatus, told apart by ElementType)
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

CREATE TABLE [dbo].[Resident] (
    [ResidentGUID] varchar(40) NOT NULL PRIMARY KEY,
    [UserGUID] varchar(40) NULL,
    [ApartmentGUID] varchar(40) NULL,
    [MoveOutDate] datetime2 NULL,
    [Status] int NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ApartmentOwner] (
    [ApartmentOwnerGUID] varchar(40) NOT NULL PRIMARY KEY,
    [ApartmentGUID] varchar(40) NULL,
    [AreaOwnerGUIDs] nvarchar(max) NULL,
    [StartTime] datetime NULL,
    [EndTime] datetime NULL,
    [DeputyGuid] varchar(40) NULL
);

CREATE TABLE [dbo].[ParkingAreaOwner] (
    [ParkingAreaOwnerGUID] varchar(40) NOT NULL PRIMARY KEY,
    [ParkingAreaGUID] varchar(40) NULL,
    [AreaOwnerGUIDs] nvarchar(max) NULL,
    [StartTime] datetime NULL,
    [EndTime] datetime NULL
);

CREATE TABLE [dbo].[PropertyManager] (
    [PropertyManagerGUID] varchar(40) NOT NULL PRIMARY KEY,
    [UserGUID] varchar(40) NULL,
    [IDNumber] nvarchar(50) NULL,
    [LicenseNumber] nvarchar(50) NULL,
    [WorkBeginDate] datetime NULL,
    [WorkEndDate] datetime NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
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

-- 011 FinanceCore
CREATE TABLE [dbo].[Liability] (
    [LiabilityGuid] nvarchar(50) NOT NULL PRIMARY KEY,
    [Category] int NULL,
    [Title] nvarchar(200) NULL,
    [DateBegin] datetime NULL,
    [DateEnd] datetime NULL,
    [Creator] nvarchar(100) NULL,
    [ApartmentGuid] nvarchar(100) NULL,
    [OwnerGuids] nvarchar(max) NULL,
    [ReceiptGuid] nvarchar(100) NULL,
    [Items] nvarchar(max) NULL,
    [Charge] int NULL,
    [CashToken] int NULL,
    [Discounts] nvarchar(max) NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[Bill] (
    [BillGuid] nvarchar(50) NOT NULL PRIMARY KEY,
    [Hash] nvarchar(50) NULL,
    [WriteOff] nvarchar(12) NULL,
    [StartTime] datetime NULL,
    [Deadline] datetime NULL,
    [Creator] nvarchar(100) NULL,
    [ApartmentGUID] nvarchar(100) NULL,
    [LiabilityGuids] nvarchar(max) NULL,
    [DiscountGuids] nvarchar(max) NULL,
    [Receipter] nvarchar(100) NULL,
    [ReceiptNumber] nvarchar(100) NULL,
    [ReceiptAmount] int NULL,
    [ReceiptTime] datetime NULL,
    [ReceiptOvercharge] bit NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL,
    [SignHash] nvarchar(100) NULL
);

CREATE TABLE [dbo].[BillCode] (
    [code] int NOT NULL PRIMARY KEY,
    [bill] nvarchar(50) NULL,
    [deadline] datetime NULL,
    [decode] nvarchar(100) NULL
);

CREATE TABLE [dbo].[AssetFlow] (
    [AssetFlowGUID] nvarchar(50) NOT NULL PRIMARY KEY,
    [FromSubjectGUID] nvarchar(50) NULL,
    [ToSubjectGUID] nvarchar(50) NULL,
    [LiabilityGUID] nvarchar(60) NULL,
    [Amount] int NULL,
    [ReceiptNumber] nvarchar(100) NULL,
    [Owner] nvarchar(100) NULL,
    [Title] nvarchar(200) NULL,
    [Note] nvarchar(max) NULL,
    [CreatorGUID] nvarchar(50) NULL,
    [PasteNumber] nvarchar(100) NULL,
    [CitationNumber2] nvarchar(100) NULL,
    [UpdateTime] datetime NULL,
    [CreateTime] datetime NULL,
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[ChargeConfig] (
    [ConfigGuid] nvarchar(50) NOT NULL PRIMARY KEY,
    [Category] int NULL,
    [Name] nvarchar(200) NULL,
    [PriceType] int NULL,
    [Price] decimal(18,4) NULL,
    [PriceCount] int NULL,
    [TokenType] int NULL,
    [Token] decimal(18,4) NULL,
    [TokenCount] int NULL,
    [TokenLife] int NULL,
    [Cycle] nvarchar(50) NULL,
    [DiscountGuids] nvarchar(max) NULL,
    [StartTime] datetime2 NULL,
    [EndTime] datetime2 NULL,
    [Method] nvarchar(100) NULL
);

CREATE TABLE [dbo].[ChargeRelation2] (
    [SourceType] int NOT NULL,
    [SourceGuid] nvarchar(50) NOT NULL,
    [StartTime] datetime NULL,
    [EndTime] datetime NULL,
    [ChargeFeature] nvarchar(200) NULL,
    [ChargeApartment] nvarchar(50) NULL,
    [ChargeOwner] nvarchar(50) NULL
);

CREATE TABLE [dbo].[ChargeNote] (
    [ChargeApart] nvarchar(50) NULL,
    [ChargeOwner] nvarchar(50) NULL,
    [StartTime] datetime NULL,
    [EndTime] datetime NULL,
    [Note] nvarchar(max) NULL
);

CREATE TABLE [dbo].[TokenFlow] (
    [Guid] nvarchar(50) NOT NULL PRIMARY KEY,
    [Code] nvarchar(50) NULL,
    [Type] int NULL,
    [Owner] nvarchar(50) NULL,
    [Description] nvarchar(max) NULL,
    [ReceiptNumber] nvarchar(100) NULL,
    [Amount] int NULL,
    [CreateTime] datetime NULL,
    [Deadline] datetime NULL,
    [Closed] bit NULL
);

CREATE TABLE [dbo].[Subject] (
    [SubjectGUID] nvarchar(50) NOT NULL PRIMARY KEY,
    [AccountGUID] nvarchar(50) NULL,
    [Name] nvarchar(200) NULL,
    [Category] int NULL,
    [UpdateTime] datetime NULL DEFAULT (getdate()),
    [CreateTime] datetime NULL DEFAULT (getdate()),
    [IsLive] bit NOT NULL
);

CREATE TABLE [dbo].[AccountDeposit] (
    [AccountGUID] nvarchar(50) NOT NULL PRIMARY KEY,
    [AccountComment] nvarchar(200) NULL,
    [BankCode] nvarchar(50) NULL,
    [BankAccountCode] nvarchar(50) NULL,
    [CreateTime] datetime NULL,
    [AccountPurpose] int NULL,
    [IsLive] bit NOT NULL,
    [BankAccountName] nvarchar(100) NULL
);

CREATE TABLE [dbo].[AccountTimeDeposit] (
    [AccountGUID] nvarchar(50) NOT NULL PRIMARY KEY,
    [AccountComment] nvarchar(200) NULL,
    [BankCode] nvarchar(50) NULL,
    [BankAccountCode] nvarchar(50) NULL,
    [CreateTime] datetime NULL,
    [AccountPurpose] int NULL,
    [IsLive] bit NOT NULL,
    [TimeBegin] datetime NULL,
    [TimeEnd] datetime NULL,
    [InterestRate] float NULL
);

CREATE TABLE [dbo].[FinanceReport] (
    [endTime] datetime NOT NULL,
    [startTime] datetime NOT NULL,
    [creator] nvarchar(100) NULL,
    [createTime] datetime NULL,
    [title] nvarchar(200) NULL,
    [dataJson] nvarchar(max) NULL
);

CREATE TABLE [dbo].[FinanceAjustLog] (
    [LogGUID] nvarchar(50) NOT NULL PRIMARY KEY,
    [Title] nvarchar(200) NULL,
    [Creator] nvarchar(100) NULL,
    [IsRecovery] bit NULL,
    [CreateTime] datetime NULL,
    [DataBackup] nvarchar(max) NULL,
    [NewDataHash] nvarchar(100) NULL,
    [IP] nvarchar(50) NULL
);

-- 011 ChargeRelation2 reads the committee terms
CREATE TABLE [dbo].[CommissarTerm] (
    [CommissarTermGUID] varchar(40) NOT NULL PRIMARY KEY,
    [StartDate] datetime NULL,
    [FinishDate] datetime NULL
);

CREATE TABLE [dbo].[Commissar] (
    [CommissarTermGUID] varchar(40) NOT NULL,
    [ApartmentGUID] varchar(40) NOT NULL,
    [CreateTime] datetime NULL
);

-- 006 MSSQLSchema: change-tracking triggers write here
CREATE TABLE [dbo].[TableChange_tracking] (
    [TableName] nvarchar(128) NOT NULL
);
