CREATE TABLE [UP_OnLine_Notify] (
	[NotifyGUID] NVARCHAR(50) NOT NULL,
	[NotifyUser] NVARCHAR(50) NOT NULL,
	[NotifyDate] DATETIME NULL,
	[NotifyType] INT NULL,
	[NotifyEMail] NTEXT NULL,
	[NotifyParameters] NTEXT NULL,
	[NotifyRequest] NTEXT NULL,
	[NotifyResponse] NTEXT NULL
);
