/*
 * Loads an NFT's media onto a scene decoration and fits the decoration to it. AssignAsset stores
 * the asset info, copies it into the matching edit item in edit mode, and asks
 * CardanoManager.ProcessDetails to call back GetNFTDetails. GetNFTDetails filters out assets with
 * no usable media and passes the rest to AssignImage. AssignImage starts
 * ImageManager.SetImageToObject and records the name, HTML canvas data and video hash.
 * ImageManager later calls SetImage with either a texture or GIF bytes. SetImage reshapes the
 * object to the media's aspect ratio, then drives the GIF player, the material texture, the video
 * player and the HTML canvas registration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class ExternalDecoration : Decoration
    {
        public string assetname { get; set; }
        /// <summary>
        /// "id" followed by assetname with every non-alphanumeric character removed, so "Koi #7"
        /// gives "idKoi7". It is the id passed to CreateHTMLCanvas and polled by
        /// ImageManager.GetCanvasImage, so assetname must be set before it is read.
        /// </summary>
        public string safename { get { return "id" + Regex.Replace(assetname, "[^a-zA-Z0-9]", string.Empty); } }
        /// <summary>
        /// When set, only media with an exact 1:1 aspect ratio is shown, assets with a video are
        /// rejected, and no rescaling is done.
        /// </summary>
        public bool RequireSquare;
        /// <summary>
        /// Maximum texture height in pixels; a value of 1024 also lowers the minimum aspect clamp
        /// in SetImage from 0.65 to 0.2.
        /// </summary>
        public int TargetSize;
        public string AssetInfo;
        public string EncodedCanvas;
        public string VideoHash;

        public bool IsOuterDome;
        /// <summary>
        /// Mesh object whose texture ImageManager repaints from the HTML canvas; it is null when
        /// the canvas could not be created.
        /// </summary>
        public GameObject CanvasImage;
        // Use this for initialization
        private void Start()
        {
            StartProcess();
            HasExternalNFT = true;
        }

        private void OnMouseOver()
        {
        }

        private void OnMouseDown()
        {
            MouseDownProcess();
        }

        public void AssignAsset(string assetinfo)
        {
            this.AssetInfo = assetinfo;
            // The edit item is looked up so that, in edit mode, the saved layout carries the new
            // asset info.
            EditItem editItem = Global.Instance.Editing.EditItems.Find(ei => ei.DecorationInstance == this);
            if (Global.Instance.EditMode && editItem != null)
            {
                editItem.AssetInfo = assetinfo;
            }
            Global.Instance.CardanoManager.ProcessDetails(assetinfo, GetNFTDetails);
        }

        /// <summary>
        /// Re-requests details for the stored AssetInfo; it does nothing when AssetInfo is blank.
        /// </summary>
        public void AssignAsset()
        {
            if (!string.IsNullOrWhiteSpace(AssetInfo))
            {
                Global.Instance.CardanoManager.ProcessDetails(AssetInfo, GetNFTDetails);
            }
        }

        public void GetNFTDetails(string ipfshash, string name, JToken onchainmetadata, string encodeddata, string videohash)
        {
            // Accepts the asset when it has any media (image hash, video or encoded canvas),
            // unless RequireSquare is set and a video is present. For example, an asset with only
            // a video passes when RequireSquare is false and is rejected when it is true.
            if ((ipfshash != null || (!string.IsNullOrWhiteSpace(videohash)) || (!string.IsNullOrWhiteSpace(encodeddata))) && (!RequireSquare || (RequireSquare && string.IsNullOrWhiteSpace(videohash))))
            {
                AssignImage(ImageManager.IMAGEHOSTPREFIX + ipfshash, name, encodeddata, videohash);
            }
            else
            {
                Debug.Log("asset " + name + " no media found or duplicate.");
            }
        }

        public void AssignImage(string ipfshash, string name, string encodedData, string videohash)
        {
            gameObject.SetActive(true);
            // Existing textures are destroyed on swap only when there is no encoded canvas data;
            // the callback does nothing.
            ImageManager.Instance.SetImageToObject(ipfshash, this, string.IsNullOrEmpty(encodedData), () =>
            {
                return;
            });

            this.assetname = name;
            this.EncodedCanvas = encodedData;
            this.VideoHash = videohash;
        }
        public void SetImage(Texture2D texture, bool destroyExistingTexture, byte[] gifbytes)
        {
            float ratio;

            if (gifbytes != null)
            {
                ProGifDecoder.GifInfo info = PGif.GetGifInfo(gifbytes);
                // For GIFs the ratio comes from the header dimensions, because no texture is
                // supplied.
                ratio = (float)info.m_Height / info.m_Width;
            }
            else
            {
                ratio = (float)texture.height / texture.width;
            }

            if (!RequireSquare)
            {
                // Clamps the height/width ratio; 2.0 becomes 1.35, and 0.1 becomes 0.65 (or 0.2
                // when TargetSize is 1024).
                ratio = Math.Max(Math.Min(ratio, 1.35f), TargetSize == 1024 ? 0.2f : 0.65f);
                // Divides out both this object's and the parent's current y/x scale ratios, so the
                // world-space aspect ends up equal to ratio. Example: parent scale (2,1), own
                // scale (1,1), ratio 1.35 gives ratioY 2.7, new y scale 2.7, and world aspect 2.7
                // × 0.5 = 1.35.
                var xyparent = this.gameObject.transform.parent.localScale.y / this.gameObject.transform.parent.localScale.x;
                var xyscale = this.gameObject.transform.localScale.y / this.gameObject.transform.localScale.x;
                var ratioY = (ratio / xyscale) / xyparent;
                var newYScale = ratioY * gameObject.transform.localScale.y;
                this.gameObject.transform.localScale = new Vector3(this.gameObject.transform.localScale.x, newYScale, this.gameObject.transform.localScale.z);
                EditItem editItem = Global.Instance.Editing.EditItems.Find(ei => ei.DecorationInstance == this);
                if (Global.Instance.EditMode && editItem != null)
                {
                    // Keeps the edit item's stored scale in step with the resized object.
                    editItem.Scale = gameObject.transform.localScale;
                }
            }
            // Square decorations accept only an exact, unclamped ratio of 1; anything else hides
            // the object.
            if (RequireSquare && ratio != 1f)
            {
                this.gameObject.SetActive(false);
            }
            else
            {
                this.gameObject.SetActive(true);

                if (gifbytes != null)
                {
                    var PGif = GetComponentInChildren<ProGifPlayerRenderer>();
                    if (PGif != null)
                    {
                        PGif.enabled = true;
                        PGif.SetBytes(gifbytes, false);
                        PGif.PlayWithLoadedBytes(false);
                    }
                }
                else
                {
                    var PGif = GetComponentInChildren<ProGifPlayerRenderer>();
                    if (PGif != null)
                    {
                        // The GIF player is stopped and disabled so it cannot overwrite the static
                        // texture.
                        PGif.StopAllCoroutines();
                        PGif.Stop();
                        PGif.enabled = false;
                    }
                    // Downscales in place to TargetSize height. For example, 3000×2000 with
                    // TargetSize 1024 gives a multiplier of 0.512 and a result of 1536×1024.
                    if (texture.height > TargetSize)
                    {
                        float ratioMultiplier = (float)Math.Round(TargetSize / (decimal)texture.height, 3);
                        TextureScaler.scale(texture, Convert.ToInt32(texture.width * ratioMultiplier), Convert.ToInt32(texture.height * ratioMultiplier));
                    }
                    Texture mainTexture = null;
                    // The previous texture is captured before the swap so it can be destroyed
                    // afterwards.
                    if (this.gameObject.GetComponentInChildren<MeshRenderer>().material.mainTexture != null)
                    {
                        mainTexture = this.gameObject.GetComponentInChildren<MeshRenderer>().material.mainTexture;
                    }
                    // Sets the image as both the emission map and the main texture.
                    this.gameObject.GetComponentInChildren<MeshRenderer>().material.SetTexture("_EmissionMap", texture);
                    this.gameObject.GetComponentInChildren<MeshRenderer>().material.mainTexture = texture;
                    if (destroyExistingTexture && mainTexture != null)
                    {
                        DestroyImmediate(mainTexture, true);
                    }


                    var vp = GetComponentInChildren<UnityEngine.Video.VideoPlayer>();

                    if (vp != null)
                    {
                        if (!string.IsNullOrWhiteSpace(VideoHash))
                        {
                            // The video plays on the mesh object; SetVideoToObject also clears
                            // that material's main texture.
                            ImageManager.Instance.SetVideoToObject(ImageManager.IMAGEHOSTPREFIX + VideoHash, this.gameObject.GetComponentInChildren<MeshRenderer>().gameObject);
                            vp.enabled = true;
                        }
                        else
                        {
                            vp.Stop();
                            vp.enabled = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(EncodedCanvas))
                    {
                        // On success the decoration is added to the list ImageManager polls, and
                        // CanvasImage marks which mesh receives the canvas frames. On failure it
                        // is removed and CanvasImage cleared, so polling stops.
                        if (ImageManager.Instance.CreateHTMLCanvas(EncodedCanvas, safename))
                        {
                            Debug.Log("asset " + assetname);
                            Debug.Log("safe " + safename);
                            ImageManager.Instance.CanvasDecorations.Add(this);
                            CanvasImage = this.gameObject.GetComponentInChildren<MeshRenderer>().gameObject;
                        }
                        else
                        {
                            if (ImageManager.Instance.CanvasDecorations.Contains(this))
                            {
                                ImageManager.Instance.CanvasDecorations.Remove(this);
                            }
                            CanvasImage = null;
                        }
                    }
                }
            }
        }
    }
}
