// Stand-in for ABP (Volo.Abp.Ddd.Domain, not served here): the entity and audited bases the module's entities use.
using Volo.Abp.Data;

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; }
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    /// <summary>
    /// Unlike ABP's FullAuditedEntity, this one implements no interface such as ISoftDelete or
    /// IFullAuditedObject; only the properties match.
    /// </summary>
    public abstract class FullAuditedEntity<TKey> : Entity<TKey>
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
    }

    public abstract class FullAuditedAggregateRoot<TKey> : FullAuditedEntity<TKey>, IHasExtraProperties
    {
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
    }
}
