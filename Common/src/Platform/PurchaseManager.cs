namespace Common.Platform
{
    /// <summary>
    /// Stand-in: this build has no store. It answers as an unpaid copy: no store is offered and
    /// the campaign stays locked. Only a test's own call sets CampaignUnlocked; nothing in the
    /// program does, and no start option or setting reaches it.
    /// </summary>
    public static class PurchaseManager
    {
        internal static bool CampaignUnlocked { get; set; }

        public static bool IsStoreAvailable => false;

        public static bool IsCampaignUnlocked() => CampaignUnlocked;
    }
}
