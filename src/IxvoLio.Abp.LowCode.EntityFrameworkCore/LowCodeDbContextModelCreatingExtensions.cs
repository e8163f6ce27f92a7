/*
 * Maps five low-code entities (Group, Package, Table, Field and Design) onto EF Core tables that
 * share one name prefix and the module's schema. Each entity block names its table, applies ABP's
 * conventions, then sets nullability, lengths, defaults and database comments per column. Package
 * owns its Tables and each Table owns its Fields through required one-to-many foreign keys; Design
 * reaches a table only through an indexed TableId column. The DataRules lists on Group, Table and
 * Field are stored as JSON text in a single column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore.Modeling;
using IxvoLio.Abp.LowCode.Entities;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore;

public static class LowCodeDbContextModelCreatingExtensions
{
    /// <summary>
    /// Built once per process from DbTablePrefix plus an underscore, so every table name below is
    /// that prefix, "_" and the entity name, such as the prefix followed by "_Group".
    /// </summary>
    static readonly string _dbTablePrefix = LowCodeDbProperties.DbTablePrefix + "_";

    /// <summary>
    /// 配置低代码数据库
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="optionsAction">配置选项Action</param>
    public static void ConfigureLowCode(
        this ModelBuilder builder,
        Action<LowCodeModelBuilderConfigurationOptions> optionsAction = null)
    {
        // Check.NotNull throws before any entity is configured, so a null builder leaves the model
        // untouched.
        Check.NotNull(builder, nameof(builder));

        var options = new LowCodeModelBuilderConfigurationOptions(
            _dbTablePrefix, LowCodeDbProperties.DbSchema
        );

        // The action is optional; when it is null the null-conditional call skips it and the
        // options keep the prefix and schema passed to the constructor.
        optionsAction?.Invoke(options);
        //分组表
        builder.Entity<Group>(b =>
        {
            // HasComment on the table builder writes a table-level comment into migrations for
            // providers that support comments.
            b.ToTable(_dbTablePrefix + "Group", LowCodeDbProperties.DbSchema).HasComment("分组表");
            // Runs ABP's convention mapping for the base-class members such as Id,
            // ExtraProperties, ConcurrencyStamp and the audit and soft-delete columns, so the
            // HasComment calls on those members further down only add comments on top of it.
            b.ConfigureByConvention();
            // IsRequired makes the column NOT NULL and HasMaxLength caps it at 100 characters, so
            // a longer Code fails when the row is written.
            b.Property(p => p.Code)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("编码");
            b.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("名称");
            b.Property(p => p.Flag)
                .IsRequired()
                .HasComment("状态 1 启用 0 禁用");
            // When SortIndex still holds the CLR default 0, EF Core leaves it out of the INSERT
            // and the database default of 0 applies; lower numbers sort first.
            b.Property(p => p.SortIndex)
                .HasDefaultValue(0)
                .HasComment("排序  数字越小越靠前");
            b.Property(p => p.Tips)
                .HasMaxLength(100)
                .HasComment("提示");
            b.Property(p => p.Remark)
                .HasMaxLength(200)
                .HasComment("备注说明");
            // A length of 36 is enough for a GUID written with hyphens; a top-level group keeps
            // ParentId null.
            b.Property(p => p.ParentId)
                .HasMaxLength(36)
                .HasComment("父级分类（顶级为null）");
            // The list goes to the database as one JSON text column and comes back through
            // Deserialize on read, each time with default serializer options, so property names
            // stay as in the class and casing must match on the way back.
            b.Property(u => u.DataRules).HasConversion(
                u => JsonSerializer.Serialize(u, new JsonSerializerOptions()),//存储json格式
                json => JsonSerializer.Deserialize<List<DataRule>>(json, new JsonSerializerOptions())
            );
            // These calls add column comments only; types, nullability and concurrency handling
            // stay as ConfigureByConvention set them.
            b.Property(p => p.Id).HasComment("主键Id");
            b.Property(p => p.ExtraProperties).HasComment("扩展属性");
            b.Property(p => p.ConcurrencyStamp).HasComment("创建时间戳格式");
            b.Property(p => p.CreationTime).HasComment("创建时间");
            b.Property(p => p.CreatorId).HasComment("创建人Id");
            b.Property(p => p.LastModificationTime).HasComment("修改时间");
            b.Property(p => p.LastModifierId).HasComment("修改人Id");
            b.Property(p => p.IsDeleted).HasComment("是否删除(0:否 1：是)");
            b.Property(p => p.DeleterId).HasComment("删除人Id");
            b.Property(p => p.DeletionTime).HasComment("删除时间");
            b.HasIndex(p => p.Id);
        });

        //应用表
        builder.Entity<Package>(b =>
        {
            // Package rows hold the application itself; their Tables come from the relationship
            // configured below.
            b.ToTable(_dbTablePrefix + "Package", LowCodeDbProperties.DbSchema).HasComment("应用表");
            b.ConfigureByConvention();
            b.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("应用名称");
            // Required and defaulted to 0, so an insert that leaves Category at 0 gets 0 from the
            // database, not NULL.
            b.Property(p => p.Category)
                .IsRequired()
                .HasDefaultValue(0)
                .HasComment("类型（基于此字段区分表单模板样式，例如请假、职称的表单样式不一样）");
            b.Property(p => p.Flag)
                .IsRequired()
                .HasComment("状态 1 启用 0 禁用");
            b.Property(p => p.SortIndex)
                .HasDefaultValue(0)
                .HasComment("排序  数字越小越靠前");
            b.Property(p => p.Remark)
                .HasMaxLength(200)
                .HasComment("备注说明");
            // NameSpace is NOT NULL and limited to 20 characters, so a longer value fails on save.
            b.Property(p => p.NameSpace)
                .IsRequired()
                .HasMaxLength(20)
                .HasComment("命名空间（自动生成表前缀）");
            b.Property(p => p.Published)
                .HasComment("是否发布（发布的时候自动生成表）");
            b.Property(p => p.GroupId)
                .HasMaxLength(36)
                .HasComment("应用分组Id");
            // One Package to many Tables with no navigation back from Table; the foreign key is
            // Table.PackageId, and because it is required EF Core's default delete behavior for
            // this relationship is cascade, and a Table cannot be saved without a Package.
            b.HasMany(p => p.Tables).WithOne().HasForeignKey(t => t.PackageId).IsRequired();
            b.Property(p => p.Id).HasComment("主键Id");
            b.Property(p => p.ExtraProperties).HasComment("扩展属性");
            b.Property(p => p.ConcurrencyStamp).HasComment("创建时间戳格式");
            b.Property(p => p.CreationTime).HasComment("创建时间");
            b.Property(p => p.CreatorId).HasComment("创建人Id");
            b.Property(p => p.LastModificationTime).HasComment("修改时间");
            b.Property(p => p.LastModifierId).HasComment("修改人Id");
            b.Property(p => p.IsDeleted).HasComment("是否删除(0:否 1：是)");
            b.Property(p => p.DeleterId).HasComment("删除人Id");
            b.Property(p => p.DeletionTime).HasComment("删除时间");
            b.HasIndex(p => p.Id);
        });

        //指标表
        builder.Entity<Table>(b =>
        {
            // Table rows describe one indicator each and sit between Package (parent) and Field
            // (children).
            b.ToTable(_dbTablePrefix + "Table", LowCodeDbProperties.DbSchema).HasComment("指标表");
            b.ConfigureByConvention();
            b.Property(p => p.Code)
                .IsRequired()
                .HasMaxLength(50)
                .HasComment("指标编码");
            b.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("指标名称");
            // Category defaults to 0 and is not marked required, so its nullability follows the
            // CLR type.
            b.Property(p => p.Category)
                .HasDefaultValue(0)
                .HasComment("其他服务设置的指标类型(eg:申报服务中申报表指标=99)");
            b.Property(p => p.Flag)
                .IsRequired()
                .HasComment("状态 1 启用 0 禁用");
            b.Property(p => p.SortIndex)
                .HasDefaultValue(0)
                .HasComment("排序  数字越小越靠前");
            b.Property(p => p.Remark)
                .HasMaxLength(200)
                .HasComment("备注说明");
            b.Property(p => p.Published)
                .IsRequired()
                .HasComment("是否发布（发布的时候自动生成表）");
            // Single and IsSystem are NOT NULL, so every row must carry explicit true or false
            // values.
            b.Property(p => p.Single)
                .IsRequired()
                .HasComment("是否单条记录");
            b.Property(p => p.IsSystem)
                .IsRequired()
                .HasComment("是否系统表（系统表不能删除）");
            b.Property(p => p.ProviderKey)
                .HasMaxLength(100)
                .HasComment("关联业务Key");
            b.Property(p => p.ProviderName)
                .HasMaxLength(100)
                .HasComment("关联业务名称");
            b.Property(p => p.PackageId)
                .HasMaxLength(36)
                .HasComment("应用Id--外键");
            // One Table to many Fields through the required Field.TableId key, again without a
            // back-navigation, so the same cascade default and required-parent rule apply one
            // level down.
            b.HasMany(t => t.Fields).WithOne().HasForeignKey(f => f.TableId).IsRequired();
            // Uses the same JSON round trip as Group, so DataRules written by one entity type can
            // be read by another only if both use the same DataRule shape.
            b.Property(u => u.DataRules).HasConversion(
                u => JsonSerializer.Serialize(u, new JsonSerializerOptions()),//存储json格式
                json => JsonSerializer.Deserialize<List<DataRule>>(json, new JsonSerializerOptions())
            );
            b.Property(p => p.Id).HasComment("主键Id");
            b.Property(p => p.ExtraProperties).HasComment("扩展属性");
            b.Property(p => p.ConcurrencyStamp).HasComment("创建时间戳格式");
            b.Property(p => p.CreationTime).HasComment("创建时间");
            b.Property(p => p.CreatorId).HasComment("创建人Id");
            b.Property(p => p.LastModificationTime).HasComment("修改时间");
            b.Property(p => p.LastModifierId).HasComment("修改人Id");
            b.Property(p => p.IsDeleted).HasComment("是否删除(0:否 1：是)");
            b.Property(p => p.DeleterId).HasComment("删除人Id");
            b.Property(p => p.DeletionTime).HasComment("删除时间");
            b.HasIndex(p => p.Id);
        });
        
        //字段表
        builder.Entity<Field>(b =>
        {
            // Field rows hold column definitions for a Table; Size, Scale and FieldType below
            // carry no length or required settings.
            b.ToTable(_dbTablePrefix + "Field", LowCodeDbProperties.DbSchema).HasComment("字段表");
            b.ConfigureByConvention();
            b.Property(p => p.Code)
                .IsRequired()
                .HasMaxLength(50)
                .HasComment("字段编码");
            b.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("字段名称");
            b.Property(p => p.Flag)
                .IsRequired()
                .HasComment("状态 1 启用 0 禁用");
            b.Property(p => p.SortIndex)
                .HasDefaultValue(0)
                .HasComment("排序  数字越小越靠前");
            b.Property(p => p.Remark)
                .HasMaxLength(200)
                .HasComment("备注说明");
            b.Property(p => p.Published)
                .HasComment("是否发布");
            // Size and Scale get comments only, so their nullability comes from their CLR types.
            b.Property(p => p.Size)
                .HasComment("最大长度");
            b.Property(p => p.Scale)
                .HasComment("小数位数");
            b.Property(p => p.DefaultValue)
                .HasMaxLength(100)
                .HasComment("默认值");
            b.Property(p => p.FieldType)
                .HasComment("数据类型");
            b.Property(p => p.Format)
                .HasMaxLength(80)
                .HasComment("默认格式（数值和日期类型）");
            b.Property(p => p.IsSystem)
                .HasComment("是否系统字段(系统字段不能删除)");
            // IsPrimary and IsIdentity default to false in the database when left at the CLR
            // default on insert.
            b.Property(p => p.IsPrimary)
                .HasDefaultValue(false)
                .HasComment("是否主键（前端不展示）");
            b.Property(p => p.IsIdentity)
                .HasDefaultValue(false)
                .HasComment("是否自增（前端不展示）");
            b.Property(p => p.ProviderKey)
                .HasMaxLength(100)
                .HasComment("业务关联Key");
            b.Property(p => p.ProviderName)
                .HasMaxLength(100)
                .HasComment("业务关联名称");
            b.Property(p => p.TableId)
                .HasMaxLength(36)
                .HasComment("指标Id--外键");
            b.Property(u => u.DataRules).HasConversion(
                u => JsonSerializer.Serialize(u, new JsonSerializerOptions()),//存储json格式
                json => JsonSerializer.Deserialize<List<DataRule>>(json, new JsonSerializerOptions())
            );
            b.Property(p => p.Id).HasComment("主键Id");
            b.Property(p => p.ExtraProperties).HasComment("扩展属性");
            b.Property(p => p.ConcurrencyStamp).HasComment("创建时间戳格式");
            b.Property(p => p.CreationTime).HasComment("创建时间");
            b.Property(p => p.CreatorId).HasComment("创建人Id");
            b.Property(p => p.LastModificationTime).HasComment("修改时间");
            b.Property(p => p.LastModifierId).HasComment("修改人Id");
            b.Property(p => p.IsDeleted).HasComment("是否删除(0:否 1：是)");
            b.Property(p => p.DeleterId).HasComment("删除人Id");
            b.Property(p => p.DeletionTime).HasComment("删除时间");
            b.HasIndex(p => p.Id);
        });

        //设计表
        builder.Entity<Design>(b =>
        {
            // Design gets no DataRules conversion and no relationship of its own; its link to a
            // table is the TableId column alone.
            b.ToTable(_dbTablePrefix + "Design", LowCodeDbProperties.DbSchema).HasComment("设计表");
            b.ConfigureByConvention();
            b.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(100)
                .HasComment("名称");
            b.Property(p => p.Flag)
                .IsRequired()
                .HasComment("状态 1 启用 0 禁用");
            b.Property(p => p.SortIndex)
                .HasDefaultValue(0)
                .HasComment("排序  数字越小越靠前");
            b.Property(p => p.Remark)
                .HasMaxLength(200)
                .HasComment("备注说明");
            b.Property(p => p.Published)
                .HasComment("是否发布");
            // TableId is a plain column here; no foreign key constraint is configured for it in
            // this block.
            b.Property(q => q.TableId)
                .HasMaxLength(36)
                .HasComment("指标Id--外键");
            b.Property(p => p.Id).HasComment("主键Id");
            b.Property(p => p.CreationTime).HasComment("创建时间");
            b.Property(p => p.CreatorId).HasComment("创建人Id");
            b.Property(p => p.LastModificationTime).HasComment("修改时间");
            b.Property(p => p.LastModifierId).HasComment("修改人Id");
            b.Property(p => p.IsDeleted).HasComment("是否删除(0:否 1：是)");
            b.Property(p => p.DeleterId).HasComment("删除人Id");
            b.Property(p => p.DeletionTime).HasComment("删除时间");
            // Indexes TableId, so looking up the designs of one table can use the index instead of
            // scanning the whole Design table.
            b.HasIndex(p => p.TableId);
        });
    }
}
