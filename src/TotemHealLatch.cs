namespace Illagers
{
    /// <summary>
    /// 图腾复活回血的闩：ReviveAndDestroy 期间复活物体是图腾时置位，HealOther 用完即解。
    /// </summary>
    internal static class TotemHealLatch
    {
        internal static bool Armed;
    }
}
