/*
 * A placeable scene decoration. On start, its highlight components are enabled only when it is the
 * current drag object or the shadow item. A mouse-down in edit mode on the active grid layer
 * selects it and records its original transform. The static LoadAsset fetches a decoration prefab
 * through Addressables and registers it. Setting Multiplier rescales the caustic textures on its
 * materials.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HighlightPlus;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace IxvoVo.Aquarium
{

    public class Decoration : MonoBehaviour
    {
        public float DragOffset = -20f;
        public string PrefabName
        {
            get
            {
                // Instances carry Unity's "(Clone)" suffix. The last 7 characters, the length of
                // that suffix, are cut off, so "Coral(Clone)" becomes "Coral", which matches the
                // prefab key.
                if (this.name.IndexOf("(Clone)") > 0)
                {
                    return this.name.Substring(0, this.name.Length - 7);
                }
                return this.name;
            }
        }

        public HighlightTrigger HighlightTrigger { get; set; }
        public HighlightEffect HighlightEffect { get; set; }

        public bool HasExternalNFT;
        public Vector3 OriginalPosition;
        public Vector3 OriginalScale;

        private float _multiplier = 1;
        public float Multiplier
        {
            get
            {
                return _multiplier;
            }
            set
            {
                _multiplier = value;
                // Every assignment, including one to the same value, reapplies the caustic tiling
                // at once.
                SetCaustics();
            }
        }

        public int Layer;

        // Start is called before the first frame update
        void Start()
        {
            StartProcess();
        }

        protected void StartProcess()
        {
            this.HighlightEffect = this.GetComponent<HighlightEffect>();
            this.HighlightTrigger = this.GetComponent<HighlightTrigger>();

            // Decorations that are neither being dragged nor serving as the shadow item get their
            // highlight components switched off.
            if (Global.Instance.Editing.DragObject != this && Global.Instance.Editing.ShadowItem != this.gameObject)
            {
                if (this.HighlightTrigger != null)
                {
                    this.HighlightTrigger.enabled = false;
                }
                if (this.HighlightEffect != null)
                {
                    this.HighlightEffect.enabled = false;
                }
            }
            else
            {
                if (this.HighlightTrigger != null)
                {
                    this.HighlightTrigger.enabled = true;
                }
                if (this.HighlightEffect != null)
                {
                    this.HighlightEffect.enabled = true;
                }
            }
        }

        void FixedUpdate()
        {

        }

        // Update is called once per frame
        void Update()
        {
        }

        private void OnMouseOver()
        {
        }

        private void OnMouseDown()
        {
            MouseDownProcess();
        }

        public bool MouseDownProcess()
        {
            bool mouseDownProcessed = false;
            // Only select items that can be interacted with
            if (Global.Instance.EditMode && this.HighlightTrigger != null && this.HighlightTrigger.CanInteract())
            {
                // Only decorations on the grid layer currently being edited can be picked up.
                // Others have their highlight turned off.
                if (Layer == Global.Instance.Editing.GridLayer)
                {
                    mouseDownProcessed = true;
                    this.HighlightEffect.enabled = true;
                    this.HighlightTrigger.enabled = true;
                    Global.Instance.Editing.DragObject = this;
                    Global.Instance.Editing.ActiveDecoration = this;
                    // The local position and scale are stored before dragging, so the move can be
                    // compared with or returned to these values.
                    this.OriginalPosition = this.transform.localPosition;
                    this.OriginalScale = this.transform.localScale;

                    // For ground items, the grid layer is moved to half a unit below the
                    // decoration, keeping the grid's x and z. Example: a decoration at y = 3 puts
                    // the grid at y = 2.5.
                    if (Layer == (int)EditLayers.Ground)
                    {
                        Vector3 origPosition = Global.Instance.Biome.Grids[Layer].Layer.transform.position;
                        Global.Instance.Biome.Grids[Layer].Layer.transform.position = new Vector3(origPosition.x, this.transform.position.y - 0.5f, origPosition.z);
                    }

                }
                else
                {
                    this.HighlightEffect.enabled = false;
                }
            }

            return mouseDownProcessed;
        }

        public void SetHighlightWidth(float width)
        {
            if (this.HighlightEffect != null)
            {
                this.HighlightEffect.outlineWidth = width;
                // After the width changes, ToggleSelection is called twice in a row.
                this.HighlightTrigger.ToggleSelection();
                this.HighlightTrigger.ToggleSelection();
            }
        }

        static public string GetFullAssetName(string decorationName) {
            // Addressables key is the full project path, e.g. "Coral" becomes
            // "Assets/Ixvovo/Prefabs/Coral.prefab".
            return "Assets/Ixvovo/Prefabs/" + decorationName + ".prefab";
        }

        static public IEnumerator LoadAsset(string name, int index, System.Action<int,GameObject> callback)
        {
            AsyncOperationHandle<GameObject> loading = Addressables.LoadAssetAsync<GameObject>(GetFullAssetName(name));
            // Addressables loads asynchronously, and the handle is polled every 0.05 seconds until
            // it reports done.
            while (!loading.IsDone)
            {
                yield return new WaitForSeconds(0.05f);
            }

            if (loading.Status == AsyncOperationStatus.Succeeded)
            {
                Decoration decoration = loading.Result.GetComponent<Decoration>();
                // The loaded prefab's Decoration is added to the editing list only if no entry
                // already has that prefab name.
                if(!Global.Instance.Editing.Decorations.Exists(d=>d.PrefabName == name))
                {
                    Global.Instance.Editing.Decorations.Add(decoration);
                }
                
                callback.Invoke(index, loading.Result);
            }
            else
            {
                Debug.Log("Unable to load " + name);
                // On failure, the callback never runs, and the item is taken off the load-progress
                // count so it no longer counts as pending.
                Global.Instance.CurrentBiomeSettings.DecreaseItemsToLoad();
            }
        }

        private void SetCaustics()
        {
            // A renderer on the object itself is preferred. Otherwise the first one found among
            // its children is used.
            MeshRenderer renderer = this.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                renderer = this.GetComponentInChildren<MeshRenderer>();
            }

            if (renderer != null)
            {
                // Reading renderer.materials gives this renderer its own material instances, so
                // tiling changes stay on this decoration.
                Material[] materials = renderer.materials;

                // Only slots 1 and 2 are checked for materials whose names start with "Caustics".
                // The base tiling of 0.7 is scaled by Multiplier; for example, 2 gives (1.4, 1.4,
                // 0, 0).
                if (materials.Length > 1 && materials[1].name.StartsWith("Caustics"))
                {
                    if(!Global.Instance.Biome.Caustics.Contains(materials[1]))
                    {
                        Global.Instance.Biome.Caustics.Add(materials[1]);
                    }
                    materials[1].SetVector("_Tiling", new Vector4(0.7f, 0.7f, 0, 0) * this.Multiplier);
                }
                if (materials.Length > 2 && materials[2].name.StartsWith("Caustics"))
                {
                    if(!Global.Instance.Biome.Caustics.Contains(materials[2]))
                    {
                        Global.Instance.Biome.Caustics.Add(materials[2]);
                    }
                    materials[2].SetVector("_Tiling", new Vector4(0.7f, 0.7f, 0, 0) * this.Multiplier);
                }
            }
        }
    }
}
