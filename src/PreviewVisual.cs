using System;
using UnityEngine;

namespace StandTurn
{
  /// <summary>
  /// A copy of the item's attach model, placed where and as the stand would place it, shown before
  /// anything is attached.
  /// </summary>
  internal sealed class PreviewVisual : IDisposable
  {
    private readonly ItemStand stand;
    private readonly GameObject model;
    private readonly Vector3 position;
    private readonly Quaternion rotation;

    internal PreviewVisual(ItemStand stand, ItemDrop.ItemData item, int orientation)
    {
      this.stand = stand;
      model = UnityEngine.Object.Instantiate(item.m_dropPrefab.transform.Find("attach").gameObject, stand.m_attachOther);
      // The stand turns its visual item a quarter turn about the attach point's forward axis per
      // orientation step.
      model.transform.localRotation = Quaternion.Euler(0f, 0f, 90f * orientation) * model.transform.localRotation;
      GameAccess.SetupEquipment(model, item.m_variant);
      position = model.transform.localPosition;
      rotation = model.transform.localRotation;
    }

    internal void SetPose(float angle, FacingRotation facing, FacingRotation standRotation, Vector3 offset) { GameAccess.Apply(model.transform, position, rotation, stand, angle, facing, standRotation, offset); }
    internal Vector3 DisplayAngles(float angle, FacingRotation facing, FacingRotation standRotation) { return GameAccess.DisplayAngles(stand, model.transform.parent, rotation, angle, facing, standRotation); }
    public void Dispose() { UnityEngine.Object.Destroy(model); }
  }
}
