using System;
using System.Collections.Generic;
using BepInEx;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // Placeholder until "Editor bridge: HandleRequest, the editor page, Open editor" lands.
        void HandleRequest(string method, string path, Dictionary<string, string> query, string body, out int status, out string json)
        {
            throw new NotImplementedException("Editor bridge: HandleRequest, the editor page, Open editor");
        }
    }
}
