/*
 * Lists the server capabilities a session can report and test for.
 */
namespace ELVAZO.NetworkClient.Model.Enums
{
    public enum ServerFeature
    {
        MenufileRecentAndFavorites,
        VB6RegistrySettings
    }
}
