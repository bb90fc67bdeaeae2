/*
 * Rejects any pairing of robot and owner processes in which either one runs with UI access, is
 * elevated, or has an integrity RID at or above 0x00003000. It does this by throwing a coded
 * exception that reports both processes' security attributes.
 */
using Zalvavel.Accessibility.Shared;

internal sealed class AccessibilityBrokerSecurityContextException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}

internal static class RobotSecurityContextPolicy
{
    public static void Validate(BrokerProcessSecurityInfo robot, BrokerProcessSecurityInfo owner)
    {
        // UI access is checked first, so a process that is both UI-access and elevated reports the
        // uiaccess code. The integrity threshold still catches a raised level when Elevated is
        // false.
        string? code = robot.UiAccess || owner.UiAccess
            ? "unsupported-uiaccess-security-context"
            : robot.Elevated
              || owner.Elevated
              || robot.IntegrityRid >= 0x00003000
              || owner.IntegrityRid >= 0x00003000
                ? "unsupported-elevated-security-context"
                : null;
        if (code is not null)
        {
            throw new AccessibilityBrokerSecurityContextException(
                code,
                "Zalvavel and ZalvavelRobot must remain non-UIAccess and non-elevated. " +
                $"robot(uiAccess={robot.UiAccess}, elevated={robot.Elevated}, " +
                $"elevationType={robot.ElevationType}, integrityRid=0x{robot.IntegrityRid:x4}); " +
                $"owner(uiAccess={owner.UiAccess}, elevated={owner.Elevated}, " +
                $"elevationType={owner.ElevationType}, integrityRid=0x{owner.IntegrityRid:x4}).");
        }
    }
}
