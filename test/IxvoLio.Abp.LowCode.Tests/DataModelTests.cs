/*
 * Exercises IDataModelRepository end to end against a real SQLite file. Each test builds and
 * publishes the ORDERS table through BuildAsync, writes rows through the repository, then reads
 * them back. The reads check columns, audit values, data rules, filters, paging, merging, import
 * and the hiding of deleted rows. Every repository call goes through a fresh scope from
 * LowCodeHost, as a separate request would. Values read back are compared in the types SQLite
 * returns, such as long for integer columns.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using IxvoLio.Abp.LowCode.Core;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Repositories;
using Volo.Abp;
using static IxvoLio.Abp.LowCode.Tests.LowCodeHost;

namespace IxvoLio.Abp.LowCode.Tests;

/// <summary>Records of a built and published table ORDERS: NAME (required), PRICE, QTY, AMOUNT (= PRICE * QTY), REMARK (needed above 100).</summary>
public class DataModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own host and
    /// SQLite file, removed in Dispose.
    /// </summary>
    private readonly LowCodeHost _host = new();
    /// <summary>
    /// Set by BuildAsync. InsertAsync and the Records calls in the tests use its Id, so BuildAsync
    /// must run first in every test.
    /// </summary>
    private Table _table;

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// A property, not a field: every access resolves a new repository in a new scope.
    /// </summary>
    private IDataModelRepository Records => _host.Get<IDataModelRepository>();

    private async Task<Guid> BuildAsync()
    {
        // LABEL is marked Virtually, and the column check in the first test lists only the other
        // five codes plus the extend fields. So a virtual field is expected to get no column.
        var virtualField = NewField("LABEL", "Label", FieldTypes.String);
        virtualField.Virtually = true;
        // The placeholders ${price} and ${qty} are written in lower case while the codes are upper
        // case. The Update test still expects AMOUNT 2 × 5 = 10, so placeholders match codes
        // regardless of case.
        _table = await _host.CreateTableAsync("SHOP", "ORDERS",
            NewField("NAME", "Name", FieldTypes.String, new DataRule { DataRuleType = DataRuleType.Required, Expression = "true" }),
            NewField("PRICE", "Price", FieldTypes.Decimal),
            NewField("QTY", "Qty", FieldTypes.Int),
            NewField("AMOUNT", "Amount", FieldTypes.Decimal, new DataRule { DataRuleType = DataRuleType.Default, Expression = "${price} * ${QTY}" }),
            NewField("REMARK", "Remark", FieldTypes.String,
                new DataRule { DataRuleType = DataRuleType.Check, Expression = "${qty} > 100", ErrorTips = "Remark is needed above 100" }),
            virtualField);
        // Building comes before publishing, here and again in the rebuild test. Publishing moves
        // the pending fields (Flag 3, set by LowCodeHost) to Flag 1 and Published, as
        // MetadataTests checks.
        await Records.BuildTableAsync(_table.Id);
        await _host.Get<ITableRepository>().PublishAsync(_table.Id);
        return _table.Id;
    }

    /// <summary>
    /// Always sends PARENTID, null unless given, so the Delete test can group rows under one
    /// parent. The id comes back as a string because GetAsync, UpdateAsync and DeleteAsync take
    /// string ids.
    /// </summary>
    private async Task<string> InsertAsync(string name, decimal price = 1, int qty = 1, string parentId = null) =>
        (await Records.InsertAsync(_table.Id, new() { ["NAME"] = name, ["PRICE"] = price, ["QTY"] = qty, ["PARENTID"] = parentId })).ToString();

    /// <summary>
    /// Sorting makes the result independent of the order in which the query returns rows: rows B
    /// and A give "A,B". A null filter lists every row not deleted.
    /// </summary>
    private async Task<string> NamesAsync(Filter filter) =>
        string.Join(",", (await Records.GetListAsync(_table.Id, filter)).Select(r => r["NAME"]).Order());

    /// <summary>
    /// With Conjunction.None the top-level fields are expected to be joined by AND: NAME ≠ A and
    /// QTY &lt; 40 yields B,C.
    /// </summary>
    private static Filter Where(params FilterField[] fields) => new() { Query = Group(Conjunction.None, fields) };

    private static FilterGroup Group(Conjunction conjunction, params FilterField[] fields) => new() { Conjunction = conjunction, Fields = fields.ToList() };

    private static FilterField Is(string name, Operation operation, object value) => new() { Name = name, Operation = operation, Value = value };

    [Fact]
    public async Task Build_MakesTheColumns_AndARebuildAddsANewFieldKeepingTheRows()
    {
        var tableId = await BuildAsync();
        var id = await InsertAsync("A");
        // The expected keys are the extend field codes plus the five stored fields; LABEL is not
        // among them.
        var columns = LowCodeConsts.ExtendFields.Select(f => f.Code).Concat(new[] { "NAME", "PRICE", "QTY", "AMOUNT", "REMARK" });
        Assert.Equal(columns.Order(), (await Records.GetAsync(tableId, id)).Keys.Order());

        // Flag 3 makes NOTE pending, like the fields CreateTableAsync adds. The assertions below
        // expect the rebuild to keep the existing row, with NOTE null on it, and accept NOTE on
        // new rows.
        await _host.Get<IFieldRepository>().InsertAsync(new Field { TableId = tableId, Code = "NOTE", Name = "Note", FieldType = FieldTypes.String, Flag = 3 });
        await Records.BuildTableAsync(tableId);
        await _host.Get<ITableRepository>().PublishAsync(tableId);

        var old = await Records.GetAsync(tableId, id);
        Assert.Equal("A", old["NAME"]);
        Assert.Null(old["NOTE"]);
        var note = await Records.InsertAsync(tableId, new() { ["NAME"] = "B", ["NOTE"] = "new" });
        Assert.Equal("new", (await Records.GetAsync(tableId, note.ToString()))["NOTE"]);
    }

    [Fact]
    public async Task Insert_StoresPublishedFields_FillsAuditColumns_AndGivesIdsThatFindTheRows()
    {
        var tableId = await BuildAsync();
        var userId = Guid.NewGuid();
        // The principal is set only around the single insert, so that row should carry the user as
        // CreatorId. The InsertManyAsync rows come after it is cleared and are expected to have a
        // null CreatorId.
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }));
        // PRICE given as an empty string is expected to be stored as null. QTY reads back as 2L,
        // since SQLite integers come back as Int64. UNKNOWN has no field behind it and must not
        // break the insert.
        var id = (await Records.InsertAsync(tableId, new() { ["NAME"] = "A", ["QTY"] = 2, ["PRICE"] = "", ["UNKNOWN"] = "x" })).ToString();
        Thread.CurrentPrincipal = null;
        // The cast shows InsertManyAsync is expected to return a List<object> of new ids in input
        // order; the look-ups below read B, then C.
        var ids = (List<object>)await Records.InsertManyAsync(tableId, new List<Dictionary<string, object>> { new() { ["NAME"] = "B" }, new() { ["NAME"] = "C" } });

        var row = await Records.GetAsync(tableId, id);
        Assert.Equal((2L, null), (row["QTY"], row["PRICE"]));
        Assert.Equal(id, row["Id"].ToString(), ignoreCase: true);
        Assert.NotNull(row["CreationTime"]);
        Assert.Equal(userId, Guid.Parse(row["CreatorId"].ToString()));
        Assert.Equal(new[] { "B", "C" }, await Task.WhenAll(ids.Select(async i => (await Records.GetAsync(tableId, i.ToString()))["NAME"])));
        Assert.Null((await Records.GetAsync(tableId, ids[0].ToString()))["CreatorId"]);
    }

    [Fact]
    public async Task Update_ChangesGivenFields_KeepsTheOthers_AndIgnoresUnknownIds()
    {
        var tableId = await BuildAsync();
        var a = await InsertAsync("A", price: 2, qty: 1);
        var b = await InsertAsync("B");

        // UpdateAsync returns the number of affected rows: 1 for a known id here, 0 for a random
        // id below.
        Assert.Equal(1, await Records.UpdateAsync(tableId, a, new() { ["QTY"] = 5 }));
        var row = await Records.GetAsync(tableId, a);
        Assert.Equal(("A", 5L, 10.0), (row["NAME"], row["QTY"], Convert.ToDouble(row["AMOUNT"])));
        Assert.NotNull(row["LastModificationTime"]);
        Assert.Equal(0, await Records.UpdateAsync(tableId, Guid.NewGuid().ToString(), new() { ["NAME"] = "X" }));

        // In UpdateManyAsync each dictionary names its row by the ID key. The result is expected
        // to be those ids in input order.
        var updated = (List<object>)await Records.UpdateManyAsync(tableId, new List<Dictionary<string, object>>
            { new() { ["ID"] = a, ["NAME"] = "A2" }, new() { ["ID"] = b, ["NAME"] = "B2" } });
        Assert.Equal(new object[] { a, b }, updated);
        Assert.Equal("A2,B2", await NamesAsync(null));
    }

    [Fact]
    public async Task Merge_AddsEditsIgnoresAndReportsErrors()
    {
        var tableId = await BuildAsync();
        // MergeAsync with no ID inserts; the result carries the status and, in Data, the new id.
        var added = await Records.MergeAsync(tableId, new() { ["NAME"] = "A", ["QTY"] = 1 });
        var id = added.Data.ToString();
        Assert.Equal(DataMergeStatus.Add, added.Status);
        Assert.Equal(DataMergeStatus.Edit, (await Records.MergeAsync(tableId, new() { ["ID"] = id, ["QTY"] = 9 })).Status);
        // Without the ImportRepeat argument, as in the call above, an existing ID is edited. With
        // Ignore it is skipped, so QTY stays at 9.
        Assert.Equal(DataMergeStatus.Ignore, (await Records.MergeAsync(tableId, new() { ["ID"] = id, ["QTY"] = 1 }, ImportRepeat.Ignore)).Status);
        Assert.Equal(9L, (await Records.GetAsync(tableId, id))["QTY"]);

        // Three rows: an edit, an add, and a row missing the required NAME. The last is expected
        // back as Error with the required message instead of an exception, while the edit still
        // applies (QTY 3).
        var results = await Records.MergeManyAsync(tableId, new List<Dictionary<string, object>>
            { new() { ["ID"] = id, ["QTY"] = 3 }, new() { ["NAME"] = "B" }, new() { ["QTY"] = 1 } });
        Assert.Equal(new[] { DataMergeStatus.Edit, DataMergeStatus.Add, DataMergeStatus.Error }, results.Select(r => r.Status));
        Assert.Equal("[Name]必填", results[2].Message);
        Assert.Equal(3L, (await Records.GetAsync(tableId, id))["QTY"]);
    }

    [Fact]
    public async Task Delete_HidesRecordsFromGetListsAndCounts()
    {
        var tableId = await BuildAsync();
        // A random parent id; no record has it, so only the PARENTID column ties B and C together.
        var parent = Guid.NewGuid().ToString();
        var a = await InsertAsync("A");
        await InsertAsync("B", parentId: parent);
        await InsertAsync("C", parentId: parent);
        await InsertAsync("D");

        Assert.Equal(1, await Records.DeleteAsync(tableId, a));
        // DeleteByParentIdAsync returns how many rows it removed, here B and C.
        Assert.Equal(2, await Records.DeleteByParentIdAsync(tableId, parent));

        // After the deletes, GetAsync gives null, and lists, counts and pages see only D.
        Assert.Null(await Records.GetAsync(tableId, a));
        Assert.Equal("D", await NamesAsync(null));
        Assert.Equal(1, await Records.GetCountAsync(tableId));
        Assert.Single((await Records.GetPagedListAsync(tableId)));
    }

    [Fact]
    public async Task Query_ResolvesFilterGroups()
    {
        var tableId = await BuildAsync();
        // Rows A to D get QTY 10 to 40 and PRICE QTY / 10, so PRICE 1 to 4.
        foreach (var (name, qty) in new[] { ("A", 10), ("B", 20), ("C", 30), ("D", 40) }) await InsertAsync(name, qty / 10, qty);
        var qtyId = (await _host.Get<IFieldRepository>().GetListAsync(tableId)).Single(f => f.Code == "QTY").Id;
        // In and its IsNot negation take the list as a JsonElement array: A and C match it, B and
        // D don't.
        var inAC = JsonDocument.Parse("[\"A\", \"C\"]").RootElement;

        Assert.Equal("B,C", await NamesAsync(Where(Is("NAME", Operation.NotEqual, "A"), Is("QTY", Operation.LessThan, 40))));
        // Operation.None on NAME is expected to act as Equal. Joined by OR with QTY = 40, it gives
        // A,D.
        Assert.Equal("A,D", await NamesAsync(new Filter { Query = Group(Conjunction.Or, Is("NAME", Operation.None, "A"), Is("QTY", Operation.Equal, 40)) }));
        Assert.Equal("A,C", await NamesAsync(Where(Is("NAME", Operation.In, inAC))));
        Assert.Equal("B,D", await NamesAsync(new Filter { Query = new FilterGroup { IsNot = true, Fields = { Is("NAME", Operation.In, inAC) } } }));
        // An OR of (NAME = A) and (PRICE ≥ 3 AND QTY < 40). C has PRICE 3 and QTY 30 and passes; D
        // fails QTY < 40. So the result is A,C.
        var nested = new FilterGroup { Conjunction = Conjunction.Or, Groups = { Group(Conjunction.None, Is("NAME", Operation.Equal, "A")),
            Group(Conjunction.And, Is("PRICE", Operation.GreaterThanOrEqual, 3), Is("QTY", Operation.LessThan, 40)) } };
        Assert.Equal("A,C", await NamesAsync(new Filter { Query = nested }));
        // A field can be named by FieldId instead of Name; QTY > 25 matches C (30) and D (40).
        var byFieldId = Where(new FilterField { FieldId = qtyId, Operation = Operation.GreaterThan, Value = 25 });
        Assert.Equal("C,D", await NamesAsync(byFieldId));

        Assert.Equal(2, await Records.GetCountAsync(tableId, byFieldId));
        var dataTable = await Records.GetDataTableAsync(tableId, byFieldId);
        Assert.Equal(new[] { "C", "D" }, dataTable.Rows.Cast<DataRow>().Select(r => r["NAME"]));
        var id = (await Records.GetListAsync(tableId, Where(Is("NAME", Operation.Equal, "B")))).Single()["Id"].ToString();
        // A column list limits the returned keys to those columns, in the order given.
        Assert.Equal(new[] { "NAME", "QTY" }, (await Records.GetAsync(tableId, id, new[] { "NAME", "QTY" })).Keys);
    }

    [Fact]
    public async Task Pages_FollowCreationTimeOrTheGivenOrder()
    {
        var tableId = await BuildAsync();
        // A to E are inserted in that order, with QTY falling from 5 to 1.
        foreach (var (name, qty) in new[] { ("A", 5), ("B", 4), ("C", 3), ("D", 2), ("E", 1) }) await InsertAsync(name, qty: qty);
        var qtyId = (await _host.Get<IFieldRepository>().GetListAsync(tableId)).Single(f => f.Code == "QTY").Id;
        async Task<string> Page(Filter filter, int skip) => string.Join(",", (await Records.GetPagedListAsync(tableId, filter, skip, 2)).Select(r => r["NAME"]));

        // With no orders, pages follow creation time: skip 2, take 2 gives C,D. An empty Filter
        // behaves the same, and skip 4 leaves only E.
        Assert.Equal("C,D", await Page(null, 2));
        Assert.Equal("E", await Page(new Filter(), 4));
        // NAME descending is E,D,C,B,A, so skip 2 gives C,B.
        Assert.Equal("C,B", await Page(new Filter { Orders = { new FieldOrder { Name = "NAME", Order = OrderType.Descending } } }, 2));
        // Ordering by QTY's FieldId with no Order set is expected to be ascending: E (1), then D
        // (2).
        Assert.Equal("E,D", await Page(new Filter { Orders = { new FieldOrder { FieldId = qtyId } } }, 0));
    }

    [Fact]
    public async Task VerifyUnique_LooksAtLiveRecordsOnly()
    {
        var tableId = await BuildAsync();
        var a = await InsertAsync("A");

        // The code "name" matches NAME regardless of case, and the existing A makes A not unique.
        Assert.False(await Records.VerifyUniqueAsync(tableId, "name", "A", null));
        Assert.True(await Records.VerifyUniqueAsync(tableId, "NAME", "B", null));
        // When the fourth argument equals the value, A is reported unique despite the existing
        // row.
        Assert.True(await Records.VerifyUniqueAsync(tableId, "NAME", "A", "A"));
        await Records.DeleteAsync(tableId, a);
        // The deleted row no longer blocks the value A.
        Assert.True(await Records.VerifyUniqueAsync(tableId, "NAME", "A", null));
        // An unknown field code throws rather than returning false.
        var error = await Assert.ThrowsAsync<UserFriendlyException>(() => Records.VerifyUniqueAsync(tableId, "NOPE", "A", null));
        Assert.Equal("field [NOPE] is null", error.Message);
    }

    [Fact]
    public async Task Import_ParsesCellsByFieldName_AndReportsEachRow()
    {
        var tableId = await BuildAsync();
        var dt = new DataTable();
        // Columns are titled by field Name (Name, Price, Qty), not Code. User is the column passed
        // to ImportAsync, and its value is expected in the Owner column.
        foreach (var column in new[] { "Name", "Price", "Qty", "User" }) dt.Columns.Add(column);
        // All cells are strings. "1.5" and "4" must be parsed into the field types for AMOUNT to
        // be 1.5 × 4 = 6.
        dt.Rows.Add("A", "1.5", "4", "alice");
        dt.Rows.Add("", "1", "1", "bob");

        // The returned DataTable carries ImportResultStatus, ImportResultMessage and
        // ImportResultData per row. The empty Name row is reported there, not thrown.
        var result = await Records.ImportAsync(tableId, dt, "User");

        Assert.Equal(new object[] { "Add", "Error" }, result.Rows.Cast<DataRow>().Select(r => r["ImportResultStatus"]));
        Assert.Equal("[Name]必填", result.Rows[1]["ImportResultMessage"]);
        var row = await Records.GetAsync(tableId, result.Rows[0]["ImportResultData"].ToString());
        Assert.Equal(("A", 4L, 6.0, "alice", "Import"), (row["NAME"], row["QTY"], Convert.ToDouble(row["AMOUNT"]), row["Owner"], row["Adapter"]));
        // Imported rows are also expected to get Adapter "Import" and a Guid in AdapterFkId.
        Assert.True(Guid.TryParse(row["AdapterFkId"].ToString(), out _));
    }

    [Fact]
    public async Task Rules_RequireCheckAndComputeOnEveryWrite()
    {
        var tableId = await BuildAsync();

        // A NAME of only a space fails the Required rule, so blank text counts as missing.
        var required = await Assert.ThrowsAsync<UserFriendlyException>(() => Records.InsertAsync(tableId, new() { ["NAME"] = " " }));
        Assert.Equal("[Name]必填", required.Message);
        // With QTY 200 the REMARK Check fails when REMARK is absent and gives its ErrorTips; with
        // REMARK given, the insert below succeeds.
        var check = await Assert.ThrowsAsync<UserFriendlyException>(() => Records.InsertAsync(tableId, new() { ["NAME"] = "A", ["QTY"] = 200 }));
        Assert.Equal("Remark is needed above 100", check.Message);
        var id = await Records.InsertAsync(tableId, new() { ["NAME"] = "A", ["QTY"] = 200, ["PRICE"] = 1.5m, ["REMARK"] = "bulk" });
        // AMOUNT is computed as 1.5 × 200 = 300.
        Assert.Equal(300.0, Convert.ToDouble((await Records.GetAsync(tableId, id.ToString()))["AMOUNT"]));
        // Clearing REMARK fails on update too, although QTY is not part of the update.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Records.UpdateAsync(tableId, id.ToString(), new() { ["REMARK"] = "" }));
        // No row has an empty REMARK, so the rejected update stored nothing.
        Assert.Equal(0, await Records.GetCountAsync(tableId, Where(Is("REMARK", Operation.Equal, ""))));
    }
}
