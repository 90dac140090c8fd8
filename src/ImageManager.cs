/*
 * ImageManager is a singleton that puts remote images, GIFs, videos and browser-side HTML canvases
 * onto decoration meshes. SetImageToObject fetches the media through CardanoManager and passes a
 * texture or GIF bytes back to ExternalDecoration.SetImage. CreateHTMLCanvas registers a canvas
 * through a native plugin. A coroutine started in Start then copies each registered canvas into
 * its decoration's texture about 30 times a second. ExternalDecoration adds and removes itself in
 * CanvasDecorations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace IxvoVo.Aquarium
{
    public class ImageManager : MonoBehaviour
    {
        public List<ExternalDecoration> CanvasDecorations { get; set; } = new List<ExternalDecoration>();
        /// <summary>
        /// Gateway prefix placed before IPFS hashes to form image and video URLs.
        /// </summary>
        public const string IMAGEHOSTPREFIX = "https://infura-ipfs.io/ipfs/";
        public static ImageManager Instance { get; set; }
        public Material LoadingImage;
        public GameObject CanvasImage;

        /// <summary>
        /// Functions provided by the WebGL build's native plugin, linked through "__Internal".
        /// </summary>
        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void Hello();

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void AddCanvas(string content, string id);

    
        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void PrintFloatArray(float[] array, int size);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern int AddNumbers(int x, int y);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern string GetCanvasImage(string id);

        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void BindWebGLTexture(int texture);

        public ImageManager()
        {
            // Instance is set in the constructor, so it is available before Awake or Start run.
            Instance = this;
        }

        void Start()
        {
            StartCoroutine(GetCanvasImages());
        }

        public IEnumerator GetCanvasImages()
        {
            while (true)
            {
                // Only decorations with a CanvasImage are polled; the rest are skipped.
                foreach (var decoration in this.CanvasDecorations)
                {
                    if (decoration.CanvasImage != null)
                    {
                        try
                        {
                            string base64 = GetCanvasImage(decoration.safename);
                            // Restores base64 padding. For example, a length of 10 gives mod4 2,
                            // so "==" is appended before decoding.
                            var mod4 = base64.Length % 4;
                            if (mod4 > 0)
                            {
                                base64 += new string('=', 4 - mod4);
                            }
                            // The 256×256 size is provisional; LoadImage resizes the texture to
                            // the PNG's dimensions.
                            Texture2D tex = new Texture2D(256, 256);
                            // HideAndDontSave textures are not cleaned up automatically, so the
                            // previous one is destroyed explicitly below.
                            tex.hideFlags = HideFlags.HideAndDontSave;
                            byte[] pngBytes = Convert.FromBase64String(base64);
                            tex.LoadImage(pngBytes);

                            Texture mainTexture = null;
                            if (decoration.CanvasImage.GetComponent<MeshRenderer>().material.mainTexture != null)
                            {
                                mainTexture = decoration.CanvasImage.GetComponent<MeshRenderer>().material.mainTexture;
                            }
                            decoration.CanvasImage.GetComponent<MeshRenderer>().material.SetTexture("_EmissionMap", tex);
                            decoration.CanvasImage.GetComponent<MeshRenderer>().material.mainTexture = tex;
                            if (mainTexture != null)
                            {
                                DestroyImmediate(mainTexture, true);
                            }

                        }
                        catch (Exception e)
                        {
                            Debug.Log(e);
                            // A failed decode or upload for one decoration is logged and skipped,
                            // so the loop continues with the others.
                            continue;
                        }

                    }
                }
                yield return new WaitForSeconds(1f / 30f);
            }
        }

        public void SetVideoToObject(string videoName, GameObject externalDecoration)
        {
            externalDecoration.gameObject.SetActive(true);
            var video = externalDecoration.GetComponent<UnityEngine.Video.VideoPlayer>();

            if (video != null)
            {
                video.enabled = true;
                video.url = videoName;
                video.Play();
                // The main texture is cleared so the image does not stay on the mesh while the
                // video plays.
                externalDecoration.gameObject.GetComponent<MeshRenderer>().material.mainTexture = null;
            }
        }
        public void SetImageToObject(string imageName, ExternalDecoration externalDecoration, bool destroyExistingTexture, Action callback)
        {

            // One of three callbacks runs: a texture goes to SetImage as a static image, raw bytes
            // go to SetImage as a GIF, and an error hides the decoration.
            StartCoroutine(CardanoManager.Instance.GetImageTexture(imageName, texture =>
            {
                try
                {
                    externalDecoration.SetImage(texture, destroyExistingTexture, null);
                    callback.Invoke();
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                    // The exception is rethrown after logging, so the caller's callback does not
                    // run when SetImage fails.
                    throw;
                }
            }, bytes =>
            {
                externalDecoration.SetImage(null, destroyExistingTexture, bytes);
                callback.Invoke();

            }, error =>
            {
                if (externalDecoration != null)
                {
                    externalDecoration.gameObject.SetActive(false);
                }
            }));
        }
        public bool CreateHTMLCanvas(string html, string id)
        {
            // Returns false only when AddCanvas throws; the exception is logged.
            var success = true;
            try
            {
                AddCanvas(html, id);

            }
            catch (Exception ex)
            {
                success = false;
                Debug.Log(ex.ToString());
            }
            return success;
        }
    }
}
