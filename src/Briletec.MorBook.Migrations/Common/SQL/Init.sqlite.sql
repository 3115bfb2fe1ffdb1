-- Общая БД MorBook (SQLite): схема и начальные данные.
-- Guid хранятся как TEXT в верхнем регистре (как EF Core Sqlite); тип UNIQUEIDENTIFIER нужен, чтобы System.Data.SQLite (Dapper) читал их как Guid.

CREATE TABLE "Functions" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Code" TEXT NULL,
    "Description" TEXT NULL,
    "FunctionId" UNIQUEIDENTIFIER NULL,
    "Group" TEXT NULL,
    FOREIGN KEY ("FunctionId") REFERENCES "Functions" ("Id")
);

CREATE TABLE "Roles" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "Description" TEXT NULL
);

CREATE TABLE "RoleFunctions" (
    "RoleId" UNIQUEIDENTIFIER NOT NULL,
    "FunctionId" UNIQUEIDENTIFIER NOT NULL,
    PRIMARY KEY ("RoleId", "FunctionId"),
    FOREIGN KEY ("RoleId") REFERENCES "Roles" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("FunctionId") REFERENCES "Functions" ("Id") ON DELETE CASCADE
);

CREATE TABLE "Users" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Login" TEXT NOT NULL,
    "IsActive" INTEGER NOT NULL,
    "Password" TEXT NULL,
    "Name" TEXT NULL,
    "Email" TEXT NULL,
    "PhoneNumber" TEXT NULL,
    "Description" TEXT NULL,
    "Organization" TEXT NULL,
    "Position" TEXT NULL,
    "Signature" TEXT NULL
);

CREATE TABLE "UserRole" (
    "UserId" UNIQUEIDENTIFIER NOT NULL,
    "RoleId" UNIQUEIDENTIFIER NOT NULL,
    PRIMARY KEY ("UserId", "RoleId"),
    FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("RoleId") REFERENCES "Roles" ("Id") ON DELETE CASCADE
);

CREATE TABLE "Settings" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Code" TEXT NOT NULL,
    "Description" TEXT NULL,
    "Value" TEXT NULL,
    "SettingType" INTEGER NOT NULL
);

CREATE TABLE "Templates" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "IsSpread" INTEGER NOT NULL,
    "IsNumberedAndLaced" INTEGER NOT NULL,
    "IsLandscapeOrientation" INTEGER NOT NULL,
    "CreationDate" TEXT NOT NULL,
    "LastModificationDate" TEXT NULL
);

CREATE TABLE "TemplateSection" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "NumberOfPages" INTEGER NOT NULL,
    "TablePartMaxRows" INTEGER NOT NULL,
    "Number" INTEGER NOT NULL,
    "TemplateId" UNIQUEIDENTIFIER NOT NULL,
    FOREIGN KEY ("TemplateId") REFERENCES "Templates" ("Id") ON DELETE CASCADE
);

CREATE TABLE "TemplateField" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "Type" INTEGER NOT NULL,
    "Length" INTEGER NOT NULL,
    "PartType" INTEGER NOT NULL,
    "Number" INTEGER NOT NULL,
    "TemplateSectionId" UNIQUEIDENTIFIER NOT NULL,
    FOREIGN KEY ("TemplateSectionId") REFERENCES "TemplateSection" ("Id") ON DELETE CASCADE
);

CREATE TABLE "Licenses" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "UploadDate" TEXT NOT NULL,
    "Expiration" TEXT NOT NULL,
    "PublicKey" TEXT NULL
);

CREATE TABLE "LicenseTemplate" (
    "LicenseId" UNIQUEIDENTIFIER NOT NULL,
    "TemplateId" UNIQUEIDENTIFIER NOT NULL,
    PRIMARY KEY ("LicenseId", "TemplateId"),
    FOREIGN KEY ("LicenseId") REFERENCES "Licenses" ("Id") ON DELETE CASCADE
);

CREATE TABLE "Journals" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "LastModifiedDate" TEXT NULL,
    "PartNumber" INTEGER NOT NULL,
    "StartDate" TEXT NOT NULL,
    "EndDate" TEXT NULL,
    "IsArchive" INTEGER NOT NULL,
    "DbFileNameHash" TEXT NOT NULL,
    "ScanFileName" TEXT NULL,
    "Subtype" TEXT NULL,
    "TemplateId" UNIQUEIDENTIFIER NOT NULL,
    FOREIGN KEY ("TemplateId") REFERENCES "Templates" ("Id") ON DELETE CASCADE
);

CREATE TABLE "UserJournal" (
    "UserId" UNIQUEIDENTIFIER NOT NULL,
    "JournalId" UNIQUEIDENTIFIER NOT NULL,
    PRIMARY KEY ("UserId", "JournalId"),
    FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("JournalId") REFERENCES "Journals" ("Id") ON DELETE CASCADE
);

CREATE TABLE "JournalUserSetting" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "UserId" UNIQUEIDENTIFIER NOT NULL,
    "SectionId" UNIQUEIDENTIFIER NOT NULL,
    "JournalId" UNIQUEIDENTIFIER NOT NULL,
    "PageSize" INTEGER NOT NULL,
    FOREIGN KEY ("JournalId") REFERENCES "Journals" ("Id") ON DELETE CASCADE
);

CREATE TABLE "JournalSyncs" (
    "JournalId" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "LastSyncedDateTime" TEXT NULL
);

CREATE TABLE "LastSyncedDateTime" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "DateTime" TEXT NULL
);

CREATE TABLE "ExcelSources" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "FileName" TEXT NULL
);

CREATE TABLE "References" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "TemplateId" UNIQUEIDENTIFIER NOT NULL,
    "Type" INTEGER NOT NULL,
    "SourceId" TEXT NULL,
    "TableName" TEXT NULL,
    "Description" TEXT NULL,
    "AdditionalParameters" TEXT NULL,
    "Expression" TEXT NULL,
    FOREIGN KEY ("TemplateId") REFERENCES "Templates" ("Id")
);

CREATE TABLE "FieldReference" (
    "TemplateFieldId" UNIQUEIDENTIFIER NOT NULL,
    "ReferenceId" UNIQUEIDENTIFIER NOT NULL,
    "Expression" TEXT NULL,
    PRIMARY KEY ("TemplateFieldId", "ReferenceId"),
    FOREIGN KEY ("TemplateFieldId") REFERENCES "TemplateField" ("Id") ON DELETE CASCADE,
    FOREIGN KEY ("ReferenceId") REFERENCES "References" ("Id") ON DELETE CASCADE
);

CREATE INDEX "IX_Functions_FunctionId" ON "Functions" ("FunctionId");
CREATE INDEX "IX_RoleFunctions_FunctionId" ON "RoleFunctions" ("FunctionId");
CREATE INDEX "IX_UserRole_RoleId" ON "UserRole" ("RoleId");
CREATE INDEX "IX_TemplateSection_TemplateId" ON "TemplateSection" ("TemplateId");
CREATE INDEX "IX_TemplateField_TemplateSectionId" ON "TemplateField" ("TemplateSectionId");
CREATE INDEX "IX_Journals_TemplateId" ON "Journals" ("TemplateId");
CREATE INDEX "IX_UserJournal_JournalId" ON "UserJournal" ("JournalId");
CREATE INDEX "IX_JournalUserSetting_JournalId" ON "JournalUserSetting" ("JournalId");
CREATE INDEX "IX_References_TemplateId" ON "References" ("TemplateId");
CREATE INDEX "IX_FieldReference_ReferenceId" ON "FieldReference" ("ReferenceId");

-- Начальные данные (те же строки, что в Init.sqlserver.sql и ModelBuilderExtension.Seed)
INSERT INTO "Settings" ("Id", "Code", "Description", "Value", "SettingType") VALUES
    ('64BFB1C7-60AE-46B2-9441-9A365345A531', 'UNC_PATH', 'Путь до корневого каталога (или конфигурационного файла) центральной базы данных', '', 1),
    ('320FA2F0-8C84-44F4-94CE-D5D03C646C5D', 'SIGNATURE_IMG_WIDTH', 'Ширина изображения подписи (пикс.)', '100', 0),
    ('1540CBBB-9C10-4F13-AFC0-7BD361560AA3', 'SIGNATURE_IMG_HEIGHT', 'Высота изображения подписи (пикс.)', '50', 0);

INSERT INTO "Functions" ("Id", "Code", "Description", "FunctionId", "Group") VALUES
    ('DF8C590A-F913-4476-974D-464A555BBB24', 'JOURNALS', 'Просмотр списка журналов', NULL, 'JOURNALS'),
    ('3F76E415-688C-463A-9B86-1D658C2B50F3', 'PRINT_JOURNAL', 'Печать журнала', 'DF8C590A-F913-4476-974D-464A555BBB24', 'JOURNALS'),
    ('467A50B0-25C9-4F04-899E-E3CA42E87D02', 'ARCHIVE', 'Просмотр архива журналов', NULL, 'ARCHIVE'),
    ('94AC108B-7C26-4633-B86E-965227383C68', 'PRINT_ARCHIVE', 'Печать архива', '467A50B0-25C9-4F04-899E-E3CA42E87D02', 'ARCHIVE'),
    ('21998200-920E-495E-A72B-4F44866F8235', 'ROLES', 'Управление ролями', NULL, 'ROLES'),
    ('93978F79-DA89-463A-A20C-0D0301F443C2', 'USERS', 'Управление пользователями', NULL, 'ROLES');

INSERT INTO "Roles" ("Id", "Name", "Description") VALUES
    ('7F259E1E-15C2-4F3D-A848-C6F6FF89F738', 'Администратор', 'Полный доступ ко всем функциям');

INSERT INTO "RoleFunctions" ("RoleId", "FunctionId")
    SELECT '7F259E1E-15C2-4F3D-A848-C6F6FF89F738', "Id" FROM "Functions";

INSERT INTO "Users" ("Id", "Login", "IsActive", "Password", "Name", "Email", "PhoneNumber", "Description", "Organization", "Position", "Signature") VALUES
    ('26491C92-9FB0-4E04-9171-AB661501834A', 'admin', 1, '21232f297a57a5a743894a0e4a801fc3', 'Администратор', NULL, NULL, 'Администратор системы', 'Briletec', NULL, NULL);

INSERT INTO "UserRole" ("UserId", "RoleId") VALUES
    ('26491C92-9FB0-4E04-9171-AB661501834A', '7F259E1E-15C2-4F3D-A848-C6F6FF89F738');
