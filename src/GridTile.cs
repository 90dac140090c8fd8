/*
 * GridTile sets a tile's material alpha each physics step to show its state. Tiles in
 * Editing.SelectedTiles get 0.9, tiles hovered within the last 50 ms get 0.7, and all others get
 * 0.3. Selection wins over hover. The colour is written only when the alpha differs from the
 * target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class GridTile : MonoBehaviour
    {
        private DateTime _hoveredTime = DateTime.MinValue;
        public List<Decoration> Decorations = new List<Decoration>();
        private Material _material;

        public Editing Editing { get; set; }

        // Use this for initialization
        void Start()
        {
            _material = GetComponent<MeshRenderer>().material;
            Editing = Global.Instance.Editing;
        }

        void FixedUpdate()
        {
            // SelectedTiles is read from the Editing captured in Start, so Start must run before
            // this step.
            if (Editing.SelectedTiles.Contains(this))
            {
                if (_material.color.a != 0.9f)
                {
                    _material.color = new Color(_material.color.r, _material.color.g, _material.color.b, 0.9f);
                }
            }
            else if (_hoveredTime.AddMilliseconds(50) >= DateTime.Now)
            {
                // TileHovered must keep being called for the tile to stay at 0.7; 50 ms after the
                // last call it drops back to 0.3.
                if (_material.color.a != 0.7f)
                {
                    _material.color = new Color(_material.color.r, _material.color.g, _material.color.b, 0.7f);
                }
            }
            else
            {
                if (_material.color.a != 0.3f)
                {
                    _material.color = new Color(_material.color.r, _material.color.g, _material.color.b, 0.3f);
                }
            }

        }

        public void TileHovered()
        {
            // Records the hover time that FixedUpdate compares against.
            _hoveredTime = DateTime.Now;
        }
    }
}
