CREATE TABLE [logs] (
  [id] int IDENTITY(1,1) PRIMARY KEY,
  [idUser] int NULL,
  [type] int NULL,
  [dt] datetime NULL,
  [idElt] int NULL,
  [Param1] nvarchar(4000) NULL
)
GO
CREATE TABLE [logsStats] (
  [id] int IDENTITY(1,1) PRIMARY KEY,
  [idUser] int NULL,
  [dt] datetime NULL,
  [compteur1] int NULL,
  [compteur2] int NULL,
  [compteur3] int NULL,
  [compteur4] int NULL,
  [Param1] nvarchar(4000) NULL,
  [Param2] nvarchar(4000) NULL
)
GO
CREATE TABLE [ComputersStates] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [stateDate] datetime NULL
)
GO
CREATE TABLE [ComputersProblems] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [stateDate] datetime NULL
)
GO
CREATE TABLE [Journal] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [connexionDate] datetime NULL
)
GO
CREATE TABLE [CCFUniteNotables] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [dt] datetime NULL,
  [unite] nvarchar(512) NULL,
  [Objet] nvarchar(4000) NULL,
  [Color] int NULL,
  [styleText] int NULL
)
GO
CREATE TABLE [CCFUniteNotables2] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [dt] datetime NULL,
  [unite] nvarchar(512) NULL,
  [Objet] nvarchar(4000) NULL,
  [Color] int NULL,
  [styleText] int NULL
)
GO
CREATE TABLE [CCFUniteNotables3] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [dt] datetime NULL,
  [unite] nvarchar(512) NULL,
  [Objet] nvarchar(4000) NULL,
  [Color] int NULL,
  [styleText] int NULL,
  [myorder] int NULL
)
GO
CREATE TABLE [CCFUniteNotables4] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [dt] datetime NULL,
  [unite] nvarchar(512) NULL,
  [Objet] nvarchar(4000) NULL,
  [Color] int NULL,
  [styleText] int NULL,
  [myorder] int NULL
)
GO
CREATE TABLE [CCF] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [dt] datetime NULL
)
GO
CREATE TABLE [GCMSites] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [Name] nvarchar(255) NULL,
  [Centre] nvarchar(255) NULL,
  [Designation] nvarchar(255) NULL,
  [Centre1] nvarchar(255) NULL,
  [fermetures] nvarchar(4000) NULL,
  [jour] nvarchar(255) NULL,
  [specialite] nvarchar(255) NULL,
  [horaire] nvarchar(4000) NULL,
  [telephone] nvarchar(255) NULL
)
GO
CREATE TABLE [GCMSiteUsers] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [idSite] int NULL,
  [idUser] int NULL
)
GO
CREATE TABLE [capteurs] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [IEEE] nvarchar(255) NULL,
  [name] nvarchar(255) NULL,
  [batID] int NULL,
  [roomID] int NULL,
  [bat] int NULL,
  [batDate] datetime NULL,
  [occupancy] int NULL,
  [occupancyDate] datetime NULL,
  [lastMessage] datetime NULL,
  [Param1] nvarchar(4000) NULL,
  [Param2] nvarchar(4000) NULL,
  [Param3] nvarchar(4000) NULL,
  [Param4] nvarchar(4000) NULL,
  [Param5] nvarchar(4000) NULL,
  [flags] int NULL,
  [ctype] int NULL,
  [ipx800ID] int NULL,
  [ipx800Port] int NULL
)
GO
CREATE TABLE [IPX800] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [batimentId] int NULL,
  [name] nvarchar(255) NULL,
  [Description] nvarchar(4000) NULL,
  [Flags1] int NULL,
  [Flags2] int NULL,
  [Param1] nvarchar(4000) NULL,
  [Param2] nvarchar(4000) NULL,
  [Param3] nvarchar(4000) NULL,
  [Param4] nvarchar(4000) NULL,
  [Param5] nvarchar(4000) NULL,
  [state] int NULL,
  [stateLastModified] datetime NULL,
  [output1] int NULL,
  [output2] int NULL,
  [input1] int NULL,
  [input2] int NULL,
  [valsLastModified] datetime NULL
)
GO
CREATE TABLE [scheduledJobs] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [company_ID] int NULL,
  [level] int NULL,
  [name] nvarchar(255) NULL,
  [type] int NULL,
  [recurType] int NULL,
  [recurInterval] int NULL,
  [beginDate] datetime NULL,
  [endDate] datetime NULL,
  [jobDate] datetime NULL,
  [lastExecuted] datetime NULL,
  [Param1] nvarchar(4000) NULL,
  [Param2] nvarchar(4000) NULL,
  [Param3] nvarchar(4000) NULL,
  [Param4] nvarchar(4000) NULL,
  [Param5] nvarchar(4000) NULL
)
GO
CREATE TABLE [Languages] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [name] nvarchar(255) NULL,
  [extension] nvarchar(255) NULL,
  [Default] int NULL,
  [filename] nvarchar(255) NULL,
  [order1] int NULL
)
GO
CREATE TABLE [usersgroups] (
  [Compteur] int IDENTITY(1,1) PRIMARY KEY,
  [name] nvarchar(255) NULL,
  [description] nvarchar(4000) NULL,
  [log] int NULL,
  [Right1] bit NULL,
  [Right2] bit NULL,
  [Right3] bit NULL,
  [Right4] bit NULL,
  [Right5] bit NULL,
  [Right6] bit NULL,
  [Right7] bit NULL,
  [Right8] bit NULL,
  [Right9] bit NULL,
  [Right10] bit NULL,
  [Right11] bit NULL,
  [Right12] bit NULL,
  [Right13] bit NULL,
  [Right14] bit NULL,
  [Right15] bit NULL,
  [Right16] bit NULL,
  [Right17] bit NULL,
  [Right18] bit NULL,
  [Right19] bit NULL,
  [Right20] bit NULL,
  [Right21] bit NULL,
  [Right22] bit NULL,
  [Right23] bit NULL,
  [Right24] bit NULL,
  [Right25] bit NULL,
  [Right26] bit NULL,
  [Right27] bit NULL,
  [Right28] bit NULL,
  [Right29] bit NULL,
  [Right30] bit NULL,
  [Right31] bit NULL,
  [Right32] bit NULL,
  [Right33] bit NULL,
  [Right34] bit NULL,
  [Right35] bit NULL,
  [Right36] bit NULL,
  [Right37] bit NULL,
  [Right38] bit NULL,
  [Right39] bit NULL
)
GO
CREATE TABLE [Schedules] (
  [CompteurS] int IDENTITY(1,1) PRIMARY KEY,
  [SName] nvarchar(50) NOT NULL,
  [SDay] datetime NOT NULL,
  [SDefaultSchedule] int NOT NULL,
  [SType] int NOT NULL,
  [SDValid] datetime NOT NULL,
  [SLevel] int NOT NULL,
  [lastModifiedDate] datetime NULL
)
GO
CREATE TABLE [ScheduleLevels] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [company_ID] int NULL,
  [level] int NULL,
  [name] nvarchar(255) NULL,
  [paramSL] nvarchar(4000) NULL,
  [masterLevel] int NULL
)
GO
CREATE TABLE [ScheduleElements] (
  [CompteurSE] int IDENTITY(1,1) PRIMARY KEY,
  [ScheduleID] int NOT NULL,
  [scheduleLevel] int NULL
)
GO
CREATE TABLE [ScheduleElementItems] (
  [CompteurSEI] int IDENTITY(1,1) PRIMARY KEY,
  [SEID] int NOT NULL,
  [MediaItemID] int NULL,
  [scheduleLevel] int NULL
)
GO
CREATE TABLE [users] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [name] nvarchar(255) NULL,
  [level] int NULL
)
GO
CREATE TABLE [TVTRoomBookingElts] (
  [idBElt] int IDENTITY(1,1) PRIMARY KEY,
  [level] int NULL,
  [mode] int NULL,
  [flags] int NULL,
  [Flags1] int NULL,
  [filename] nvarchar(255) NULL,
  [nbreJours] int NULL,
  [nbreJours1] int NULL,
  [nbreJours2] int NULL,
  [url] nvarchar(4000) NULL,
  [user] nvarchar(255) NULL,
  [password] nvarchar(4000) NULL,
  [cryptedPassword] nvarchar(4000) NULL,
  [exchange2007URL] nvarchar(4000) NULL,
  [exchange2010URL] nvarchar(4000) NULL,
  [btimezone] nvarchar(255) NULL,
  [btimezoneStd] nvarchar(255) NULL,
  [btimezoneIANA] nvarchar(255) NULL,
  [logo] nvarchar(255) NULL,
  [calendarNum] int NULL,
  [office365Token] int NULL,
  [Param1] nvarchar(4000) NULL
)
GO
CREATE TABLE [Batiments] (
  [id] int IDENTITY(1,1) PRIMARY KEY,
  [bookingElt] int NULL,
  [name] nvarchar(255) NULL,
  [IPX800URL] nvarchar(4000) NULL,
  [IPX800User] nvarchar(255) NULL,
  [IPX800Password] nvarchar(4000) NULL,
  [cleodeFlags] int NULL,
  [cleodeLiberation] int NULL,
  [cleodeReservation] int NULL,
  [cleodeEventDuration1] int NULL,
  [capteurLumDays] int NULL,
  [capteurLumStart] int NULL,
  [capteurLumEnd] int NULL,
  [domoticServerID] int NULL,
  [capteur] int NULL,
  [capteurLum] int NULL,
  [Param1] nvarchar(4000) NULL,
  [lastModified] datetime NULL,
  [ubeeState] int NULL,
  [ubeeLastModified] datetime NULL,
  [lastModifiedConfig] datetime NULL
)
GO
CREATE TABLE [floors] (
  [id] int IDENTITY(1,1) PRIMARY KEY,
  [batId] int NULL,
  [name] nvarchar(255) NULL,
  [planName] nvarchar(255) NULL,
  [planName2] nvarchar(255) NULL,
  [planMask] nvarchar(255) NULL,
  [lastModified] datetime NULL
)
GO
CREATE TABLE [rooms] (
  [id] int IDENTITY(1,1) PRIMARY KEY,
  [site] int NULL,
  [level] int NULL,
  [name] nvarchar(255) NULL,
  [signageName] nvarchar(255) NULL,
  [calendarName] nvarchar(4000) NULL,
  [calendarId] nvarchar(4000) NULL,
  [Flags1] int NULL,
  [floorID] int NULL,
  [floorIDs] nvarchar(255) NULL,
  [nbreJour] int NULL,
  [nbreJour1] int NULL,
  [nbreJour2] int NULL,
  [idCapteur] int NULL,
  [idCapteurLum] int NULL,
  [capacity] int NULL,
  [exchange2007Mode] bit NULL,
  [bookinPolicy] bit NULL,
  [codeConfirmation] bit NULL,
  [parfs] bit NULL,
  [parfsNot] bit NULL,
  [parfsMonCul] bit NULL,
  [occupied] bit NULL,
  [lastError] datetime NULL,
  [lastModified] datetime NULL,
  [Param1] nvarchar(4000) NULL
)
GO
CREATE TABLE [TVTRoomBraraLinEvents] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [batId] int NULL,
  [solId] int NULL,
  [roomId] int NULL,
  [eventId] nvarchar(255) NULL,
  [StartDate] datetime NULL,
  [EndDate] datetime NULL,
  [title] nvarchar(255) NULL,
  [author] nvarchar(255) NULL,
  [lastModifiedBy] nvarchar(255) NULL,
  [authorMail] nvarchar(255) NULL,
  [description] nvarchar(4000) NULL,
  [location] nvarchar(255) NULL,
  [participants] nvarchar(4000) NULL,
  [categories] nvarchar(255) NULL,
  [confCode] nvarchar(255) NULL,
  [status] nvarchar(255) NULL,
  [synchro] nvarchar(255) NULL,
  [colorID] nvarchar(255) NULL,
  [alterName] nvarchar(255) NULL,
  [recurrence] nvarchar(4000) NULL,
  [exception] nvarchar(4000) NULL,
  [placeN] nvarchar(255) NULL,
  [placeT] nvarchar(255) NULL,
  [attachment1] nvarchar(4000) NULL,
  [attachment2] nvarchar(4000) NULL,
  [attachment3] nvarchar(4000) NULL,
  [recurrenceType] int NULL,
  [recurringEventId] int NULL,
  [linked] int NULL,
  [lastModified] datetime NULL
)
GO
CREATE TABLE [TVTRoomBraraLinEventsRecur] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [eventId] int NULL,
  [roomId] int NULL,
  [StartDate] datetime NULL,
  [EndDate] datetime NULL
)
GO
CREATE TABLE [TVTRoomEvents] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [eventId] nvarchar(255) NULL,
  [roomId] int NULL,
  [title] nvarchar(255) NULL,
  [StartDate] datetime NULL,
  [EndDate] datetime NULL,
  [author] nvarchar(255) NULL,
  [description] nvarchar(4000) NULL
)
GO
CREATE TABLE [uniqueIDs] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [userId] int NULL,
  [dt] datetime NULL
)
GO
CREATE TABLE [MediaItems] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [company_ID] int NULL,
  [level] int NULL,
  [dirType] int NULL,
  [type] int NULL,
  [name] nvarchar(255) NULL,
  [title] nvarchar(255) NULL,
  [realName] nvarchar(255) NULL,
  [lastModified] datetime NULL
)
GO
CREATE TABLE [MediaItemChanges] (
  [compteur] int IDENTITY(1,1) PRIMARY KEY,
  [itemId] int NULL,
  [idMachine] int NULL,
  [changeType] int NULL,
  [dt] datetime NULL
)
GO
