using UnityEngine.UI;

public class RayCastTarget : Graphic
{
    public override void SetMaterialDirty() { return; }
    public override void SetVerticesDirty() { return; }

    //This is just a Raycast Target in case effects need to happen when the user clicks, but not on other UI Elements
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        return;
    }
}
