/*
 * Checks the metadata side of the module on a fresh SQLite host per test. It covers start-up,
 * which must create the prefixed tables and register each repository. It also covers how the
 * group, package, table, field and design repositories store, find, publish and version their
 * rows. Repositories are resolved per call through LowCodeHost.Get, so reads run in a scope other
 * than the one that wrote.
 */
using IxvoLio.Abp.LowCode.Core;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.EntityFrameworkCore;
using static IxvoLio.Abp.LowCode.Tests.LowCodeHost;

namespace IxvoLio.Abp.LowCode.Tests;

public class MetadataTests : IDisposable
{
    private readonly LowCodeHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Start_CreatesPrefixedTables_AndResolvesRepositories()
    {
        // The alias Value is the column name EF Core's SqlQueryRaw expects for a scalar string
        // result.
        var tables = await _host.Get<LowCodeDbContext>().Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        // Subset lets other tables exist in the file as well.
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "LowCode_Group", "LowCode_Package", "LowCode_Table", "LowCode_Field", "LowCode_Design" });
        Assert.IsType<GroupRepository>(_host.Get<IGroupRepository>());
        Assert.IsType<PackageRepository>(_host.Get<IPackageRepository>());
        Assert.IsType<TableRepository>(_host.Get<ITableRepository>());
        Assert.IsType<FieldRepository>(_host.Get<IFieldRepository>());
        Assert.IsType<DesignRepository>(_host.Get<IDesignRepository>());
        Assert.IsType<DataModelRepository>(_host.Get<IDataModelRepository>());
    }

    [Fact]
    public async Task Group_IsStoredWithItsDataRules_AndDeleted()
    {
        var rule = new DataRule { DataRuleType = DataRuleType.Check, Expression = "${A} > 1", SortIndex = 2, ErrorTips = "A" };
        var group = await _host.Get<IGroupRepository>().InsertAsync(new Group { Code = "G", Name = "Group", Flag = 1, DataRules = { rule } });

        var read = await _host.Get<IGroupRepository>().GetAsync(group.Id);
        Assert.Equal("G", read.Code);
        // Equivalent compares the stored rule member by member, so type, expression, sort index
        // and tips must all come back.
        Assert.Equivalent(rule, Assert.Single(read.DataRules));

        await _host.Get<IGroupRepository>().DeleteAsync(g => g.Id == group.Id);
        Assert.Null(await _host.Get<IGroupRepository>().FindAsync(group.Id));
    }

    [Fact]
    public async Task Package_ExistsIgnoringCase_AndCarriesItsTables()
    {
        var table = await _host.CreateTableAsync("SHOP", "ORDERS");

        // NameSpace is matched regardless of case: "shop" finds SHOP.
        Assert.True(await _host.Get<IPackageRepository>().ExistAsync("shop"));
        Assert.False(await _host.Get<IPackageRepository>().ExistAsync("NONE"));
        var package = await _host.Get<IPackageRepository>().GetAsync(table.PackageId);
        Assert.Equal("ORDERS", Assert.Single(package.Tables).Code);
    }

    [Fact]
    public async Task Table_IsFoundUnderItsOwnPackage_WithItsFieldsAndBuildName()
    {
        var shop = await _host.CreateTableAsync("SHOP", "ORDERS", NewField("NAME", "Name", FieldTypes.String));
        var crm = await _host.CreateTableAsync("CRM", "CLIENTS");
        var tables = _host.Get<ITableRepository>();

        // Table codes match regardless of case, but only inside the given package; the CRM package
        // has no ORDERS.
        Assert.True(await tables.ExistAsync(shop.PackageId, "orders"));
        Assert.False(await tables.ExistAsync(crm.PackageId, "ORDERS"));
        // FindAsync looks a table up by package NameSpace and table code.
        Assert.Equal(shop.Id, (await tables.FindAsync("SHOP", "ORDERS")).Id);
        Assert.Null(await tables.FindAsync("CRM", "ORDERS"));
        // The physical table name joins namespace and code with an underscore: SHOP and ORDERS
        // give SHOP_ORDERS.
        Assert.Equal("SHOP_ORDERS", await tables.GetBuildTableNameAsync(shop.Id));
        var all = await tables.GetAllFieldsAsync(shop.Id);
        // GetAllFieldsAsync puts the extend fields first, then the table's own fields, while the
        // loaded table's Fields holds only the latter.
        Assert.Equal(LowCodeConsts.ExtendFields.Select(f => f.Code).Append("NAME"), all.Select(f => f.Code));
        Assert.Equal("NAME", Assert.Single((await _host.Get<ITableRepository>().GetAsync(shop.Id)).Fields).Code);
    }

    [Fact]
    public async Task Publish_MarksTheTable_AndEnablesAndPublishesPendingFields()
    {
        var disabled = NewField("OLD", "Old", FieldTypes.String);
        // Flag 2 survives CreateTableAsync. Publishing must leave it at 2 and unpublished, while
        // the pending NAME (Flag 3) becomes Flag 1 and published.
        disabled.Flag = 2;
        var table = await _host.CreateTableAsync("SHOP", "ORDERS", NewField("NAME", "Name", FieldTypes.String), disabled);

        await _host.Get<ITableRepository>().PublishAsync(table.Id);

        Assert.True((await _host.Get<ITableRepository>().GetAsync(table.Id)).Published);
        var fields = (await _host.Get<ITableRepository>().GetAsync(table.Id)).Fields.ToDictionary(f => f.Code);
        Assert.True(fields["NAME"].Flag == 1 && fields["NAME"].Published);
        Assert.True(fields["OLD"].Flag == 2 && !fields["OLD"].Published);
    }

    [Fact]
    public async Task Field_ExistsPerTableIgnoringCase_AndListsEnabledOnly()
    {
        var enabled = NewField("NAME", "Name", FieldTypes.String);
        enabled.Flag = 1;
        // NAME is Flag 1 and PENDING keeps Flag 3, so GetListAsync, which lists enabled fields,
        // returns only NAME.
        var table = await _host.CreateTableAsync("SHOP", "ORDERS", enabled, NewField("PENDING", "Pending", FieldTypes.String));
        var other = await _host.CreateTableAsync("CRM", "CLIENTS", NewField("PHONE", "Phone", FieldTypes.String));
        var fields = _host.Get<IFieldRepository>();

        Assert.True(await fields.ExistAsync(table.Id, "name"));
        // "id" matches an extend field code, not a field added here.
        Assert.True(await fields.ExistAsync(table.Id, "id"));
        // Fields are looked up per table: PHONE belongs to CLIENTS only.
        Assert.False(await fields.ExistAsync(table.Id, "PHONE"));
        Assert.True(await fields.ExistAsync(other.Id, "PHONE"));
        Assert.Equal("NAME", Assert.Single(await fields.GetListAsync(table.Id)).Code);
    }

    [Fact]
    public async Task Design_VersionsPerTableAndCode()
    {
        var table = await _host.CreateTableAsync("SHOP", "ORDERS");
        var other = await _host.CreateTableAsync("CRM", "CLIENTS");
        var designs = _host.Get<IDesignRepository>();
        // With no designs, the last version is 0.
        Assert.Equal(0, await designs.GetLastVersionAsync(table.Id, "FORM"));
        // Five designs, all inserted with IsLatest true: ORDERS FORM versions 1 to 3 (3
        // unpublished), ORDERS LIST 1, and CLIENTS FORM 1.
        foreach (var (tableId, code, version, published) in new[]
                 { (table.Id, "FORM", 1, true), (table.Id, "FORM", 2, true), (table.Id, "FORM", 3, false), (table.Id, "LIST", 1, true), (other.Id, "FORM", 1, true) })
        {
            await designs.InsertAsync(new Design { TableId = tableId, Code = code, Name = code, Version = version, Published = published, IsLatest = true });
        }

        Assert.True(await designs.ExistAsync(table.Id, "FORM"));
        Assert.False(await designs.ExistAsync(table.Id, "VIEW"));
        // Only published versions count, so the last FORM version is 2, not the unpublished 3.
        Assert.Equal(2, await designs.GetLastVersionAsync(table.Id, "FORM"));
        // Clears IsLatest on every FORM design of ORDERS and returns 3, leaving LIST and CLIENTS
        // untouched.
        Assert.Equal(3, await _host.Get<IDesignRepository>().UpdateIsLatestFalseAsync(table.Id, "FORM"));
        // Removes only version 2, leaving versions 1 and 3 with IsLatest false.
        await _host.Get<IDesignRepository>().DeleteAsync(table.Id, "FORM", 2);

        var left = await _host.Get<IDesignRepository>().GetListAsync(d => true);
        // Labels each remaining design, then sorts them, so the comparison does not depend on row
        // order.
        Assert.Equal(new[] { "CLIENTS FORM 1 True", "ORDERS FORM 1 False", "ORDERS FORM 3 False", "ORDERS LIST 1 True" },
            left.Select(d => $"{(d.TableId == table.Id ? "ORDERS" : "CLIENTS")} {d.Code} {d.Version} {d.IsLatest}").Order());
    }
}
