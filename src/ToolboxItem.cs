/*
 * Drives one toolbox button. The button either toggles an audio track or, in edit mode, places a
 * decoration, assigns an external asset or toggles a fish. Active audio tracks and fish are kept
 * in the current biome settings, and the button's transparency shows whether its item is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class ToolboxItem : MonoBehaviour
    {
        public Decoration Decoration;
        public Fish Fish;
        public string ExternalAsset;
        public GameObject ButtonImage;
        public bool IsActive;
        public string PolicyRequired;
        public string DecorationName;
        public string FishName;
        public string AudioTrack;
        public bool RequiresMatch;
        public Editing Editing { get; set; }

        void Start()
        {
            Editing = Global.Instance.Editing;
        }

        public void Clicked()
        {
            // Audio items act as a toggle: an inactive track is added to the biome's list and
            // loaded, and an active one is removed.
            if (!string.IsNullOrEmpty(AudioTrack) && !IsActive)
            {
                Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Add(AudioTrack);
                AudioManager.Instance.LoadTrack(AudioTrack);
                IsActive = true;
                CalculateIsActive();
            }
            else if (!string.IsNullOrEmpty(AudioTrack) && IsActive)
            {
                RemoveAudioTrack();
            }
            else
            {
                // Items without an audio track act only in edit mode.
                if (Global.Instance.EditMode)
                {
                    // The checks run in order. An unloaded named decoration is only loaded and
                    // stored, so it is created on a later click. Next, an external asset is
                    // assigned to the decoration being edited, which must be an
                    // ExternalDecoration. Then a loaded decoration is created, and finally a fish
                    // is toggled.
                    if (Decoration == null && !string.IsNullOrEmpty(DecorationName))
                    {
                        StartCoroutine(IxvoVo.Aquarium.Decoration.LoadAsset(DecorationName, 0, (index, loadedObject) => {
                            Decoration = loadedObject.GetComponent<Decoration>();
                        }));
                    }
                    else if (!string.IsNullOrWhiteSpace(ExternalAsset))
                    {
                        ((ExternalDecoration)Global.Instance.Editing.ActiveDecoration).AssignAsset(ExternalAsset);
                    }
                    else if (Decoration != null)
                    {
                        Editing.CreateDecoration(Decoration);
                    }
                    else if (Fish != null)
                    {
                        Fish.ToggleActive();
                        CalculateIsActiveFish();
                    }
                }
            }
        }

        /// <summary>
        /// Runs once a track's clip has loaded: it records the track, releases the playing clip and
        /// replaces it, and marks the button active.
        /// </summary>
        public void StartAudioTrack(AudioClip loadedObject)
        {
            Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Add(AudioTrack);

            AudioManager.Instance.ReleaseCurrentClip();
            AudioManager.Instance.AudioSource.clip = loadedObject;
            AudioManager.Instance.AudioSource.Play();

            IsActive = true;
            CalculateIsActive();
        }

        public void RemoveAudioTrack()
        {
            // A track is removed only if it is in the active list. The current clip is released
            // only when its name matches this track's name, so a different playing track keeps
            // going.
            if (Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Exists(a => a == AudioTrack))
            {
                Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Remove(AudioTrack);
                IsActive = false;

                if (AudioManager.Instance.AudioSource.clip != null && AudioManager.Instance.AudioSource.clip.name == AudioManager.Instance.GetTrackName(AudioTrack))
                {
                    AudioManager.Instance.ReleaseCurrentClip();
                }
            }

            CalculateIsActive();
        }

        public void CalculateIsActiveFish()
        {
            // A fish counts as active when a fish in the biome has the same on-chain metadata
            // name. Without a fish or an asset, the previous state is kept.
            if (Fish != null && Fish.Asset != null)
            {
                IsActive = Global.Instance.CurrentBiomeSettings.ActiveFish.Exists(af => af.onchain_metadata.name == Fish.Asset.onchain_metadata.name);
            }

            CalculateIsActive();
        }

        public void CalculateIsActiveTrack()
        {
            if (AudioTrack != null)
            {
                IsActive = Global.Instance.CurrentBiomeSettings.ActiveAudioTracks.Exists(at => at == AudioTrack);
            }

            CalculateIsActive();
        }

        /// <summary>
        /// Needs an Image on the same GameObject. Active items are drawn at 0.4 alpha and inactive
        /// items at 0.05.
        /// </summary>
        public void CalculateIsActive()
        {
            if (IsActive)
            {
                GetComponent<Image>().color = new Color(1, 1, 1, 0.4f);
            }
            else
            {
                GetComponent<Image>().color = new Color(1, 1, 1, 0.05f);
            }
        }
    }
}
