/*
 * Maps the app's entities onto a relational schema: required columns, unique and lookup indexes,
 * relationships and their delete behavior. Each enum column is stored as its name through
 * TolerantEnumConverter, so a stored name this build doesn't recognise reads back as the fallback
 * given here rather than failing materialization. Folders own their media files, config and local
 * runs by cascade, and runs and media files both own jobs. Upload records, exclusions and sessions
 * carry only a foreign key to an upload folder, with no navigation property, and are deleted along
 * with it.
 */
using System.Linq.Expressions;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdazo.Data;

public class ValdazoDbContext(DbContextOptions<ValdazoDbContext> options) : DbContext(options)
{
    public DbSet<Folder> Folders => Set<Folder>();
    public DbSet<MediaFile> MediaFiles => Set<MediaFile>();
    public DbSet<FolderConfig> FolderConfigs => Set<FolderConfig>();
    public DbSet<LocalRun> LocalRuns => Set<LocalRun>();
    public DbSet<LocalJob> LocalJobs => Set<LocalJob>();
    public DbSet<UploadRecord> UploadRecords => Set<UploadRecord>();
    public DbSet<UploadExclusion> UploadExclusions => Set<UploadExclusion>();
    public DbSet<UploadFolder> UploadFolders => Set<UploadFolder>();
    public DbSet<UploadSession> UploadSessions => Set<UploadSession>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Folder>(e =>
        {
            e.Property(f => f.Path).IsRequired();
            e.HasIndex(f => f.Path).IsUnique();
            e.HasIndex(f => f.LastOpenedAt);
            // One-to-one with no inverse navigation; deleting the run nulls LastRunId and keeps
            // the folder.
            e.HasOne(f => f.LastRun).WithOne().HasForeignKey<Folder>(f => f.LastRunId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<MediaFile>(e =>
        {
            e.Property(f => f.RelativePath).IsRequired();
            // A relative path may repeat across folders but only once within one folder.
            e.HasIndex(f => new { f.FolderId, f.RelativePath }).IsUnique();
            e.HasIndex(f => f.CurrentJobId);
            e.HasOne(f => f.Folder).WithMany(f => f.Files).HasForeignKey(f => f.FolderId).OnDelete(DeleteBehavior.Cascade);
            // Deleting the current job clears CurrentJobId and leaves the media file in place.
            e.HasOne(f => f.CurrentJob).WithOne().HasForeignKey<MediaFile>(f => f.CurrentJobId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<FolderConfig>(e =>
        {
            e.Property(f => f.ConfigJson).IsRequired();
            // The unique FolderId limits each folder to at most one config row.
            e.HasIndex(f => f.FolderId).IsUnique();
            e.HasOne(f => f.Folder).WithOne(f => f.Config).HasForeignKey<FolderConfig>(f => f.FolderId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<LocalRun>(e =>
        {
            e.Property(r => r.Id).IsRequired();
            // Written with ToString and read with Enum.TryParse, so a stored "Foo" becomes
            // Completed. A numeric string such as "7" still parses, even to an undefined member.
            e.Property(r => r.Status).HasConversion(TolerantEnumConverter.Create(LocalRunStatus.Completed)).IsRequired();
            e.Property(r => r.SettingsSnapshotJson).IsRequired();
            e.HasIndex(r => r.ServerRunId).IsUnique();
            e.HasIndex(r => new { r.FolderId, r.Status });
            e.HasOne(r => r.Folder).WithMany(f => f.LocalRuns).HasForeignKey(r => r.FolderId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<LocalJob>(e =>
        {
            e.Property(j => j.Id).IsRequired();
            // Each job status gets its own fallback: Uploaded, Completed and Written.
            e.Property(j => j.UploadStatus).HasConversion(TolerantEnumConverter.Create(LocalUploadStatus.Uploaded)).IsRequired();
            e.Property(j => j.ServerStatus).HasConversion(TolerantEnumConverter.Create(LocalServerJobStatus.Completed)).IsRequired();
            e.Property(j => j.ApplyStatus).HasConversion(TolerantEnumConverter.Create(LocalApplyStatus.Written)).IsRequired();
            e.HasIndex(j => j.LocalRunId);
            e.HasIndex(j => j.ImageId);
            e.HasIndex(j => j.ServerJobId).IsUnique();
            // UploadStatus leads this composite index, so it helps filters that include
            // UploadStatus; a filter on ServerStatus alone gets no benefit.
            e.HasIndex(j => new { j.UploadStatus, j.ServerStatus, j.ApplyStatus });
            e.HasOne(j => j.LocalRun).WithMany(r => r.Jobs).HasForeignKey(j => j.LocalRunId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(j => j.Image).WithMany(f => f.Jobs).HasForeignKey(j => j.ImageId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UploadRecord>(e =>
        {
            e.Property(r => r.AccountKey).IsRequired();
            e.Property(r => r.FileName).IsRequired();
            // Foreign key without navigation properties; removing the upload folder cascades to
            // its records.
            e.HasOne<UploadFolder>().WithMany().HasForeignKey(r => r.UploadFolderId).OnDelete(DeleteBehavior.Cascade);
            e.Property(r => r.State).HasConversion(TolerantEnumConverter.Create(UploadRecordState.Failed)).IsRequired();
            // One record per account, upload folder and file name; inserting a duplicate of that
            // triple violates the index.
            e.HasIndex(r => new { r.AccountKey, r.UploadFolderId, r.FileName }).IsUnique();
            e.HasIndex(r => new { r.State, r.AccountKey });
            e.HasIndex(r => r.SessionId);
        });

        modelBuilder.Entity<UploadExclusion>(e =>
        {
            e.Property(x => x.AccountKey).IsRequired();
            e.Property(x => x.FileName).IsRequired();
            e.HasOne<UploadFolder>().WithMany().HasForeignKey(x => x.UploadFolderId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { x.AccountKey, x.UploadFolderId, x.FileName }).IsUnique();
        });

        modelBuilder.Entity<UploadFolder>(e =>
        {
            e.Property(f => f.Path).IsRequired();
            e.Property(f => f.DisabledConnectionIdsJson).IsRequired();
            e.HasIndex(f => f.Path).IsUnique();
        });

        modelBuilder.Entity<UploadSession>(e =>
        {
            e.HasOne<UploadFolder>().WithMany().HasForeignKey(s => s.UploadFolderId).OnDelete(DeleteBehavior.Cascade);
            e.Property(s => s.State).HasConversion(TolerantEnumConverter.Create(UploadSessionState.Finished)).IsRequired();
            // Unlike State, PauseReason is not marked required. A stored name that isn't
            // recognised reads back as User.
            e.Property(s => s.PauseReason).HasConversion(TolerantEnumConverter.Create(UploadPauseReason.User));
            e.HasIndex(s => new { s.UploadFolderId, s.State });
        });
    }
}
