/*
 * Declares a three-member enum describing how an upgrade ended.
 */
namespace AlviRex
{
    /// <summary>
    /// Members get the implicit values 0, 1 and 2, in order.
    /// </summary>
    public enum UpgradeStatus { UPGRADE_SUCCESS, UPGRADE_FAILED, UPGRADE_ERROR };
}
