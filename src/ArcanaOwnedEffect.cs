/*
 * Removes its GameObject once the point recorded at Awake no longer matches Plugin.Point, or once
 * combat ends.
 */
namespace CyroTix
{
    /// <summary>
    /// These visual effects belong to one point. They must not survive into the next point or outside combat.
    /// </summary>
    public sealed class ArcanaOwnedEffect : UnityEngine.MonoBehaviour
    {
        private int point;
        private void Awake() => point = Plugin.Point;
        private void Update()
        {
            // Checked each frame while the component is enabled.
            if (point != Plugin.Point || !Combat.Active) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
