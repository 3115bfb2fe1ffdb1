-- Общая БД MorBook (SQL Server): схема и начальные данные.

CREATE TABLE [dbo].[Functions] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Functions] PRIMARY KEY,
    [Code] nvarchar(255) NULL,
    [Description] nvarchar(255) NULL,
    [FunctionId] uniqueidentifier NULL CONSTRAINT [FK_Functions_Functions_FunctionId] REFERENCES [dbo].[Functions] ([Id]),
    [Group] nvarchar(255) NULL
);

CREATE TABLE [dbo].[Roles] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Roles] PRIMARY KEY,
    [Name] nvarchar(255) NOT NULL,
    [Description] nvarchar(255) NULL
);

CREATE TABLE [dbo].[RoleFunctions] (
    [RoleId] uniqueidentifier NOT NULL CONSTRAINT [FK_RoleFunctions_Roles_RoleId] REFERENCES [dbo].[Roles] ([Id]) ON DELETE CASCADE,
    [FunctionId] uniqueidentifier NOT NULL CONSTRAINT [FK_RoleFunctions_Functions_FunctionId] REFERENCES [dbo].[Functions] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [PK_RoleFunctions] PRIMARY KEY ([RoleId], [FunctionId])
);

CREATE TABLE [dbo].[Users] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Users] PRIMARY KEY,
    [Login] nvarchar(100) NOT NULL,
    [IsActive] bit NOT NULL,
    [Password] nvarchar(255) NULL,
    [Name] nvarchar(max) NULL,
    [Email] nvarchar(max) NULL,
    [PhoneNumber] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Organization] nvarchar(max) NULL,
    [Position] nvarchar(max) NULL,
    [Signature] nvarchar(max) NULL
);

CREATE TABLE [dbo].[UserRole] (
    [UserId] uniqueidentifier NOT NULL CONSTRAINT [FK_UserRole_Users_UserId] REFERENCES [dbo].[Users] ([Id]) ON DELETE CASCADE,
    [RoleId] uniqueidentifier NOT NULL CONSTRAINT [FK_UserRole_Roles_RoleId] REFERENCES [dbo].[Roles] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [PK_UserRole] PRIMARY KEY ([UserId], [RoleId])
);

CREATE TABLE [dbo].[Settings] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Settings] PRIMARY KEY,
    [Code] nvarchar(255) NOT NULL,
    [Description] nvarchar(255) NULL,
    [Value] nvarchar(max) NULL,
    [SettingType] int NOT NULL
);

CREATE TABLE [dbo].[Templates] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Templates] PRIMARY KEY,
    [Name] nvarchar(255) NOT NULL,
    [IsSpread] bit NOT NULL,
    [IsNumberedAndLaced] bit NOT NULL,
    [IsLandscapeOrientation] bit NOT NULL,
    [CreationDate] datetime2 NOT NULL,
    [LastModificationDate] datetime2 NULL
);

CREATE TABLE [dbo].[TemplateSection] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_TemplateSection] PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [NumberOfPages] int NOT NULL,
    [TablePartMaxRows] int NOT NULL,
    [Number] int NOT NULL,
    [TemplateId] uniqueidentifier NOT NULL CONSTRAINT [FK_TemplateSection_Templates_TemplateId] REFERENCES [dbo].[Templates] ([Id]) ON DELETE CASCADE
);

CREATE TABLE [dbo].[TemplateField] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_TemplateField] PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Type] int NOT NULL,
    [Length] int NOT NULL,
    [PartType] int NOT NULL,
    [Number] int NOT NULL,
    [TemplateSectionId] uniqueidentifier NOT NULL CONSTRAINT [FK_TemplateField_TemplateSection_TemplateSectionId] REFERENCES [dbo].[TemplateSection] ([Id]) ON DELETE CASCADE
);

CREATE TABLE [dbo].[Licenses] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Licenses] PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [UploadDate] datetime2 NOT NULL,
    [Expiration] datetime2 NOT NULL,
    [PublicKey] nvarchar(max) NULL
);

CREATE TABLE [dbo].[LicenseTemplate] (
    [LicenseId] uniqueidentifier NOT NULL CONSTRAINT [FK_LicenseTemplate_Licenses_LicenseId] REFERENCES [dbo].[Licenses] ([Id]) ON DELETE CASCADE,
    [TemplateId] uniqueidentifier NOT NULL,
    CONSTRAINT [PK_LicenseTemplate] PRIMARY KEY ([LicenseId], [TemplateId])
);

CREATE TABLE [dbo].[Journals] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_Journals] PRIMARY KEY,
    [LastModifiedDate] datetime2 NULL,
    [PartNumber] int NOT NULL,
    [StartDate] datetime2 NOT NULL,
    [EndDate] datetime2 NULL,
    [IsArchive] bit NOT NULL,
    [DbFileNameHash] nvarchar(max) NOT NULL,
    [ScanFileName] nvarchar(max) NULL,
    [Subtype] nvarchar(max) NULL,
    [TemplateId] uniqueidentifier NOT NULL CONSTRAINT [FK_Journals_Templates_TemplateId] REFERENCES [dbo].[Templates] ([Id]) ON DELETE CASCADE
);

CREATE TABLE [dbo].[UserJournal] (
    [UserId] uniqueidentifier NOT NULL CONSTRAINT [FK_UserJournal_Users_UserId] REFERENCES [dbo].[Users] ([Id]) ON DELETE CASCADE,
    [JournalId] uniqueidentifier NOT NULL CONSTRAINT [FK_UserJournal_Journals_JournalId] REFERENCES [dbo].[Journals] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [PK_UserJournal] PRIMARY KEY ([UserId], [JournalId])
);

CREATE TABLE [dbo].[JournalUserSetting] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_JournalUserSetting] PRIMARY KEY,
    [UserId] uniqueidentifier NOT NULL,
    [SectionId] uniqueidentifier NOT NULL,
    [JournalId] uniqueidentifier NOT NULL CONSTRAINT [FK_JournalUserSetting_Journals_JournalId] REFERENCES [dbo].[Journals] ([Id]) ON DELETE CASCADE,
    [PageSize] int NOT NULL
);

CREATE TABLE [dbo].[JournalSyncs] (
    [JournalId] uniqueidentifier NOT NULL CONSTRAINT [PK_JournalSyncs] PRIMARY KEY,
    [LastSyncedDateTime] datetime2 NULL
);

CREATE TABLE [dbo].[LastSyncedDateTime] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_LastSyncedDateTime] PRIMARY KEY,
    [DateTime] datetime2 NULL
);

CREATE TABLE [dbo].[ExcelSources] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_ExcelSources] PRIMARY KEY,
    [Name] nvarchar(100) NULL,
    [FileName] nvarchar(255) NULL
);

CREATE TABLE [dbo].[References] (
    [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_References] PRIMARY KEY,
    [Name] nvarchar(100) NULL,
    [TemplateId] uniqueidentifier NOT NULL CONSTRAINT [FK_References_Templates_TemplateId] REFERENCES [dbo].[Templates] ([Id]),
    [Type] int NOT NULL,
    [SourceId] nvarchar(max) NULL,
    [TableName] nvarchar(100) NULL,
    [Description] nvarchar(255) NULL,
    [AdditionalParameters] nvarchar(255) NULL,
    [Expression] nvarchar(255) NULL
);

CREATE TABLE [dbo].[FieldReference] (
    [TemplateFieldId] uniqueidentifier NOT NULL CONSTRAINT [FK_FieldReference_TemplateField_TemplateFieldId] REFERENCES [dbo].[TemplateField] ([Id]) ON DELETE CASCADE,
    [ReferenceId] uniqueidentifier NOT NULL CONSTRAINT [FK_FieldReference_References_ReferenceId] REFERENCES [dbo].[References] ([Id]) ON DELETE CASCADE,
    [Expression] nvarchar(max) NULL,
    CONSTRAINT [PK_FieldReference] PRIMARY KEY ([TemplateFieldId], [ReferenceId])
);

CREATE INDEX [IX_Functions_FunctionId] ON [dbo].[Functions] ([FunctionId]);
CREATE INDEX [IX_RoleFunctions_FunctionId] ON [dbo].[RoleFunctions] ([FunctionId]);
CREATE INDEX [IX_UserRole_RoleId] ON [dbo].[UserRole] ([RoleId]);
CREATE INDEX [IX_TemplateSection_TemplateId] ON [dbo].[TemplateSection] ([TemplateId]);
CREATE INDEX [IX_TemplateField_TemplateSectionId] ON [dbo].[TemplateField] ([TemplateSectionId]);
CREATE INDEX [IX_Journals_TemplateId] ON [dbo].[Journals] ([TemplateId]);
CREATE INDEX [IX_UserJournal_JournalId] ON [dbo].[UserJournal] ([JournalId]);
CREATE INDEX [IX_JournalUserSetting_JournalId] ON [dbo].[JournalUserSetting] ([JournalId]);
CREATE INDEX [IX_References_TemplateId] ON [dbo].[References] ([TemplateId]);
CREATE INDEX [IX_FieldReference_ReferenceId] ON [dbo].[FieldReference] ([ReferenceId]);

-- Начальные данные (те же строки, что в Init.sqlite.sql и ModelBuilderExtension.Seed)
INSERT INTO [dbo].[Settings] ([Id], [Code], [Description], [Value], [SettingType]) VALUES
    ('64BFB1C7-60AE-46B2-9441-9A365345A531', N'UNC_PATH', N'Путь до корневого каталога (или конфигурационного файла) центральной базы данных', N'', 1),
    ('320FA2F0-8C84-44F4-94CE-D5D03C646C5D', N'SIGNATURE_IMG_WIDTH', N'Ширина изображения подписи (пикс.)', N'100', 0),
    ('1540CBBB-9C10-4F13-AFC0-7BD361560AA3', N'SIGNATURE_IMG_HEIGHT', N'Высота изображения подписи (пикс.)', N'50', 0);

INSERT INTO [dbo].[Functions] ([Id], [Code], [Description], [FunctionId], [Group]) VALUES
    ('DF8C590A-F913-4476-974D-464A555BBB24', N'JOURNALS', N'Просмотр списка журналов', NULL, N'JOURNALS'),
    ('3F76E415-688C-463A-9B86-1D658C2B50F3', N'PRINT_JOURNAL', N'Печать журнала', 'DF8C590A-F913-4476-974D-464A555BBB24', N'JOURNALS'),
    ('467A50B0-25C9-4F04-899E-E3CA42E87D02', N'ARCHIVE', N'Просмотр архива журналов', NULL, N'ARCHIVE'),
    ('94AC108B-7C26-4633-B86E-965227383C68', N'PRINT_ARCHIVE', N'Печать архива', '467A50B0-25C9-4F04-899E-E3CA42E87D02', N'ARCHIVE'),
    ('21998200-920E-495E-A72B-4F44866F8235', N'ROLES', N'Управление ролями', NULL, N'ROLES'),
    ('93978F79-DA89-463A-A20C-0D0301F443C2', N'USERS', N'Управление пользователями', NULL, N'ROLES');

INSERT INTO [dbo].[Roles] ([Id], [Name], [Description]) VALUES
    ('7F259E1E-15C2-4F3D-A848-C6F6FF89F738', N'Администратор', N'Полный доступ ко всем функциям');

INSERT INTO [dbo].[RoleFunctions] ([RoleId], [FunctionId])
    SELECT '7F259E1E-15C2-4F3D-A848-C6F6FF89F738', [Id] FROM [dbo].[Functions];

INSERT INTO [dbo].[Users] ([Id], [Login], [IsActive], [Password], [Name], [Email], [PhoneNumber], [Description], [Organization], [Position], [Signature]) VALUES
    ('26491C92-9FB0-4E04-9171-AB661501834A', N'admin', 1, N'21232f297a57a5a743894a0e4a801fc3', N'Администратор', NULL, NULL, N'Администратор системы', N'Briletec', NULL, NULL);

INSERT INTO [dbo].[UserRole] ([UserId], [RoleId]) VALUES
    ('26491C92-9FB0-4E04-9171-AB661501834A', '7F259E1E-15C2-4F3D-A848-C6F6FF89F738');
