-- The tables that milaVan's Config and Login controls read and write, for SQL Server (and SQLite).
-- Configuration database: Login, ui, Modules. Member database: Members. Log database: SessionLog.
create table Login (ItemName nvarchar(50) not null, ItemValue nvarchar(1000));
create table ui (ItemName nvarchar(50) not null, ItemValue nvarchar(1000));
create table Modules (ModuleName nvarchar(50) not null, CommandName nvarchar(50), ModuleEnabled bit,
	CustomGraphics bit, MouseOutBtn nvarchar(255), MouseOverBtn nvarchar(255), AlternateText nvarchar(255),
	ModuleLink nvarchar(255), DisplayState nvarchar(50), MinimumRights nvarchar(50), TagOrder int);
create table Members (MemberId int not null, UserId nvarchar(50) not null, Password nvarchar(1000), Access nvarchar(50));
create table SessionLog (ApplnId nvarchar(50), MemberId nvarchar(50), Access nvarchar(50), IpAddress nvarchar(50),
	Agent nvarchar(255), Dt nvarchar(50));
