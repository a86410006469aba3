/*
 * Loads assets ahead of use and adds them to a shared list, which keeps them alive while unused
 * assets are unloaded.
 */
namespace RenPyParser.Assets
{
    using System.Collections;
    using System.Collections.Generic;

    public interface IAssetWarmer
    {
        IEnumerator Warm(List<UnityEngine.Object> warmedObjects);
    }
}
