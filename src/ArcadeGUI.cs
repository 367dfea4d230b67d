/*
 * Draws the arcade view on each Unity GUI pass by calling ArcadeView.Draw.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
 
namespace EntertainmentPack
{
    public sealed class ArcadeGUI : MonoBehaviour
    {
        private void OnGUI()
        {
            ArcadeView.Draw();
        }
    }
}
