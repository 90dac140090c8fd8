/*
 * Plays music tracks loaded through Addressables on one AudioSource, then shows the track's
 * artist, name and toolbox sprite. LoadTrack starts a coroutine that waits for the load, releases
 * the previous clip, plays the new one and looks up the matching ToolboxItem under the UI's audio
 * list. CheckPlayingTrack loads the first entry of the current biome's active list when the source
 * is idle. DefaultTracks reads the same toolbox for tracks that need no policy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; set; }
        public AudioSource AudioSource;

        /// <summary>
        /// The current biome's own list, so removing a track here removes it from the settings.
        /// </summary>
        public List<string> ActiveAudioTracks
        {
            get { return Global.Instance.CurrentBiomeSettings.ActiveAudioTracks; }
        }

        public AudioManager()
        {
            Instance = this;
        }

        /// <summary>
        /// A track id is "Artist/Song", as the music NFTs name them.
        /// </summary>
        public void LoadTrack(string track)
        {
            StartCoroutine(LoadTrackAsset(track));
        }

        private IEnumerator LoadTrackAsset(string track)
        {
            AsyncOperationHandle<AudioClip> loading = Addressables.LoadAssetAsync<AudioClip>("Assets/Ixvovo/Audio/" + track + ".mp3");
            // Polls every 0.05 seconds, so playback can start up to that long after the load
            // completes.
            while (!loading.IsDone)
            {
                yield return new WaitForSeconds(0.05f);
            }
            // On failure the clip already playing keeps playing and no track info is shown.
            if (loading.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.Log("Unable to load track " + track);
                yield break;
            }

            // Releasing goes through AudioSource.clip, so the previous clip must be released
            // before the new result overwrites that reference.
            ReleaseCurrentClip();
            AudioSource.clip = loading.Result;
            AudioSource.Play();

            ToolboxItem item = Global.Instance.UIManager.AudioUIList.GetComponentsInChildren<ToolboxItem>(true).FirstOrDefault(t => t.AudioTrack == track);
            Sprite sprite = item != null && item.ButtonImage != null ? item.ButtonImage.GetComponent<Image>().sprite : null;
            // For "Band/Tune" the artist is "Band" and GetTrackName gives "Tune". With no slash
            // the artist is empty and the name is the whole id, since IndexOf's -1 plus 1 is 0.
            string artist = track.Contains("/") ? track.Substring(0, track.IndexOf('/')) : "";
            StartCoroutine(Global.Instance.UIManager.ShowTrackInfo(artist, GetTrackName(track), sprite));
        }

        public string GetTrackName(string track)
        {
            return track.Substring(track.IndexOf('/') + 1);
        }

        public void ReleaseCurrentClip()
        {
            AudioSource.Stop();
            if (AudioSource.clip != null)
            {
                Addressables.Release(AudioSource.clip);
            }
            AudioSource.clip = null;
        }

        /// <summary>
        /// The music toolbox's tracks that need no policy, as a new list.
        /// </summary>
        public List<string> DefaultTracks()
        {
            return Global.Instance.UIManager.AudioUIList.GetComponentsInChildren<ToolboxItem>(true)
                .Where(t => !string.IsNullOrEmpty(t.AudioTrack) && string.IsNullOrEmpty(t.PolicyRequired))
                .Select(t => t.AudioTrack)
                .ToList();
        }

        public void CheckPlayingTrack()
        {
            if (!AudioSource.isPlaying && ActiveAudioTracks.Count > 0)
            {
                LoadTrack(ActiveAudioTracks[0]);
            }
        }
    }
}
