using ELVAZO.NetworkClient.Resources;

namespace ELVAZO.NetworkClient.Model
{
    public class ScreenStructure
    {
        public ResourceIcon CustomIcon { get; set; }
    }

    /// <summary>
    /// Der Bildschirm des Menüs
    /// </summary>
    public class ScreenStructureMenu : ScreenStructure
    {
    }
}
