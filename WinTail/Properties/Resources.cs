namespace WinDiag.Properties
{
    /// <summary>
    /// The strings of Resources.resx: "Error" + code for LoadRTSDiags' codes and "Boot" + stage
    /// for GetBootProgress' stages.
    /// </summary>
    internal static class Resources
    {
        static System.Resources.ResourceManager resourceManager;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new System.Resources.ResourceManager("WinDiag.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }
    }
}
