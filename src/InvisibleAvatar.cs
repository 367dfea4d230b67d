/*
 * Keeps everything under this object invisible by disabling character models and renderers on
 * Awake, on OnEnable and again in every LateUpdate. Anything switched back on during a frame is
 * turned off again.
 */
using RoR2;
using UnityEngine;

namespace EntertainmentPack
{
    public sealed class InvisibleAvatar : MonoBehaviour
    {
        private void Awake() => Hide();
        private void OnEnable() => Hide();
        private void LateUpdate() => Hide();

        internal void Hide()
        {
            foreach (CharacterModel model in GetComponentsInChildren<CharacterModel>(true))
                model.enabled = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Only a renderer named Desktop is spared, and only when this object itself has an
                // ArcadeDisplay.
                if (renderer.gameObject.name == "Desktop" && GetComponent<ArcadeDisplay>())
                    continue;
                renderer.forceRenderingOff = true;
                renderer.enabled = false;
            }
        }
    }
}
