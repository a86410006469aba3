/*
 * Parses one scene line into a layer and an image, with the layer defaulting to "bg", and builds
 * the asset lookup name from them, adding the layer only when the line named one.
 */
using System;

namespace RenpyParser {
    /// a scene change with an optional layer and an image
    /// syntax: scene [layer] image
    [Serializable]
    public class Scene : IScriptLine {

        public bool HasLayer;

        public string Layer;
        
        public string Image;
        
        public Scene(string sceneData) { // ctor
            Parse(sceneData);
        } // ctor
        
        /// text form of the scene line
        public string ToString() {
            return "SCENE " + Layer + " " + Image;
        } // ToString()


        public string AssetName
        {
            get
            {
                // Without a written layer the name is the image alone, so "scene black" gives
                // "black" even though Layer holds "bg".
                if (!HasLayer)
                {
                    return Image; 
                }
                else
                {
                    return Layer + " " + Image;
                }
            }
        }

        /// splits the scene line into its layer and image
        private void Parse(string sceneData) {
            // remove the "scene " substring, then split on spaces
            var criteria = sceneData.Replace("scene ", "").Split(' ');

            // Example: "scene bg room" splits to ["bg","room"], giving Layer "bg" and Image
            // "room"; any words past the second are ignored.
            if (criteria.Length > 1)
            {
                HasLayer = true;
                Layer = criteria[0];
                Image = criteria[1].Trim();
            }
            else
            {
                HasLayer = false;
                Layer = "bg";
                // Trimming removes a trailing newline or tab from a lone image
                // name.
                Image = criteria[0].Trim();
            }

        } // Parse()
    } // Scene
} // namespace
