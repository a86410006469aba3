/*
 * Component holding tile counts and a list of tile GameObjects that it can destroy together.
 * ActiveImage.Release clears the tiles and sets both counts to zero when an image returns to the
 * pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.Images
{
    public class TiledImage : MonoBehaviour
    {
        public int XTile;
        public int YTile;
        private List<GameObject> m_Tiles = new List<GameObject>();

        public void AddTile(GameObject tile)
        {
            m_Tiles.Add(tile);
        }

        public void ClearTiles()
        {
            foreach (var tile in m_Tiles)
            {
                if (tile != null)
                {
                    Destroy(tile);                    
                }
            }
            
            m_Tiles.Clear();
        }
    }
}
