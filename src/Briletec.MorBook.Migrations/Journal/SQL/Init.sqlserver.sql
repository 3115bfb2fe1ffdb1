-- БД журнала MorBook (SQL Server).

CREATE TABLE [dbo].[Sections] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Sections] PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [IsNumberedAndLaced] bit NOT NULL,
    [NumberOfPages] int NOT NULL,
    [TablePartMaxRows] int NOT NULL,
    [PageSize] int NOT NULL,
    [Number] int NOT NULL
);

CREATE TABLE [dbo].[Fields] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Fields] PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Type] int NOT NULL,
    [Length] int NOT NULL,
    [PartType] int NOT NULL,
    [Number] int NOT NULL,
    [SectionId] uniqueidentifier NOT NULL CONSTRAINT [FK_Fields_Sections_SectionId] REFERENCES [dbo].[Sections] ([Id]) ON DELETE CASCADE,
    [Value] nvarchar(max) NULL
);

CREATE TABLE [dbo].[FieldValues] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_FieldValues] PRIMARY KEY,
    [Row] int NOT NULL,
    [Value] nvarchar(max) NULL,
    [DigitalSignature] nvarchar(max) NULL,
    [FullName] nvarchar(max) NULL,
    [IsMarkAsError] bit NOT NULL,
    [ErrorReasonRow] nvarchar(max) NULL,
    [FieldId] uniqueidentifier NOT NULL CONSTRAINT [FK_FieldValues_Fields_FieldId] REFERENCES [dbo].[Fields] ([Id]) ON DELETE CASCADE,
    [CreatedAt] datetime2 NOT NULL,
    [ChangedAt] datetime2 NOT NULL,
    [SyncedAt] datetime2 NULL,
    [IsSynced] bit NOT NULL
);

CREATE INDEX [IX_Fields_SectionId] ON [dbo].[Fields] ([SectionId]);
CREATE INDEX [IX_FieldValues_FieldId] ON [dbo].[FieldValues] ([FieldId]);
