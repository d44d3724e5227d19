using BepInEx;
using JerryGloves;
using UnityEngine;

// The tests read and write glove models through Glb itself.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // The glove look, each frame after the glove mod has moved the bones in its Update, with or
        // without pose sets. FindObjectsOfType is slow, so the glove systems are looked up again only
        // every 2 s; a glove spawned in between gets its skin then.
        private void LateUpdate()
        {
            bool refreshed = _systems == null || Time.unscaledTime - _systemsAt > 2f;
            if (refreshed)
            {
                _systems = FindObjectsOfType<HandsPoseSystem>();
                _systemsAt = Time.unscaledTime;
            }
            UpdateGloveSkin(refreshed);
            UpdateArms();
        }
    }
}
