/*
 * Grid fills GridTiles with a TilesPerX by TilesPerZ layout of thin tiles that cover a unit square
 * in local space. Each tile is a copy of TemplateTile placed at its cell's midpoint. Tiles are
 * generated only while GridTiles has no children, so repeat calls do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class Grid : MonoBehaviour
    {
        public GameObject Bounds;
        public GameObject Layer;
        public GameObject GridTiles;
        public GridTile TemplateTile;
        public int TilesPerX;
        public int TilesPerZ;
        public GameObject ShadowLayer;

        // Use this for initialization
        void Start()
        {


        }
        
        // Update is called once per frame
        void Update()
        {
        }

        public void GenerateGridTiles()
        {

            if (GridTiles.transform.childCount == 0)
            {
                float boundsx = Bounds.transform.localScale.x;
                float boundsz = Bounds.transform.localScale.x;
                // Each cell is a fraction of the unit square. With TilesPerX 4, tilex is 0.25 and
                // the x midpoints are -0.375, -0.125, 0.125 and 0.375.
                float tilex = 1f / TilesPerX;
                float tilez = 1f / TilesPerZ;
                for (int x = 0; x < TilesPerX; x++)
                {
                    float midpointX = -0.5f + (tilex / 2) + x * tilex;
                    for (int z = 0; z < TilesPerZ; z++)
                    {
                        float midpointZ = -0.5f + (tilez / 2) + z * tilez;
                        GridTile tile = Instantiate(TemplateTile, GridTiles.transform);
                        // Tiles are 0.001 thick and sit at local y -0.405.
                        tile.transform.localScale = new Vector3(tilex, 0.001f, tilez);
                        tile.transform.localPosition = new Vector3(midpointX, -0.405f, midpointZ);
                    }
                }
            }
        }
    }
}
