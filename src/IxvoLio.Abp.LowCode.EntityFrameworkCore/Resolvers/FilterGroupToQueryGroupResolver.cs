/*
 * Turns a nested filter description into a RepoDb QueryGroup tree by walking groups and fields
 * recursively. Field references are resolved through the field repository, and operations and
 * conjunctions are mapped from local enums. Groups or fields that resolve to nothing are dropped,
 * so a branch with no usable filters disappears from the tree instead of becoming an empty group.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using RepoDb;
using RepoDb.Enumerations;
using IxvoLio.Abp.LowCode.Repositories;
namespace IxvoLio.Abp.LowCode.Resolvers;

public class FilterGroupToQueryGroupResolver : IFilterGroupToQueryGroupResolver
{
    private readonly IFieldRepository _fieldRepository;

    public FilterGroupToQueryGroupResolver(IFieldRepository fieldRepository)
    {
        _fieldRepository = fieldRepository;
    }

    /// <summary>
    /// Child groups are resolved recursively before this group's own fields, and null children are
    /// skipped.
    /// </summary>
    public async Task<QueryGroup> Resolve(FilterGroup input)
    {
        if (input.Groups.Count == 0 && input.Fields.Count == 0) return null;
        var queryGroups = new List<QueryGroup>();
        foreach (var filterGroup in input.Groups)
        {
            var resolveGroup = await Resolve(filterGroup).ConfigureAwait(false);
            if (null != resolveGroup) queryGroups.Add(resolveGroup);
        }

        var queryFields = new List<QueryField>();
        foreach (var filterField in input.Fields)
        {
            var resolveField = await Resolve(filterField).ConfigureAwait(false);
            if (null != resolveField) queryFields.Add(resolveField);
        }
        // Inputs that had entries can still end up empty here, for example when every field lacks
        // a code. Returning null lets the parent drop this group.
        if (queryFields.Count == 0 && queryGroups.Count == 0) return null;
        // None defaults to And; any other value is cast directly, so its number must match the
        // RepoDb Conjunction member.
        return new QueryGroup(queryFields, queryGroups,
            input.Conjunction == Enums.Conjunction.None
                ? Conjunction.And
                : (Conjunction)input.Conjunction, input.IsNot);
    }

    public async Task<QueryField> Resolve(FilterField input)
    {
        // The stored field's Code replaces Name only when the id finds a record; otherwise Name is
        // kept.
        var fieldCode = input.Name;
        if (input.FieldId != null)
        {
            var field = await _fieldRepository.FindAsync(input.FieldId.Value).ConfigureAwait(false);
            if (field != null) fieldCode = field.Code;
        }
        if (fieldCode.IsNullOrEmpty()) return null;
        var operation = input.Operation == Enums.Operation.None
            ? Operation.Equal
            : (Operation)input.Operation;
        // A JSON array is unpacked into plain values: [1,"a",true] becomes [1m,"a",true], with
        // numbers read as decimal.
        if (input.Value is JsonElement { ValueKind: JsonValueKind.Array } d)
        {
            var resolveValue = new List<object>();
            var valid = true;
            foreach (JsonElement jsonElement in d.EnumerateArray())
            {
                switch (jsonElement.ValueKind)
                {
                    case JsonValueKind.String:
                        resolveValue.Add(jsonElement.GetString());
                        break;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        resolveValue.Add(jsonElement.GetBoolean());
                        break;
                    case JsonValueKind.Number:
                        resolveValue.Add(jsonElement.GetDecimal());
                        break;
                    default:
                        // Null, object or nested-array elements mark the whole array invalid; the
                        // partial list is then discarded.
                        valid = false;
                        break;
                }
            }

            if (valid)
            {
                return new QueryField(fieldCode, operation, resolveValue);
            }
        }

        // Non-array values, and arrays that failed conversion, are passed through unchanged.
        return new QueryField(fieldCode, operation,input.Value);
    }
}
