/*
 * Creates the whole SQLite schema in two groups. The upload group is UploadFolders with its
 * exclusions, records and sessions. The catalog group is Folders with their configs, runs, jobs
 * and media files. Folders and LocalRuns reference each other, and so do LocalJobs and MediaFiles,
 * so some tables are created without one of their foreign keys; AddForeignKey calls at the end of
 * Up add those keys once both tables exist. Down undoes this: it first drops the foreign keys that
 * close those loops, then drops each dependent table before the table it points to.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valdazo.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DisabledConnectionIdsJson is required text, and FailuresDismissedAt is an optional
            // timestamp stored as TEXT, like every DateTime column in this schema.
            migrationBuilder.CreateTable(
                name: "UploadFolders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    DisabledConnectionIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                    FailuresDismissedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadFolders", x => x.Id);
                });

            // Deleting an upload folder deletes its exclusions, as it does its records and
            // sessions below.
            migrationBuilder.CreateTable(
                name: "UploadExclusions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UploadFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountKey = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadExclusions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UploadExclusions_UploadFolders_UploadFolderId",
                        column: x => x.UploadFolderId,
                        principalTable: "UploadFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConnectionId is a Guid stored as TEXT, and Unconfirmed is a bool stored as INTEGER 0
            // or 1. SessionId may be null, and no foreign key ties it to UploadSessions, so the
            // database does not check that the session exists.
            migrationBuilder.CreateTable(
                name: "UploadRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UploadFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountKey = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UploadedFileSize = table.Column<long>(type: "INTEGER", nullable: true),
                    MetadataFingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FailedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Unconfirmed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UploadRecords_UploadFolders_UploadFolderId",
                        column: x => x.UploadFolderId,
                        principalTable: "UploadFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsSelection is a bool stored as INTEGER. PauseReason and FinishedAt stay null until
            // they are set.
            migrationBuilder.CreateTable(
                name: "UploadSessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UploadFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    PauseReason = table.Column<string>(type: "TEXT", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsSelection = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UploadSessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UploadSessions_UploadFolders_UploadFolderId",
                        column: x => x.UploadFolderId,
                        principalTable: "UploadFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created without its foreign key to Folders, because Folders is created next. The
            // cascading key is added near the end of Up.
            migrationBuilder.CreateTable(
                name: "FolderConfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfigJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FolderConfigs", x => x.Id);
                });

            // LastRunId points into LocalRuns, which itself references Folders. That key is
            // therefore added after both tables exist, with SET NULL on delete.
            migrationBuilder.CreateTable(
                name: "Folders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    LastScannedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastOpenedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastRunId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Folders", x => x.Id);
                });

            // The primary key is a string and is not generated by the database, so the application
            // must supply unique ids, as it must for LocalJobs. Status is stored as text, not as
            // an enum number.
            migrationBuilder.CreateTable(
                name: "LocalRuns",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerRunId = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SettingsSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastActivityAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalRuns", x => x.Id);
                    // Deleting a folder deletes its runs, and through the key below, each run's
                    // jobs.
                    table.ForeignKey(
                        name: "FK_LocalRuns_Folders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "Folders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created before MediaFiles, so the foreign key from ImageId to MediaFiles is added at
            // the end of Up. The three status columns are stored as text.
            migrationBuilder.CreateTable(
                name: "LocalJobs",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    LocalRunId = table.Column<string>(type: "TEXT", nullable: false),
                    ImageId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerJobId = table.Column<string>(type: "TEXT", nullable: true),
                    UploadStatus = table.Column<string>(type: "TEXT", nullable: false),
                    ServerStatus = table.Column<string>(type: "TEXT", nullable: false),
                    ApplyStatus = table.Column<string>(type: "TEXT", nullable: false),
                    UploadAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplyAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpiredRetryCount = table.Column<int>(type: "INTEGER", nullable: true),
                    NextUploadAttemptAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UploadUrl = table.Column<string>(type: "TEXT", nullable: true),
                    UploadUrlExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ResultJson = table.Column<string>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalJobs", x => x.Id);
                    // Deleting a run deletes all of its jobs.
                    table.ForeignKey(
                        name: "FK_LocalJobs_LocalRuns_LocalRunId",
                        column: x => x.LocalRunId,
                        principalTable: "LocalRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One catalogued file, unique per folder and relative path. Its metadata lists and
            // EXIF data are stored as JSON text, and it has an optional link to its current job.
            migrationBuilder.CreateTable(
                name: "MediaFiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    LastWriteTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsVideo = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExifReadAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExifJson = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    KeywordsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CategoriesJson = table.Column<string>(type: "TEXT", nullable: true),
                    IsEditorial = table.Column<bool>(type: "INTEGER", nullable: true),
                    Country = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    ShootingDate = table.Column<string>(type: "TEXT", nullable: true),
                    CurrentJobId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MediaFiles", x => x.Id);
                    // Deleting a folder deletes its media files, which in turn deletes their jobs
                    // through FK_LocalJobs_MediaFiles_ImageId.
                    table.ForeignKey(
                        name: "FK_MediaFiles_Folders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "Folders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a job clears CurrentJobId on the file that pointed to it, instead
                    // of deleting the file.
                    table.ForeignKey(
                        name: "FK_MediaFiles_LocalJobs_CurrentJobId",
                        column: x => x.CurrentJobId,
                        principalTable: "LocalJobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Unique, so a folder has at most one config row.
            migrationBuilder.CreateIndex(
                name: "IX_FolderConfigs_FolderId",
                table: "FolderConfigs",
                column: "FolderId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Folders_LastOpenedAt",
                table: "Folders",
                column: "LastOpenedAt");

            // Unique, so no two folders can share a last run. SQLite treats NULLs as distinct, so
            // any number of folders may have no last run.
            migrationBuilder.CreateIndex(
                name: "IX_Folders_LastRunId",
                table: "Folders",
                column: "LastRunId",
                unique: true);

            // Two folder rows can never have the same Path. An insert with an existing path fails
            // rather than creating a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_Folders_Path",
                table: "Folders",
                column: "Path",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocalJobs_ImageId",
                table: "LocalJobs",
                column: "ImageId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalJobs_LocalRunId",
                table: "LocalJobs",
                column: "LocalRunId");

            // Unique only among non-null values, so jobs not yet known to the server can share a
            // null ServerJobId.
            migrationBuilder.CreateIndex(
                name: "IX_LocalJobs_ServerJobId",
                table: "LocalJobs",
                column: "ServerJobId",
                unique: true);

            // A composite index led by UploadStatus, so it helps queries that filter on upload
            // status, on upload and server status, or on all three.
            migrationBuilder.CreateIndex(
                name: "IX_LocalJobs_UploadStatus_ServerStatus_ApplyStatus",
                table: "LocalJobs",
                columns: new[] { "UploadStatus", "ServerStatus", "ApplyStatus" });

            // Led by FolderId, so it also covers lookups of runs by folder alone.
            migrationBuilder.CreateIndex(
                name: "IX_LocalRuns_FolderId_Status",
                table: "LocalRuns",
                columns: new[] { "FolderId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_LocalRuns_ServerRunId",
                table: "LocalRuns",
                column: "ServerRunId",
                unique: true);

            // Unique, so one job is the current job of at most one file, while many files can have
            // no current job.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_CurrentJobId",
                table: "MediaFiles",
                column: "CurrentJobId",
                unique: true);

            // Unique per folder and relative path, so scanning the same file twice cannot create
            // two rows.
            migrationBuilder.CreateIndex(
                name: "IX_MediaFiles_FolderId_RelativePath",
                table: "MediaFiles",
                columns: new[] { "FolderId", "RelativePath" },
                unique: true);

            // The unique key is led by AccountKey, so it cannot serve lookups by folder alone. The
            // separate UploadFolderId index below covers those.
            migrationBuilder.CreateIndex(
                name: "IX_UploadExclusions_AccountKey_UploadFolderId_FileName",
                table: "UploadExclusions",
                columns: new[] { "AccountKey", "UploadFolderId", "FileName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UploadExclusions_UploadFolderId",
                table: "UploadExclusions",
                column: "UploadFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_UploadFolders_Path",
                table: "UploadFolders",
                column: "Path",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UploadRecords_AccountKey_UploadFolderId_FileName",
                table: "UploadRecords",
                columns: new[] { "AccountKey", "UploadFolderId", "FileName" },
                unique: true);

            // An index without a foreign key, used only for lookups.
            migrationBuilder.CreateIndex(
                name: "IX_UploadRecords_SessionId",
                table: "UploadRecords",
                column: "SessionId");

            // Led by State, so it serves filtering by state alone as well as by state and account.
            migrationBuilder.CreateIndex(
                name: "IX_UploadRecords_State_AccountKey",
                table: "UploadRecords",
                columns: new[] { "State", "AccountKey" });

            migrationBuilder.CreateIndex(
                name: "IX_UploadRecords_UploadFolderId",
                table: "UploadRecords",
                column: "UploadFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_UploadSessions_UploadFolderId_State",
                table: "UploadSessions",
                columns: new[] { "UploadFolderId", "State" });

            // The key left out when FolderConfigs was created. It cascades, so deleting a folder
            // removes its config.
            migrationBuilder.AddForeignKey(
                name: "FK_FolderConfigs_Folders_FolderId",
                table: "FolderConfigs",
                column: "FolderId",
                principalTable: "Folders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // SET NULL, so deleting a folder's last run leaves the folder in place with no last
            // run.
            migrationBuilder.AddForeignKey(
                name: "FK_Folders_LocalRuns_LastRunId",
                table: "Folders",
                column: "LastRunId",
                principalTable: "LocalRuns",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // The key left out when LocalJobs was created. Deleting a media file deletes every job
            // made for it.
            migrationBuilder.AddForeignKey(
                name: "FK_LocalJobs_MediaFiles_ImageId",
                table: "LocalJobs",
                column: "ImageId",
                principalTable: "MediaFiles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These four drops break the Folders–LocalRuns and LocalJobs–MediaFiles loops. The
            // drops that follow then only have to respect the foreign keys that remain.
            migrationBuilder.DropForeignKey(
                name: "FK_LocalRuns_Folders_FolderId",
                table: "LocalRuns");

            migrationBuilder.DropForeignKey(
                name: "FK_MediaFiles_Folders_FolderId",
                table: "MediaFiles");

            migrationBuilder.DropForeignKey(
                name: "FK_LocalJobs_LocalRuns_LocalRunId",
                table: "LocalJobs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocalJobs_MediaFiles_ImageId",
                table: "LocalJobs");

            // FolderConfigs and the three upload child tables are dropped before the tables they
            // point to.
            migrationBuilder.DropTable(
                name: "FolderConfigs");

            migrationBuilder.DropTable(
                name: "UploadExclusions");

            migrationBuilder.DropTable(
                name: "UploadRecords");

            migrationBuilder.DropTable(
                name: "UploadSessions");

            migrationBuilder.DropTable(
                name: "UploadFolders");

            // Folders still has its key to LocalRuns, so it is dropped first.
            migrationBuilder.DropTable(
                name: "Folders");

            migrationBuilder.DropTable(
                name: "LocalRuns");

            // MediaFiles still has its key to LocalJobs, so it goes before LocalJobs.
            migrationBuilder.DropTable(
                name: "MediaFiles");

            migrationBuilder.DropTable(
                name: "LocalJobs");
        }
    }
}
