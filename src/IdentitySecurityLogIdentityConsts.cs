/*
 * A single constant holding the name DingTalk for shared use.
 */
namespace IxvoLio.Abp.Identity;
public static class IdentitySecurityLogIdentityConsts
{
    public const string DingTalk = "DingTalk";
}
