/*
 * Each frame this turns the object to the main camera's rotation and scales it with camera
 * distance and a sine pulse. It also writes a pulsing, distance-faded colour into its renderer's
 * property block, and does nothing while no main camera exists.
 */
namespace StationMap
{
    using UnityEngine;

    public sealed class BeaconHaloBillboard : MonoBehaviour
    {
        public Color BaseColor = new Color(1f, 0.16f, 0.05f, 0.92f);
        public float BaseSize = 2.4f;
        public float AngularFactor = 0.009f;
        public float MinSize = 1.1f;
        public float MaxSize = 48f;
        public float PulseSpeed = 2.1f;
        public float PulseDepth = 0.24f;

        /// <summary>
        /// This offset goes inside the sine, so separate halos need not pulse in step.
        /// </summary>
        public float Phase;

        MeshRenderer mr;
        MaterialPropertyBlock mpb;

        void Awake()
        {
            mr = GetComponent<MeshRenderer>();
            mpb = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            transform.rotation = cam.transform.rotation;

            float distance = Vector3.Distance(cam.transform.position, transform.position);
            // With PulseDepth 0.24 the pulse swings between 0.76 and 1.0, so the size factor below
            // stays between about 0.997 and 1.02.
            float pulse = 1f - PulseDepth * 0.5f +
                          Mathf.Sin(Time.time * PulseSpeed + Phase) * (PulseDepth * 0.5f);
            // For example, at 1000 units the size is 2.4 + 9 = 11.4, inside the 1.1 to 48 range.
            float size = Mathf.Clamp(BaseSize + distance * AngularFactor, MinSize, MaxSize);
            size *= 0.94f + 0.08f * pulse;

            transform.localScale = new Vector3(size, size, 1f);

            if (mr != null)
            {
                // The fade is 1 up to 180 units and falls linearly to 0.52 at 3980 units and
                // beyond.
                float distanceFade = Mathf.Lerp(1f, 0.52f, Mathf.Clamp01((distance - 180f) / 3800f));
                Color color = BaseColor;
                color.a = Mathf.Clamp01(BaseColor.a * pulse * distanceFade);
                // Reading the block first keeps any other properties already set on it.
                mr.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", color);
                mr.SetPropertyBlock(mpb);
            }
        }
    }
}
