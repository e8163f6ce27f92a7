using RepoDb;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Resolvers;

/// <summary>FilterGroup → RepoDb QueryGroup (null when it holds no condition)</summary>
public interface IFilterGroupToQueryGroupResolver : ITransientDependency
{
    Task<QueryGroup> Resolve(FilterGroup input);
    Task<QueryField> Resolve(FilterField input);
}

/// <summary>FieldOrder → RepoDb OrderField</summary>
public interface IFilterOrderToOrderFieldResolver : ITransientDependency
{
    Task<OrderField> Resolve(FieldOrder input);
}
