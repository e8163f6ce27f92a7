// Stand-in for ABP (Volo.Abp core, not served here): only the helpers, exceptions and services the module calls.
using System.Security.Claims;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp
{
    public static class Check
    {
        public static T NotNull<T>(T value, string parameterName)
        {
            if (value == null) throw new ArgumentNullException(parameterName);
            return value;
        }
    }

    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message)
        {
        }
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);
    }
}

namespace System.Collections.Generic
{
    public static class AbpCollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> source) => source == null || source.Count <= 0;
    }
}

namespace Volo.Abp.Data
{
    /// <summary>Names the entry of ConnectionStrings that a DbContext uses.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class ConnectionStringNameAttribute : Attribute
    {
        public string Name { get; }

        public ConnectionStringNameAttribute(string name)
        {
            Name = name;
        }
    }

    public class ExtraPropertyDictionary : Dictionary<string, object>
    {
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
    }

    /// <summary>Plain stand-in: the id (NameIdentifier or "sub" claim) of the current ClaimsPrincipal, null when none.</summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        public Guid? Id
        {
            get
            {
                // ABP reads the principal through an accessor that, in ASP.NET Core, gives the
                // request's user; this stub looks only at Thread.CurrentPrincipal.
                var claim = (Thread.CurrentPrincipal as ClaimsPrincipal)?.FindFirst(c => c.Type is ClaimTypes.NameIdentifier or "sub");
                return Guid.TryParse(claim?.Value, out var id) ? id : null;
            }
        }
    }
}
