/*
 * Forces a vending machine component to offer a fixed purchase list. Initialize stores the machine
 * and list, caches the machine's private UpdateButtons method through reflection, and applies the
 * settings at once. ApplyNow copies the list into the machine and hands purchases out to the
 * buttons cyclically. LateUpdate then runs every frame, re-enabling buttons and filling empty
 * ones. Both methods return early until Initialize has set the machine.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TrackAppearance
{
    // Keeps a vending machine offering a fixed list of purchases on every button, instead of the
    // base game's single random purchase, and keeps its buttons available after buying.
    public sealed class TrackUnlimitedVendor : MonoBehaviour
    {
        private ENV_VendingMachine vm;
        private List<ENV_VendingMachine.Purchase> enforcedPurchases;
        private MethodInfo updateButtonsMethod;

        public void Initialize(ENV_VendingMachine target, List<ENV_VendingMachine.Purchase> purchases)
        {
            vm = target;
            enforcedPurchases = purchases;
            // Looked up once and cached; if it isn't found, the null-conditional invokes below
            // silently skip the button refresh.
            updateButtonsMethod = typeof(ENV_VendingMachine).GetMethod(
                "UpdateButtons", BindingFlags.Instance | BindingFlags.NonPublic);
            ApplyNow();
        }

        private void Start()
        {
            // Applies again when Unity starts the component; it does nothing if Initialize hasn't
            // yet supplied a machine and a non-empty list.
            ApplyNow();
        }

        // Reapplies the settings every frame and refills any button that became unavailable
        // or lost its purchase.
        private void LateUpdate()
        {
            if (vm == null || vm.buttons == null)
            {
                return;
            }

            vm.singlePurchase = false;
            vm.ignoreRequirements = true;
            vm.randomGeneration = false;

            // Tracks whether anything changed, so UpdateButtons is invoked only on frames that
            // actually refilled a button.
            bool anyFilled = false;
            for (int i = 0; i < vm.buttons.Length; i++)
            {
                ENV_VendingMachine.VendingButton button = vm.buttons[i];
                if (button == null)
                {
                    continue;
                }

                if (!button.available)
                {
                    button.available = true;
                    anyFilled = true;
                }

                // Only empty slots are filled, so purchases set elsewhere are kept; the index
                // wraps, e.g. button 4 with 3 purchases gets purchase 1.
                if (enforcedPurchases != null && enforcedPurchases.Count > 0 && button.purchase == null)
                {
                    button.purchase = enforcedPurchases[i % enforcedPurchases.Count];
                    anyFilled = true;
                }
            }

            if (anyFilled)
            {
                updateButtonsMethod?.Invoke(vm, null);
            }
        }

        public void ApplyNow()
        {
            if (vm == null || enforcedPurchases == null || enforcedPurchases.Count <= 0)
            {
                return;
            }

            vm.singlePurchase = false;
            vm.randomGeneration = false;
            vm.fillFromPurchaseListInOrder = true;
            vm.ignoreRequirements = true;
            vm.vendorId = "";
            // A separate copy, so changes to the machine's purchaseList don't alter
            // enforcedPurchases, which LateUpdate still refills from.
            vm.purchaseList = new List<ENV_VendingMachine.Purchase>(enforcedPurchases);

            // Mark generation done so the vendor doesn't immediately overwrite with a saved/random pick.
            FieldInfo hasGeneratedField = typeof(ENV_VendingMachine).GetField(
                "hasGenerated", BindingFlags.Instance | BindingFlags.NonPublic);
            if (hasGeneratedField != null)
            {
                hasGeneratedField.SetValue(vm, true);
            }

            if (vm.buttons != null)
            {
                for (int i = 0; i < vm.buttons.Length; i++)
                {
                    if (vm.buttons[i] != null)
                    {
                        // Cycles through the list: with 2 purchases and 5 buttons, the buttons get
                        // purchases 0, 1, 0, 1, 0.
                        vm.buttons[i].purchase = enforcedPurchases[i % enforcedPurchases.Count];
                        vm.buttons[i].available = true;
                    }
                }
            }

            updateButtonsMethod?.Invoke(vm, null);
        }
    }
}
