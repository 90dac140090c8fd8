/*
 * A savable record of one placed decoration. SetDecorationInstance copies the prefab name, local
 * position, local scale, world rotation components and layer from a live Decoration. For
 * decorations marked as holding an external NFT, it also copies the asset info. The live instance
 * reference is kept out of serialization.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    [Serializable]
    public class EditItem
    {
        /// <summary>
        /// Runtime link to the placed object. It is filled by SetDecorationInstance and excluded
        /// from serialization.
        /// </summary>
        [NonSerialized]
        public Decoration DecorationInstance;

        /// <summary>
        /// Position, Scale and Rotation are now part of the decoration - exposed here so they get saved
        /// </summary>
        [SerializeField]
        public Vector3 Position { get; set; }
        [SerializeField]
        public Vector3 Scale { get; set; }
        [SerializeField]
        public Vector4 Rotation { get; set; }
        [SerializeField]
        public string Decoration { get; set; }
        public string AssetInfo { get; set; }
        [SerializeField]
        public int? Layer { get; set; }
        [SerializeField]
        public float Multiplier { get; set; }

        public void SetDecorationInstance(Decoration instance, int layer)
        {
            this.DecorationInstance = instance;
            this.Decoration = DecorationInstance.PrefabName;
            this.Position = DecorationInstance.transform.localPosition;
            this.Scale = DecorationInstance.transform.localScale;
            // The rotation is taken from the world rotation quaternion's x, y, z and w, while
            // position and scale are local values.
            this.Rotation = new Vector4(DecorationInstance.transform.rotation.x, 
                DecorationInstance.transform.rotation.y, 
                DecorationInstance.transform.rotation.z,
                DecorationInstance.transform.rotation.w);
            if (instance.HasExternalNFT)
            {
                // The HasExternalNFT flag decides the cast, so it must only be set on
                // ExternalDecoration instances.
                this.AssetInfo = ((ExternalDecoration)instance).AssetInfo;
            }
            this.Layer = layer;
        }
    }
}
