namespace SolnoNia.Npc
{
    /// <summary>
    /// Static state, so there is one selected profile per game process.
    /// </summary>
    internal static class NpcHammer
    {
        // Profile used by the build tool; set with "tsn select <profile>".
        public static string SelectedProfile = "";
    }
}
