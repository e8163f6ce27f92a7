/*
 * Builds a RepoDb OrderField from a sort request. The column name comes from the field repository
 * when the id resolves to a record, otherwise from the request's own name.
 */
using System;
using System.Threading.Tasks;
using RepoDb;
using RepoDb.Enumerations;
using IxvoLio.Abp.LowCode.Repositories;
namespace IxvoLio.Abp.LowCode.Resolvers;

public class FilterOrderToOrderFieldResolver : IFilterOrderToOrderFieldResolver
{
    private readonly IFieldRepository _fieldRepository;
    public FilterOrderToOrderFieldResolver(IFieldRepository fieldRepository)
    {
        _fieldRepository = fieldRepository;
    }
    public async Task<OrderField> Resolve(FieldOrder input)
    {
        var fieldCode = input.Name;
        if (input.FieldId != null)
        {
            var field = await _fieldRepository.FindAsync(input.FieldId.Value).ConfigureAwait(false);
            if (field != null) fieldCode = field.Code;
        }

        // A missing code yields null. A None order defaults to Ascending, and any other value is
        // cast to RepoDb Order.
        if (fieldCode.IsNullOrEmpty()) return null;
        var order = input.Order == Enums.OrderType.None
            ? Order.Ascending
            : (Order)input.Order;
        return new OrderField(fieldCode, order);
    }
}
