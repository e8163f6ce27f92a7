/*
 * Runs the low-code module end to end against the configured database. It recreates the metadata
 * schema, defines a group, a package, an orders table and four fields, then builds and publishes
 * the table. A second scope then inserts, updates, merges, imports, queries, counts, checks
 * uniqueness and deletes records. It ends with an insert that breaks the CUSTOMER rule. Only
 * tableId crosses between the two scopes.
 */
using System.Data;
using IxvoLio.Abp.LowCode;
using IxvoLio.Abp.LowCode.Core;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Example;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
services.AddApplication<ExampleModule>();
using var provider = services.BuildServiceProvider();

Guid tableId;
using (var scope = provider.CreateScope())
{
    var sp = scope.ServiceProvider;
    var database = sp.GetRequiredService<LowCodeDbContext>().Database;
    // Drop then create, so each run starts from empty metadata; EnsureCreated builds the schema
    // from the model without migrations.
    database.EnsureDeleted();
    database.EnsureCreated();
    Console.WriteLine($"Metadata tables created in {configuration.GetConnectionString("LowCodeService")}");

    var group = await sp.GetRequiredService<IGroupRepository>().InsertAsync(new Group { Code = "SALES", Name = "Sales", Flag = 1 });
    var package = await sp.GetRequiredService<IPackageRepository>().InsertAsync(
        new Package { Name = "Shop", NameSpace = "SHOP", Flag = 1, GroupId = group.Id });
    var table = await sp.GetRequiredService<ITableRepository>().InsertAsync(
        new Table { Code = "ORDERS", Name = "Orders", Flag = 1, PackageId = package.Id });
    tableId = table.Id;
    // Flag 3 marks each new field as waiting to be published, and every field gets Size 100.
    Field NewField(string code, string name, string fieldType, params DataRule[] rules) =>
        new() { TableId = table.Id, Code = code, Name = name, FieldType = fieldType, Flag = 3, Size = 100, DataRules = rules.ToList() };
    var fieldRepository = sp.GetRequiredService<IFieldRepository>();
    await fieldRepository.InsertAsync(NewField("CUSTOMER", "Customer", FieldTypes.String,
        new DataRule { DataRuleType = DataRuleType.Required, Expression = "true" }));
    await fieldRepository.InsertAsync(NewField("PRICE", "Price", FieldTypes.Decimal));
    await fieldRepository.InsertAsync(NewField("QTY", "Qty", FieldTypes.Int));
    // AMOUNT's default refers to PRICE and QTY as ${PRICE} and ${QTY}, so
    // TableManager.SortFieldsByCalculate places it after them.
    await fieldRepository.InsertAsync(NewField("AMOUNT", "Amount", FieldTypes.Decimal,
        new DataRule { DataRuleType = DataRuleType.Default, Expression = "${PRICE} * ${QTY}" }));
    Console.WriteLine($"Group {group.Code}, package {package.NameSpace}, table {table.Code} with fields CUSTOMER (required), PRICE, QTY, AMOUNT (= PRICE * QTY)");

    await sp.GetRequiredService<IDataModelRepository>().BuildTableAsync(table.Id);
    Console.WriteLine($"Built table {await sp.GetRequiredService<ITableRepository>().GetBuildTableNameAsync(table.Id)}");
    await sp.GetRequiredService<ITableRepository>().PublishAsync(table.Id);
    Console.WriteLine($"Published: {(await fieldRepository.GetListAsync(table.Id)).Count} fields enabled");
}

using (var scope = provider.CreateScope())
{
    var records = scope.ServiceProvider.GetRequiredService<IDataModelRepository>();
    string Show(IDictionary<string, object> row) => $"{row["CUSTOMER"]}: {row["QTY"]} x {row["PRICE"]} = {row["AMOUNT"]}";

    var id = (await records.InsertAsync(tableId, new() { ["CUSTOMER"] = "Alice", ["PRICE"] = 12.5m, ["QTY"] = 2 })).ToString();
    Console.WriteLine($"Inserted Alice: {id}");
    // InsertManyAsync returns object; this cast throws InvalidCastException unless the
    // implementation gives a List<object>.
    var ids = (List<object>)await records.InsertManyAsync(tableId, new List<Dictionary<string, object>>
    {
        new() { ["CUSTOMER"] = "Bob", ["PRICE"] = 3m, ["QTY"] = 10 },
        new() { ["CUSTOMER"] = "Carol", ["PRICE"] = 40m, ["QTY"] = 1 },
    });
    Console.WriteLine($"Inserted many: {ids.Count} records");
    // Passes only QTY; the read-back below shows what the other columns hold afterwards.
    await records.UpdateAsync(tableId, id, new() { ["QTY"] = 4 });
    Console.WriteLine($"Updated Alice: {Show(await records.GetAsync(tableId, id))}");
    // The ID key names Bob's existing record, and repeat defaults to ImportRepeat.Cover.
    var merged = await records.MergeAsync(tableId, new() { ["ID"] = ids[0].ToString(), ["PRICE"] = 3.5m });
    Console.WriteLine($"Merged Bob: {merged.Status}, {Show(await records.GetAsync(tableId, ids[0].ToString()))}");

    // Import columns are headed by field names (Customer, not CUSTOMER) and hold text only;
    // UserName is passed separately as the user-name column.
    var import = new DataTable();
    import.Columns.Add("Customer");
    import.Columns.Add("Price");
    import.Columns.Add("Qty");
    import.Columns.Add("UserName");
    import.Rows.Add("Dave", "7.25", "4", "importer");
    import.Rows.Add("Erin", "1", "3", "importer");
    var imported = await records.ImportAsync(tableId, import, "UserName");
    // The returned table is read by the input's Customer column plus an ImportResultStatus column
    // per row.
    Console.WriteLine($"Imported: {string.Join(", ", imported.Rows.Cast<DataRow>().Select(r => $"{r["Customer"]} {r["ImportResultStatus"]}"))}");

    // AMOUNT > 30, largest first; Value is a plain int.
    var filter = new Filter
    {
        Query = new FilterGroup { Fields = { new FilterField { Name = "AMOUNT", Operation = Operation.GreaterThan, Value = 30 } } },
        Orders = { new FieldOrder { Name = "AMOUNT", Order = OrderType.Descending } }
    };
    Console.WriteLine($"Amount > 30: {string.Join("; ", (await records.GetListAsync(tableId, filter)).Select(Show))}");
    // No filter, skip 2, take 2: the third and fourth records.
    Console.WriteLine($"Page 2 (2 a page): {string.Join("; ", (await records.GetPagedListAsync(tableId, null, 2, 2)).Select(Show))}");
    Console.WriteLine($"Count: {await records.GetCountAsync(tableId)}");
    // Alice is an existing customer and Zoe is not, so the two calls show both outcomes.
    Console.WriteLine($"Customer 'Alice' is unique: {await records.VerifyUniqueAsync(tableId, "CUSTOMER", "Alice", null)}, 'Zoe': {await records.VerifyUniqueAsync(tableId, "CUSTOMER", "Zoe", null)}");
    Console.WriteLine($"Read back by id: {Show(await records.GetAsync(tableId, id))}");
    await records.DeleteAsync(tableId, id);
    Console.WriteLine($"Deleted Alice; count now {await records.GetCountAsync(tableId)}");

    try
    {
        // No CUSTOMER value, so the field's Required rule is expected to reject this with a
        // UserFriendlyException; any other exception type still ends the program.
        await records.InsertAsync(tableId, new() { ["PRICE"] = 1m, ["QTY"] = 1 });
    }
    catch (UserFriendlyException ex)
    {
        Console.WriteLine($"Insert without a customer refused: {ex.Message}");
    }
}
