/*
 * Supplies EF Core with runtime metadata for the FolderConfig entity. Create adds the entity type
 * with four properties, a primary key on Id and a unique index on FolderId. CreateForeignKey1 ties
 * FolderId to the Id key of Folder and adds navigations on both ends, and CreateAnnotations maps
 * the type to the FolderConfigs table. CreateForeignKey1 looks up properties and keys that Create
 * built, so Create must first run for both FolderConfig and Folder.
 */
using System;
using System.Reflection;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Valdazo.Data.CompiledModels
{
    [EntityFrameworkInternal]
    public class FolderConfigEntityType
    {
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType? baseEntityType = null)
        {
            // The declared counts match what is added below and in CreateForeignKey1: four
            // properties, one key, one unnamed index, one foreign key and one navigation on this
            // type.
            var runtimeEntityType = model.AddEntityType(
                "Valdazo.Data.Entities.FolderConfig",
                typeof(FolderConfig),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyBag: false,
                derivedTypesCount: 0,
                propertyCount: 4,
                complexPropertyCount: 0,
                navigationCount: 1,
                skipNavigationCount: 0,
                servicePropertyCount: 0,
                foreignKeyCount: 1,
                unnamedIndexCount: 1,
                namedIndexCount: 0,
                keyCount: 1,
                triggerCount: 0);

            // Id is generated on insert: a value of 0 counts as unset, and changing Id after the
            // entity is saved throws.
            var id = runtimeEntityType.AddProperty("Id", typeof(int),
                propertyInfo: typeof(FolderConfig).GetProperty("Id", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)!,
                fieldInfo: typeof(FolderConfig).GetField("<Id>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)!,
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: 0);

            runtimeEntityType.AddProperty("ConfigJson", typeof(string),
                propertyInfo: typeof(FolderConfig).GetProperty("ConfigJson", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)!,
                fieldInfo: typeof(FolderConfig).GetField("<ConfigJson>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)!);

            // FolderId treats 0 as unset; it is filled either directly or through the Folder
            // navigation.
            var folderId = runtimeEntityType.AddProperty("FolderId", typeof(int),
                propertyInfo: typeof(FolderConfig).GetProperty("FolderId", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)!,
                fieldInfo: typeof(FolderConfig).GetField("<FolderId>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)!,
                sentinel: 0);

            // The unset value for UpdatedAt is default(DateTime), year 1 with unspecified kind.
            runtimeEntityType.AddProperty("UpdatedAt", typeof(DateTime),
                propertyInfo: typeof(FolderConfig).GetProperty("UpdatedAt", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)!,
                fieldInfo: typeof(FolderConfig).GetField("<UpdatedAt>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)!,
                sentinel: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            var key = runtimeEntityType.AddKey(
                new[] { id });
            runtimeEntityType.SetPrimaryKey(key);

            // The unique index on FolderId allows at most one FolderConfig row per folder, which
            // backs the one-to-one foreign key built in CreateForeignKey1.
            var index = runtimeEntityType.AddIndex(
                new[] { folderId },
                name: null,
                unique: true);

            return runtimeEntityType;
        }

        public static RuntimeForeignKey CreateForeignKey1(RuntimeEntityType declaringEntityType, RuntimeEntityType principalEntityType)
        {
            // Required, unique and cascading: every config belongs to exactly one folder, a folder
            // has at most one config, and deleting the folder deletes its config.
            var runtimeForeignKey = declaringEntityType.AddForeignKey(new[] { declaringEntityType.FindProperty("FolderId")! },
                principalEntityType.FindKey(new[] { principalEntityType.FindProperty("Id")! })!,
                principalEntityType,
                deleteBehavior: DeleteBehavior.Cascade,
                unique: true,
                required: true);

            var folder = declaringEntityType.AddNavigation("Folder",
                runtimeForeignKey,
                onDependent: true,
                typeof(Folder),
                propertyInfo: typeof(FolderConfig).GetProperty("Folder", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                fieldInfo: typeof(FolderConfig).GetField("<Folder>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

            // Folder.Config is the principal end over the same foreign key, so FolderConfig.Folder
            // and Folder.Config stay paired.
            var config = principalEntityType.AddNavigation("Config",
                runtimeForeignKey,
                onDependent: false,
                typeof(FolderConfig),
                propertyInfo: typeof(Folder).GetProperty("Config", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                fieldInfo: typeof(Folder).GetField("<Config>k__BackingField", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

            return runtimeForeignKey;
        }

        /// <summary>
        /// Only the table name gets a value; the schema, view, function and SQL query annotations
        /// are null, so the type maps to a plain table in the default schema.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "FolderConfigs");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
