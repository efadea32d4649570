/*
 * Checks camera movement. Level editor setup targets a fixed default position that the camera
 * eases back to over frames. Dragging in the editor moves the target beyond the scene bounds.
 * Centering at home keeps each room's UI floater anchored at its room's viewport point.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class CameraTests
{
    // The level editor start: it uses the camera's entry of Scene.NONE, whose bounds are a 2x2
    // square around the origin.
    static CameraControl LevelEditorCamera()
    {
        LevelEditorTests.EditorScene();
        return CameraControl.Instance;
    }

    [Fact]
    public void SetupForSceneTargetsTheScenesDefaultPositionAndTheCameraEasesThere()
    {
        CameraControl camera = LevelEditorCamera();

        Assert.Equal(new Vector3(2f, 20f, -3f), camera.CameraTargetPos);
        camera.transform.position += 10f * Vector3.up;
        World.Frames(1);
        // The camera was lifted to y 30; after one frame it has moved part of the way back toward
        // 20, but not all the way.
        Assert.InRange(camera.transform.position.y, 20.5f, 29.5f);
        World.Frames(120);
        // After 120 more frames it is within 0.02 of the target.
        Assert.InRange(camera.transform.position.y, 20f, 20.02f);
    }

    [Fact]
    public void DraggingInTheLevelEditorPansPastTheSceneBounds()
    {
        CameraControl camera = LevelEditorCamera();
        LevelEditorWorldInput input = Object.FindObjectOfType<LevelEditorWorldInput>();

        PointerEventData drag = new PointerEventData(null) { pointerId = 0, position = new Vector2(960f, 540f) };
        input.OnBeginDrag(drag);
        // A 400-pixel drag to the right moves the target left, past x −5, well outside the 2x2
        // bounds.
        drag.position = new Vector2(1360f, 540f);
        input.OnDrag(drag);

        Assert.True(camera.CameraTargetPos.x < -5f, "target x " + camera.CameraTargetPos.x);
    }

    [Fact]
    public void RoomFloatersFollowTheCameraAtHome()
    {
        World.Reset();
        LoadedGame.Load();
        CameraControl camera = CameraControl.Instance;
        Vector3 start = camera.transform.position;
        camera.CenterOnPos(new Vector3(5f, 0f, 5f), null, true);
        World.Frames(1);
        Assert.NotEqual(start, camera.transform.position);

        Room room = SceneController.Instance.PlayerShip.Rooms[0];
        // The floater's anchorMin must match the room center's viewport position to four decimals
        // once the frame has run.
        Vector3 expected = camera.Camera.WorldToViewportPoint(room.Center);
        Vector2 anchor = room.UiFloater.GetComponent<RectTransform>().anchorMin;
        Assert.Equal(expected.x, anchor.x, 4);
        Assert.Equal(expected.y, anchor.y, 4);
    }
}
