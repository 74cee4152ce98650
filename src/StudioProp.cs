using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// A named prop: the GameObject plus its renderer bounds
    /// (see <see cref="Studio.GetRendererBounds"/>).
    /// </summary>
    public class StudioProp
    {
        public string Name;
        public GameObject Root;

        /// <summary>
        /// Passes Root straight through, even when it is null. Behaviour with a null Root depends
        /// on Studio.GetRendererBounds.
        /// </summary>
        public Bounds GetBounds() => Studio.GetRendererBounds(Root);

        public void SetActive(bool active)
        {
            // A prop without a Root is ignored instead of throwing.
            if (Root != null) Root.SetActive(active);
        }
    }
}
