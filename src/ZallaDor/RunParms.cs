namespace ZallaDor
{
    /// <summary>
    /// What the user chose in formUninstallChoices; NewInstall reads it.
    /// </summary>
    public static class RunParms
    {
        public static bool Cancel;
        public static bool Uninstall;
        public static bool RollBack;
        public static bool Reinit;
    }
}
