using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class CameraTests
{
    // The level editor start with the camera's scene entry as the Inspector sets it; the level
    // editor uses the entry of Scene.NONE. Its bounds are a 2x2 square around the origin.
    static CameraControl LevelEditorCamera()
    {
        World.Reset();
        CameraControl camera = World.Common().GetComponentInChildren<CameraControl>();
        camera.releasedSpeed = 5f;
        Rect bounds = new Rect(-1f, -1f, 2f, 2f);
        camera.sceneParameters.scenes = new[] { Scene.NONE };
        camera.sceneParameters.sceneParameters = new[]
        {
            new CameraControl.SceneParameters
            {
                shipTypes = new[] { ShipType.ANNIHILATOR }, defaultPositions = new[] { new Vector3(2f, 20f, -3f) },
                minMaxZoom = new Vector2(10f, 40f), rotation = new Vector3(90f, 0f, 0f),
                lowerBoundaries = bounds, upperBoundaries = bounds
            }
        };
        World.RunUntil(() => SceneController.Instance.Loaded);
        return camera;
    }

    [Fact]
    public void SetupForSceneTargetsTheScenesDefaultPositionAndTheCameraEasesThere()
    {
        CameraControl camera = LevelEditorCamera();

        Assert.Equal(new Vector3(2f, 20f, -3f), camera.CameraTargetPos);
        World.Frames(1);
        Assert.InRange(camera.transform.position.y, 20.5f, 20.95f);
        World.Frames(120);
        Assert.InRange(camera.transform.position.y, 20f, 20.02f);
    }

    [Fact]
    public void DraggingInTheLevelEditorPansPastTheSceneBounds()
    {
        CameraControl camera = LevelEditorCamera();
        CameraOnlyWorldInput input = new GameObject("WorldInput").AddComponent<CameraOnlyWorldInput>();
        World.Frames(1);

        PointerEventData drag = new PointerEventData(null) { pointerId = 0, position = new Vector2(960f, 540f) };
        input.OnBeginDrag(drag);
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
        Vector3 expected = camera.Camera.WorldToViewportPoint(room.Center);
        Vector2 anchor = room.UiFloater.GetComponent<RectTransform>().anchorMin;
        Assert.Equal(expected.x, anchor.x, 4);
        Assert.Equal(expected.y, anchor.y, 4);
    }
}
