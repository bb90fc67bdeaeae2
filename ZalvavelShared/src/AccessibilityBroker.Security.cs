/*
 * Checks that the robot process and its owner both run without UIAccess and without elevation, and
 * throws an exception carrying a short machine-readable code when either one does not. Validate
 * returns normally only when both processes pass.
 */
using Zalvavel.Accessibility.Shared;

/// <summary>
/// Pairs a stable code string with the readable message, so callers can branch on Code instead of
/// parsing text.
/// </summary>
internal sealed class AccessibilityBrokerSecurityContextException : InvalidOperationException
{
    public AccessibilityBrokerSecurityContextException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

internal static class RobotSecurityContextPolicy
{
    public static void Validate(
        BrokerProcessSecurityInfo robot,
        BrokerProcessSecurityInfo owner)
    {
        // UIAccess is tested first, so a process that is both UIAccess and elevated reports the
        // uiaccess code. Otherwise the elevated flag, or an integrity RID at or above 0x3000 on
        // either side, gives the elevated code. For example, a robot RID of 0x2000 with an owner
        // RID of 0x3000 yields the elevated code.
        var unsupportedCode =
            robot.UiAccess || owner.UiAccess
                ? "unsupported-uiaccess-security-context"
                : robot.Elevated ||
                  owner.Elevated ||
                  robot.IntegrityRid >= 0x00003000 ||
                  owner.IntegrityRid >= 0x00003000
                    ? "unsupported-elevated-security-context"
                    : null;
        if (unsupportedCode is not null)
        {
            throw new AccessibilityBrokerSecurityContextException(
                unsupportedCode,
                "Zalvavel and ZalvavelRobot must remain non-UIAccess and non-elevated. " +
                $"robot(uiAccess={robot.UiAccess}, elevated={robot.Elevated}, " +
                $"elevationType={robot.ElevationType}, integrityRid=0x{robot.IntegrityRid:x4}); " +
                $"owner(uiAccess={owner.UiAccess}, elevated={owner.Elevated}, " +
                $"elevationType={owner.ElevationType}, integrityRid=0x{owner.IntegrityRid:x4}).");
        }
    }
}
