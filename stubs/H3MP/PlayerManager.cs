// Stand-in for the multiplayer mod's remote player (H3MP.Scripts.PlayerManager): a component on another player's
// body with its id, where it is (scene, instance) and its hands.
using UnityEngine;

namespace H3MP.Scripts
{
    public class PlayerManager : MonoBehaviour
    {
        public int ID;
        public string scene = "";
        public int instance;
        public Transform leftHand;
        public Transform rightHand;
        public bool visible = true;
    }
}
