using UnityEngine;

namespace StandTurn
{
  /// <summary>
  /// Shows the stand's visual item in the stored pose, or in the preview values while an edit runs.
  /// </summary>
  internal sealed class StandVisual : MonoBehaviour
  {
    internal float? PreviewAngle;
    internal FacingRotation? PreviewFacing, PreviewRotation;
    internal Vector3? PreviewOffset;
    private ItemStand stand;
    private GameObject captured;
    private Vector3 position;
    private Quaternion rotation;

    private void Awake() { stand = GetComponent<ItemStand>(); Refresh(); }

    /// <summary>
    /// The vanilla local pose is recorded once per visual item, before any turn is applied to it.
    /// </summary>
    internal void Capture()
    {
      GameObject visual = GameAccess.Visual(stand);
      if (!visual || visual == captured) return;
      captured = visual;
      position = visual.transform.localPosition;
      rotation = visual.transform.localRotation;
    }

    internal void Refresh()
    {
      Capture();
      if (!captured) return;
      GameAccess.Apply(captured.transform, position, rotation, stand, PreviewAngle ?? GameAccess.ReadAngle(stand), PreviewFacing ?? GameAccess.ReadFacing(stand),
        PreviewRotation ?? GameAccess.ReadRotation(stand), PreviewOffset ?? GameAccess.ReadOffset(stand));
    }

    internal Vector3 DisplayAngles(float angle, FacingRotation facing, FacingRotation standRotation) { return GameAccess.DisplayAngles(stand, captured.transform.parent, rotation, angle, facing, standRotation); }
  }
}
