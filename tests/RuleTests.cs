/*
 * Unit tests for the plugin's pure rules: wrapping angles into one turn, wheel stepping for angles
 * and positions, fixed-axis quaternion turns, the release gate's frame counting, which stands are
 * supported, and each stand's turn axis and frame.
 */
using UnityEngine;
using Xunit;

namespace StandTurn.Tests
{
  public class RuleTests : WorldTest
  {
    [Fact]
    public void AngleMathWrapsIntoOneTurnAndStepsByTheWheelsSignOnly()
    {
      // -30 wraps to 330, 720 to 0, and NaN falls back to 0.
      Assert.Equal(330f, AngleMath.Normalize(-30f));
      Assert.Equal(0f, AngleMath.Normalize(720f));
      Assert.Equal(0f, AngleMath.Normalize(float.NaN));
      // A wheel of -120 counts as one step down, so 0 - 15 wraps to 345; a non-finite wheel adds
      // nothing and 370 only wraps to 10.
      Assert.Equal(345f, AngleMath.Scroll(0f, -120f, 15f));
      Assert.Equal(10f, AngleMath.Scroll(370f, float.PositiveInfinity, 15f));
    }

    [Fact]
    public void PositionScrollRoundsAndIgnoresBadInput()
    {
      // Three notches still move one step, 0.3 to 0.35, rounded to the step; a NaN current counts
      // as 0, and a negative step or NaN wheel leaves the value unchanged.
      Assert.Equal(0.35f, PositionMath.Scroll(0.3f, 3f, 0.05f));
      Assert.Equal(-0.05f, PositionMath.Scroll(float.NaN, -1f, 0.05f));
      Assert.Equal(0.1f, PositionMath.Scroll(0.1f, 1f, -0.05f));
      Assert.Equal(0.1f, PositionMath.Scroll(0.1f, float.NaN, 0.05f));
    }

    [Fact]
    public void FacingTurnsAboutFixedAxesAndMatchesEitherSign()
    {
      // TurnFixed multiplies each new turn on the left, about a world axis: axis 0 is right and
      // axis 1 is up, while Turn, which rotates about local axes, gives a different result.
      FacingRotation turned = FacingRotation.Identity.TurnFixed(0, 90f).TurnFixed(1, 90f);
      Quaternion expected = Quaternion.AngleAxis(90f, Vector3.up) * Quaternion.AngleAxis(90f, Vector3.right);
      Assert.True(turned.SameOrientation(new FacingRotation(expected.x, expected.y, expected.z, expected.w)));
      Assert.False(turned.SameOrientation(FacingRotation.Identity.Turn(0, 90f).Turn(1, 90f)));
      Assert.True(turned.SameOrientation(new FacingRotation(-turned.X, -turned.Y, -turned.Z, -turned.W)));
    }

    [Fact]
    public void ReleaseGateBlocksUntilNothingIsHeldAndOneFrameMore()
    {
      var gate = new InputReleaseGate();
      // A gate that was never finished never blocks.
      Assert.False(gate.Blocks(10));
      gate.Finish(10);
      gate.Poll(true, 11);
      // Held input seen at frame 11 keeps the gate blocking at any later frame.
      Assert.True(gate.Blocks(50));
      gate.Poll(false, 60);
      // The release is seen at frame 60; the gate still blocks at 61 and opens at 62.
      Assert.True(gate.Blocks(61));
      Assert.False(gate.Blocks(62));
    }

    [Fact]
    public void OnlyRemovableNonGuardianItemStandsAreSupported()
    {
      // A "(Clone)" suffix on a known stand name is accepted.
      Assert.True(GameAccess.Supported(World.Stand("itemstandh(Clone)", Vector3.zero, ItemStand.Orientation.HorizontalTopOnly)));
      Assert.False(GameAccess.Supported(World.Stand("itemstand_other", Vector3.zero, ItemStand.Orientation.WallAttached)));
      ItemStand guardian = World.Stand("itemstand", Vector3.zero, ItemStand.Orientation.WallAttached), fixedItem = World.Stand("itemstand", Vector3.zero, ItemStand.Orientation.WallAttached);
      guardian.m_guardianPower = new GameObject("power");
      fixedItem.m_canBeRemoved = false;
      Object.Destroy(world.Far.gameObject);
      // A guardian power, a fixed item or a destroyed stand each make the stand unsupported.
      Assert.False(GameAccess.Supported(guardian) || GameAccess.Supported(fixedItem) || GameAccess.Supported(world.Far));
    }

    [Fact]
    public void WallStandsTurnAboutTheirNormalAndFloorStandsAboutUp()
    {
      foreach (var (stand, axis, up) in new[] { (world.Wall, Vector3.forward, Vector3.up), (world.Floor, Vector3.up, Vector3.forward) })
      {
        // The turn axis is the stand's normal for wall stands and up for floor stands; the frame
        // maps local right onto that axis.
        Near(axis, GameAccess.Axis(stand, stand.m_attachOther));
        Quaternion frame = GameAccess.RotationFrame(stand, stand.m_attachOther);
        Near(axis, frame * Vector3.right);
        Near(up, frame * Vector3.up);
      }
    }
  }
}
