/*
 * Builds Entity Framework Core runtime metadata for the UploadSession entity. Create registers
 * seven properties, a primary key on Id and an index over UploadFolderId and State.
 * CreateForeignKey1 links UploadFolderId to the principal entity's Id, and CreateAnnotations maps
 * the entity to the UploadSessions table. The foreign key step looks up properties by name, so
 * Create must run first for both entity types. PauseReason and State are stored as enum names in
 * strings and read back with a fallback value.
 */
using System;
using System.Reflection;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Valdazo.Data.CompiledModels
{
    [EntityFrameworkInternal]
    public class UploadSessionEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType? baseEntityType = null)
        {
            // These counts must match what is added: seven properties below, one key, one unnamed
            // index and the one foreign key added by CreateForeignKey1.
            var runtimeEntityType = model.AddEntityType(
                "Valdazo.Data.Entities.UploadSession",
                typeof(UploadSession),
                baseEntityType,
                propertyCount: 7,
                foreignKeyCount: 1,
                unnamedIndexCount: 1,
                keyCount: 1);

            // Id is generated by the store on insert, and 0 is the sentinel meaning "not yet
            // assigned". Changing Id after it has been saved throws.
            var id = runtimeEntityType.AddProperty(
                "Id",
                typeof(int),
                propertyInfo: typeof(UploadSession).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<Id>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: 0);

            runtimeEntityType.AddProperty(
                "FinishedAt",
                typeof(DateTime?),
                propertyInfo: typeof(UploadSession).GetProperty("FinishedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<FinishedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);

            runtimeEntityType.AddProperty(
                "IsSelection",
                typeof(bool),
                propertyInfo: typeof(UploadSession).GetProperty("IsSelection", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<IsSelection>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: false);

            var pauseReason = runtimeEntityType.AddProperty(
                "PauseReason",
                typeof(UploadPauseReason?),
                propertyInfo: typeof(UploadSession).GetProperty("PauseReason", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<PauseReason>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nullable: true);
            // The converter writes the enum name as a string. On read, it passes User as the
            // fallback to TolerantEnumConverter.Parse, and EF Core does not run converters on
            // null, so a null PauseReason stays null.
            pauseReason.SetValueConverter(new ValueConverter<UploadPauseReason, string>(
                v => v.ToString(),
                v => TolerantEnumConverter.Parse<UploadPauseReason>(v, UploadPauseReason.User),
                null));

            // The sentinel is default(DateTime), so an unset StartedAt is recognised as not yet
            // given a value.
            var startedAt = runtimeEntityType.AddProperty(
                "StartedAt",
                typeof(DateTime),
                propertyInfo: typeof(UploadSession).GetProperty("StartedAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<StartedAt>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Unspecified));

            var state = runtimeEntityType.AddProperty(
                "State",
                typeof(UploadSessionState),
                propertyInfo: typeof(UploadSession).GetProperty("State", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<State>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            // State is also stored as its enum name, and Finished is passed as the fallback when a
            // stored string is read back.
            state.SetValueConverter(new ValueConverter<UploadSessionState, string>(
                v => v.ToString(),
                v => TolerantEnumConverter.Parse<UploadSessionState>(v, UploadSessionState.Finished),
                null));
            // The sentinel is given as the stored string and turned into an enum through the
            // converter, so this call must follow SetValueConverter.
            state.SetSentinelFromProviderValue("Running");

            var uploadFolderId = runtimeEntityType.AddProperty(
                "UploadFolderId",
                typeof(int),
                propertyInfo: typeof(UploadSession).GetProperty("UploadFolderId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                fieldInfo: typeof(UploadSession).GetField("<UploadFolderId>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                sentinel: 0);

            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // Composite index with UploadFolderId first, so queries filtering by folder, or by
            // folder and state together, can use it. No unique flag is set.
            var index = runtimeEntityType.AddIndex(
                new[] { uploadFolderId, state });

            return runtimeEntityType;
        }

        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // The null-forgiving lookups rely on both entity types' Create having run. Because the
            // key is required with cascade delete, removing a principal row also removes its
            // sessions.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("UploadFolderId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: DeleteBehavior.Cascade,
                required: true,
                ownership: false);

            return runtimeForeignKey;
        }

        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Only TableName gets a value; the function, schema, SQL query, view and view-schema
            // annotations are null, leaving a plain table mapping in the default schema.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "UploadSessions");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
