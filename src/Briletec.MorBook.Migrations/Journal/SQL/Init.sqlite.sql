-- БД журнала MorBook (SQLite). Guid хранятся как TEXT в верхнем регистре.

CREATE TABLE "Sections" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "IsNumberedAndLaced" INTEGER NOT NULL,
    "NumberOfPages" INTEGER NOT NULL,
    "TablePartMaxRows" INTEGER NOT NULL,
    "PageSize" INTEGER NOT NULL,
    "Number" INTEGER NOT NULL
);

CREATE TABLE "Fields" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Name" TEXT NULL,
    "Type" INTEGER NOT NULL,
    "Length" INTEGER NOT NULL,
    "PartType" INTEGER NOT NULL,
    "Number" INTEGER NOT NULL,
    "SectionId" UNIQUEIDENTIFIER NOT NULL,
    "Value" TEXT NULL,
    FOREIGN KEY ("SectionId") REFERENCES "Sections" ("Id") ON DELETE CASCADE
);

CREATE TABLE "FieldValues" (
    "Id" UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    "Row" INTEGER NOT NULL,
    "Value" TEXT NULL,
    "DigitalSignature" TEXT NULL,
    "FullName" TEXT NULL,
    "IsMarkAsError" INTEGER NOT NULL,
    "ErrorReasonRow" TEXT NULL,
    "FieldId" UNIQUEIDENTIFIER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "ChangedAt" TEXT NOT NULL,
    "SyncedAt" TEXT NULL,
    "IsSynced" INTEGER NOT NULL,
    FOREIGN KEY ("FieldId") REFERENCES "Fields" ("Id") ON DELETE CASCADE
);

CREATE INDEX "IX_Fields_SectionId" ON "Fields" ("SectionId");
CREATE INDEX "IX_FieldValues_FieldId" ON "FieldValues" ("FieldId");
