/*
 * Moves an evacuation elevator through locked, unlocked and complete states, reported by
 * StateLabel. While locked, UpdateProgress rewrites the label's counts. Unlock runs its effects
 * once: a green lamp, an enabled button, new label text and a chime. A locked press beeps and
 * shows a title using GetActivatedCount, and the first unlocked press marks completion and invokes
 * OnInstantWin.
 */
namespace StationMap
{
    using System;
    using UnityEngine;
    using WKMapLoader;

    public sealed class RoofElevatorController : MonoBehaviour
    {
        public CL_Lamp StatusLamp;
        public CL_Button Button;
        public MapLabel Label;
        public AudioClip ClipChime;
        public AudioClip ClipBeep;
        public Action OnInstantWin;
        public Func<int> GetActivatedCount;

        public bool IsUnlocked { get; private set; }
        public bool IsComplete { get; private set; }

        public string StateLabel => IsComplete ? "EVACUATED" : (IsUnlocked ? "UNLOCKED" : "LOCKED");

        public void UpdateProgress(int count, int total)
        {
            // Once unlocked the progress text is left alone, so the unlocked label stays.
            if (IsUnlocked) return;
            if (Label != null)
            {
                Label.title = string.Format("EVACUATION ELEVATOR [LOCKED {0}/{1}]", count, total);
                Label.description = string.Format("Activate all {0} Radars to unlock ({1}/{2})", total, count, total);
            }
        }

        public void Unlock()
        {
            if (IsUnlocked) return;
            IsUnlocked = true;

            if (StatusLamp != null)
            {
                StatusLamp.color = new Color(0.25f, 0.85f, 0.45f);
                StatusLamp.startColor = StatusLamp.color;
                StatusLamp.range = 16f;
                StatusLamp.curRange = 16f;
                StatusLamp.intensity = 0.4f;
                // The lamp fields are changed first, then passed to FXManager when one exists.
                if (FXManager.fxMan != null)
                    FXManager.fxMan.UpdateLamp(StatusLamp);
            }

            if (Label != null)
            {
                Label.title = "EVACUATION ELEVATOR [UNLOCKED]";
                Label.description = "Press button to evacuate immediately!";
            }

            if (Button != null)
                Button.active = true;

            ENT_Player player = ENT_Player.playerObject;
            if (ClipChime != null && player != null)
                AudioManager.PlaySound(ClipChime, player.transform.position, 0.9f, 1f, 0f, false, 1f, null, "");
        }

        public void OnButtonPressed()
        {
            if (IsComplete) return;

            if (!IsUnlocked)
            {
                // Falls back to 0 when no counter delegate is assigned.
                int n = GetActivatedCount != null ? GetActivatedCount() : 0;
                if (ClipBeep != null && ENT_Player.playerObject != null)
                    AudioManager.PlaySound(ClipBeep, ENT_Player.playerObject.transform.position, 0.8f, 0.65f, 0f, false, 1f, null, "");
                MapApi.ShowTitle(string.Format("ELEVATOR LOCKED — ACTIVATE ALL 15 RADARS ({0}/15)", n));
                // The button stays active while locked, whereas the unlocked branch below turns it
                // off after the winning press.
                if (Button != null) Button.active = true;
                return;
            }

            // This is set before the callback runs, so any later press, even one raised during the
            // callback, returns at the top.
            IsComplete = true;
            if (Button != null) Button.active = false;
            OnInstantWin?.Invoke();
        }
    }
}
