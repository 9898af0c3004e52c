/*
 * Passes hover and use interactions on to a Container found among the parent objects. When none
 * exists, interactions fail and the hover name falls back to a fixed label.
 */
using UnityEngine;

namespace CoreGyro
{
    public sealed class GyroCargo : MonoBehaviour, Hoverable, Interactable
    {
        private Container cargo;

        private void Awake() { cargo = GetComponentInParent<Container>(); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Unity's bool conversion also treats a destroyed Container as absent.
            return cargo && cargo.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return cargo && cargo.UseItem(user, item);
        }

        public string GetHoverName()
        {
            return cargo ? cargo.GetHoverName() : "Core Gyro Cargo";
        }

        public string GetHoverText()
        {
            return cargo ? cargo.GetHoverText() : "";
        }

        public float GetHoverOffset() { return 0f; }
    }
}
