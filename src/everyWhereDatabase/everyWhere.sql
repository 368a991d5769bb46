CREATE TABLE [databaseVersion] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [version] int NULL
)
GO
CREATE TABLE [Companies] (
  [companyID] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [password] nvarchar(255) NULL,
  [key] nvarchar(255) NULL,
  [passwordforRegister] nvarchar(255) NULL
)
GO
CREATE TABLE [Computers] (
  [counterID] int IDENTITY(1,1) PRIMARY KEY,
  [PCName] nvarchar(50) NULL,
  [machineCode] nvarchar(50) NULL,
  [type] int NULL,
  [company_ID] int NULL,
  [S4] nvarchar(max) NULL,
  [S5] nvarchar(max) NULL
)
GO
CREATE TABLE [Options] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [optionS] nvarchar(max) NULL,
  [optionV] int NULL
)
GO
CREATE TABLE [mapBoxMTItems] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [param] nvarchar(255) NULL,
  [value] nvarchar(max) NULL
)
GO
CREATE TABLE [Customers] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Title] int NULL,
  [FirstName] nvarchar(255) NULL,
  [LastName] nvarchar(255) NULL,
  [Address1] nvarchar(255) NULL,
  [Address2] nvarchar(255) NULL,
  [Town] nvarchar(255) NULL,
  [ZIP] nvarchar(255) NULL,
  [State] nvarchar(255) NULL,
  [Country] int NULL,
  [Language] int NULL,
  [Location] int NULL,
  [Tariff] int NULL,
  [Status] int NULL,
  [PIN] nvarchar(255) NULL,
  [RightStart] datetime NULL,
  [RightEnd] datetime NULL,
  [LocationName] nvarchar(255) NULL,
  [TariffName] nvarchar(255) NULL,
  [customerGroup] int NULL,
  [customerGroupName] nvarchar(255) NULL,
  [company] int NULL,
  [companyName] nvarchar(255) NULL,
  [kodiLanguage] int NULL
)
GO
CREATE TABLE [MediasI] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [idTVT] int NULL,
  [Title] nvarchar(255) NULL,
  [filename] nvarchar(255) NULL,
  [startD] datetime NULL,
  [endD] datetime NULL,
  [maxCount] int NULL,
  [param1] nvarchar(max) NULL,
  [param2] nvarchar(max) NULL,
  [param3] nvarchar(max) NULL,
  [param4] nvarchar(max) NULL
)
GO
CREATE TABLE [subMediasI] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [idMediasI] int NULL,
  [idComputer] int NULL,
  [startD] datetime NULL,
  [endD] datetime NULL,
  [maxCount] int NULL,
  [curCount] int NULL,
  [param1] nvarchar(max) NULL,
  [param2] nvarchar(max) NULL,
  [param3] nvarchar(max) NULL,
  [param4] nvarchar(max) NULL
)
GO
CREATE TABLE [Besat] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [idMEI] int NULL,
  [idSEI] int NULL,
  [nbreP] int NULL,
  [nbreR] int NULL
)
GO
CREATE TABLE [BesatLogs] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [idMEI] int NULL,
  [idSEI] int NULL,
  [dateDiff] datetime NULL,
  [mode] int NULL
)
GO
