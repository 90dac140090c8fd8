/*
 * Lighting runs a day-night cycle by rotating the biome's lighting object about its X axis and
 * fading the scene near dawn and dusk. Start records the baseline light intensity, fog colour and
 * sun-shaft alpha, and resets contrast. FixedUpdate runs only after Global marks the game started.
 * In edit mode it resets the rotation; otherwise it advances the rotation and scales every effect
 * by a 0 to 1 factor taken from the rotation's w component.
 */
using System;
using System.Dynamic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace IxvoVo.Aquarium
{
    public class Lighting : MonoBehaviour
    {
        private float lightIntensity;
        private Color fogColour;
        private float sunshaftAlpha;
        private ColorAdjustments colorAdjustments;
        private float nightLightIntensity;
        // Start is called before the first frame update
        void Start()
        {
            if (Global.Instance.Biome != null)
            {
                lightIntensity = Global.Instance.Biome.Light.intensity;
                // The fog colour and shaft alpha are set to fixed values first and then read back,
                // so these values become the baselines that the fade scales.
                Global.Instance.Biome.SphereMaterial.SetColor("_HeightFogColor", new Color(0.59607846f, 0.8980392f, 0.8980392f, 1.0f));


                fogColour = Global.Instance.Biome.SphereMaterial.GetColor("_HeightFogColor");
                Global.Instance.Biome.SunShaftsMaterial.color = new Color(Global.Instance.Biome.SunShaftsMaterial.color.r, Global.Instance.Biome.SunShaftsMaterial.color.g, Global.Instance.Biome.SunShaftsMaterial.color.b, 0.015686275f);
                sunshaftAlpha = Global.Instance.Biome.SunShaftsMaterial.color.a;
                Global.Instance.GlobalVolume.profile.TryGet(out colorAdjustments);
                colorAdjustments.contrast.Override(0f);
                Global.Instance.Biome.NightLight.intensity = 0.5f;
            }
        }

        void FixedUpdate()
        {
            if (Global.Instance.GameStarted)
            {
                if (Global.Instance.EditMode)
                {
                    Global.Instance.Biome.LightingObject.transform.rotation = new Quaternion(0, 0, 0, 0);
                }
                else
                {
                    var rotation = Global.Instance.Biome.LightingObject.transform.rotation;
                    // Where |w| is between 0.45 and 0.5 (roughly 120° to 127° of rotation), the
                    // light jumps 120° at once, skipping that part of the cycle.
                    if (Math.Abs(rotation.w) <= 0.5 && Math.Abs(rotation.w) >= 0.45)
                    {
                        Global.Instance.Biome.LightingObject.transform.Rotate(120.0f, 0.0f, 0.0f);
                    }
                    else
                    {
                        // Otherwise it turns 1° per second of frame time.
                        Global.Instance.Biome.LightingObject.transform.Rotate(Time.deltaTime * 1.0f, 0.0f, 0.0f);
                    }

                    // change stays -1 outside the fade bands, so effects keep their last values
                    // there. Note that it is computed from the rotation read before this step's
                    // Rotate.
                    float change = -1;
                    if (rotation.w <= 0.85 && rotation.w >= 0.75)
                    {
                        // Maps w from 0.75–0.85 to 0–1. For example, w 0.8 gives 0.5, which halves
                        // light intensity, fog colour, shaft alpha and caustic alpha and sets
                        // contrast to 30.
                        change = (float)(rotation.w - 0.75) / 0.10f;
                    }
                    if (rotation.w <= -0.75 && rotation.w >= -0.85)
                    {
                        change = (float)(Math.Abs(rotation.w) - 0.75) / 0.10f;
                    }
                    if (change != -1)
                    {
                        Global.Instance.Biome.Light.intensity = lightIntensity * change;
                        Global.Instance.Biome.SphereMaterial.SetColor("_HeightFogColor", fogColour * change);
                        Global.Instance.Biome.SunShaftsMaterial.color = new Color(Global.Instance.Biome.SunShaftsMaterial.color.r, Global.Instance.Biome.SunShaftsMaterial.color.g, Global.Instance.Biome.SunShaftsMaterial.color.b, sunshaftAlpha * change);
                        for (int i = 0; i < Global.Instance.Biome.Caustics.Count; i++)
                        {
                            Global.Instance.Biome.Caustics[i].SetFloat("_AlphaValue", 0.08f * change);
                        }
                        // Contrast runs opposite to brightness, from 60 at change 0 down to 0 at
                        // change 1.
                        colorAdjustments.contrast.Override(60f - (60f * change));
                    }

                }
            }


        }

        /// <summary>
        /// Maps a negative angle into the 0–360 range. For example, -30 and -390 both give 330, and
        /// -360 gives 360.
        /// </summary>
        private static float UnwrapAngle(float angle)
        {
            if (angle >= 0)
                return angle;

            angle = -angle % 360;

            return 360 - angle;
        }
    }
}
