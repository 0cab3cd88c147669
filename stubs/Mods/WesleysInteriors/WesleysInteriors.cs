// Stand-in for Wesley's Interiors: its plug-in was built against an older game and fails in
// Awake before it adds its room connection rules, so the loader keeps it with a null Instance.
using System;
using BepInEx;

namespace WesleysInteriors
{
    [BepInPlugin("MW.MagicWesleyInteriors", "Wesley's interior shenanigans", "1.5.0")]
    public class WesleysInteriorsPlugin : BaseUnityPlugin
    {
        private void Awake() => throw new MissingMethodException("Method not found: 'Void RoundManager.SetLevelObjectVariables(Int32)'.");
    }
}
