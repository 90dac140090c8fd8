/*
 * Holds the scene-wide singleton that links the managers, edit state, settings and camera. Awake
 * publishes the instance before other objects' Start methods use it. Start sets up the camera and
 * fog and hands off to the UIManager. BeginGame runs the game UI and ShowBiome in parallel.
 * ShowBiome loads the Aquarium scene additively, finds its Biome, applies saved items and fish
 * through LoadBiome, and reports progress until every item has loaded. CycleCameraView steps the
 * camera around the faces of the tank bounds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;

using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering.Universal;

namespace IxvoVo.Aquarium
{
    public class Global : MonoBehaviour
    {
        public BiomeSettings CurrentBiomeSettings
        {
            get
            {
                // Returns null when no entry in Settings matches CurrentBiome; ShowBiome reads it
                // without a null check.
                return this.Settings.BiomeSettings.Where(bs => bs.Biome == CurrentBiome).FirstOrDefault();
            }
        }
        public UIManager UIManager;
        public Editing Editing;
        public PlayFabManager PlayFabManager;
        public ImageManager ImageManager;
        public CardanoManager CardanoManager;
        public bool EditMode;
        public Biome Biome;
        public EventSystem EventSystem;
        public GraphicRaycaster GraphicRaycaster;
        public GameObject Toolbar;
        public CameraView CameraView;
        public DateTime LastMouseUp;
        public Settings Settings;
        public Biomes CurrentBiome;
        public Volume GlobalVolume;
        public bool GameStarted;
        public account Account;
        public string DebugAccount;
        public string DebugSettings;
        public bool IsDemoMode;

        public const string SETTINGSJSON = "settings_v2.json";

        private static Global _instance;

        public static Global Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        /// <summary>
        /// Reference loops are ignored during serialization, so scene objects that point back at
        /// each other can be serialized.
        /// </summary>
        public JsonSerializerSettings SerializerSettings = new JsonSerializerSettings();

        void Awake()
        {
            _instance = this;
            SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        }
        // Use this for initialization
        void Start()
        {
            // Objects on EditLayer are excluded from the main camera's OnMouse event handling.
            Camera.main.eventMask = ~LayerMask.GetMask("EditLayer");
            // Starting from Top makes the next CycleCameraView call move to Front.
            this.CameraView = CameraView.Top;
            this.CycleCameraView();
            if (Biome != null)
            {
                RenderSettings.fogColor = Biome.FogColor;
                RenderSettings.fog = false;
                RenderSettings.fog = true;
            }
            UIManager.StartApplication();

        }

        public void BeginGame()
        {
            StartCoroutine(UIManager.ShowGameUI());
            StartCoroutine(ShowBiome());

        }

        public IEnumerator ShowMainMenu()
        {
            SceneManager.LoadScene("Menu", LoadSceneMode.Additive);
            // LoadScene finishes on a later frame; the one-second wait gives the menu scene time
            // to appear before the welcome screen closes.
            yield return new WaitForSeconds(1);
            UIManager.CloseWelcome();
        }

        public IEnumerator ShowBiome()
        {

            SceneManager.LoadScene("Aquarium", LoadSceneMode.Additive);
            yield return new WaitForSeconds(1);
            // The loaded Aquarium scene must contain an object tagged "Biome" that has a Biome
            // component.
            Instance.Biome = GameObject.FindGameObjectWithTag("Biome").GetComponent<Biome>();
            LoadBiome();
            // Polls every 0.1 s and shows PercentageItemsDone until ItemsToLoad reaches zero.
            while (Instance.CurrentBiomeSettings.ItemsToLoad > 0)
            {
                UIManager.StatusLabel.text = string.Format("Loading assets: {0}%...", Instance.CurrentBiomeSettings.PercentageItemsDone);
                yield return new WaitForSeconds(0.1f);
            }
            UIManager.StatusLabel.text = "Loading Complete";
            UIManager.CloseWelcome();
        }

        public void LoadBiome()
        {
            Editing.ApplySavedItems();
            try
            {
                // IsMobileBrowser always returns false, so the desktop controller is used. The
                // catch also falls back to it if enabling the touch controller throws, for example
                // when that component is missing.
                if (Global.IsMobileBrowser())
                {
                    Camera.main.GetComponent<DigitalRubyShared.FingersCameraMove3DComponentScript>().enabled = true;
                }
                else
                {
                    Camera.main.GetComponent<SimpleCameraController>().enabled = true;
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.ToString());
                Camera.main.GetComponent<SimpleCameraController>().enabled = true;
            }

            this.Biome.AssignFish();
            AudioManager.Instance.CheckPlayingTrack();
            GameStarted = true;

        }

        private void Update()
        {
        }

        public static bool IsMobileBrowser()
        {
            return false;
        }


        public void CycleCameraView()
        {
            if (this.CameraView == CameraView.Top)
            {
                this.CameraView = CameraView.Front;
            }
            else
            {
                // Advances to the next enum value, so the cycle follows CameraView's declared
                // order and wraps from Top to Front.
                this.CameraView = this.CameraView + 1;
            }
            if (Camera.main.GetComponent<ClampCamera>().Bounds != null)
            {
                Transform boundsTransform = Camera.main.GetComponent<ClampCamera>().Bounds.transform;
                // A new empty GameObject's transform serves as the teleport target for the camera
                // controller.
                Transform t = new GameObject().transform;
                switch (this.CameraView)
                {
                    case CameraView.Front:
                        // Each view sits at the centre of one face of the bounds box. For example,
                        // bounds at the origin with scale 10 put Front at (-5,0,0) and Top at
                        // (0,5,0).
                        t.position = new Vector3(boundsTransform.position.x - (boundsTransform.localScale.x / 2), boundsTransform.position.y, boundsTransform.position.z);
                        break;
                    case CameraView.Left:
                        t.position = new Vector3(boundsTransform.position.x, boundsTransform.position.y, boundsTransform.position.z - (boundsTransform.localScale.z / 2));
                        break;
                    case CameraView.Back:
                        t.position = new Vector3(boundsTransform.position.x + (boundsTransform.localScale.x / 2), boundsTransform.position.y, boundsTransform.position.z);
                        break;
                    case CameraView.Right:
                        t.position = new Vector3(boundsTransform.position.x, boundsTransform.position.y, boundsTransform.position.z + (boundsTransform.localScale.z / 2));
                        break;
                    case CameraView.Top:
                        t.position = new Vector3(boundsTransform.position.x, boundsTransform.position.y + (boundsTransform.localScale.y / 2), boundsTransform.position.z);
                        break;
                }
                // Aims the target at the bounds centre, so every view faces into the tank.
                t.LookAt(boundsTransform.position);
                Camera.main.GetComponent<SimpleCameraController>().TeleportTransform = t;
            }

        }
    }
}
