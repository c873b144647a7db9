// Stand-in for QuanolixAutoStore, the plug-in that NewtSortingChests depends on: it does nothing
// and only carries the GUID, so that the hard dependency is met.
using BepInEx;

namespace QuanolixAutoStore
{
    [BepInPlugin("com.quanolix.valheim.autostore", "QuanolixAutoStore", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
