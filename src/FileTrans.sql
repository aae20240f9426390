-- FileTrans schema (T-SQL). Batches are separated by go lines.
-- Where the code inserts without a column list, the column order below is the order it gives.
create table FileTransFolder (
	FolderID int identity(1,1) primary key,
	FolderName nvarchar(50),
	employee_id nvarchar(50)
)
go
create table FileTransSet (
	FileSetID uniqueidentifier,
	FileSetTitle nvarchar(50),
	FileSetDescription nvarchar(255),
	FileSetDate datetime,
	cSenderID nvarchar(50),
	cPreSender nvarchar(50),
	cReceiverID nvarchar(50),
	bNew bit,
	FolderID int,
	bResponsed bit,
	FileTransID int
)
go
create table FileTransAttachment (
	fileID uniqueidentifier,
	fileName nvarchar(255),
	fileTitle nvarchar(255),
	fileTime datetime,
	filepath nvarchar(255),
	FileSetID uniqueidentifier
)
go
create table FileTransConf (
	filePagenum int,
	filelogday int,
	employee_id nvarchar(50),
	filesize int
)
go
-- The insert gives four values; the identity column stands last and is filled by the server.
create table FileTransLog (
	logUserName nvarchar(50),
	logEmpName nvarchar(50),
	logContent nvarchar(255),
	logTime datetime,
	logID numeric(18,0) identity(1,1)
)
go
create procedure OA_FileTrans_CreateFolder
	@folderName nvarchar(50),
	@empid nvarchar(50)
as
	insert into FileTransFolder (FolderName, employee_id) values(@folderName, @empid);
	select SCOPE_IDENTITY();
go
