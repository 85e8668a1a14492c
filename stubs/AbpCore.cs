// Stand-in for ABP's data, GUID and claims pieces.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data
{
    public static class HasExtraPropertiesExtensions
    {
        /// <summary>
        /// Unlike ABP's version, which returns the object for chaining, this one returns nothing.
        /// </summary>
        public static void SetProperty(this Identity.IdentityUser user, string name, object value) => user.ExtraProperties[name] = value;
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

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string TenantId = "tenantid";
    }
}
