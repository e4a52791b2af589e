/*
 * Account access tiers; None is the zero value, so it is the default.
 */
namespace WelneLia.Core.Auth;

public enum AccessLevel
{
    None,
    MathGameSubscriber,
    Platinum,
}
