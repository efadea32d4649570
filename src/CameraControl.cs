/*
 * Moves a single camera rig through touch gestures and per-scene setup, and keeps world-anchored
 * UI floaters following it. The gesture handlers only write a target position, clamped to
 * per-scene height and area limits, and Update eases the transform toward that target every frame.
 * SetupForScene also places the rig directly. A drag pans by keeping the grabbed world point under
 * the finger, pointers 0 and 1 together pinch-zoom along the ray through their midpoint, and a
 * release adds a flick. Start must run before the gesture handlers, because it creates the touch
 * dictionary and finds the child camera. Shakes tween the child camera's local position, which is
 * separate from the rig's movement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class CameraControl : MonoBehaviour
{
    /// <summary>
    /// Lerp rate per second while any pointer is down; releasedSpeed is the rate used once every
    /// pointer is lifted.
    /// </summary>
    public float draggingSpeed;

    public GameObject[] fightSceneBackgroundPrefabs;

    public float releasedSpeed;

    public SceneParametersHolder sceneParameters;

    public Shakes shakeParameters;

    /// <summary>
    /// Multiplier on the last frame's screen-space drag delta, added to the release point so that a
    /// flick carries past where the finger left the screen.
    /// </summary>
    public float throwFactor;
    /// <summary>
    /// Rig travel along the zoom axis per world unit of change in the distance between the two
    /// fingers.
    /// </summary>
    public float zoomSpeed;

    /// <summary>
    /// Screen position of each pointer in a drag, keyed by pointer id; a non-empty dictionary
    /// selects the faster dragging lerp rate.
    /// </summary>
    private Dictionary<int, Vector2> activeTouchPos;

    /// <summary>
    /// Rig position and the world point under the pointer when the current gesture began; pans are
    /// computed from these values, not from the previous frame.
    /// </summary>
    private Vector3 cameraPosOnGestureStart;
    private Vector3 cameraTargetPos;
    private Transform cameraTransform;
    public GameObject currentBackground;

    /// <summary>
    /// Horizontal clamp area for the current height, interpolated between lowerBoundaries (closest
    /// zoom) and upperBoundaries (farthest zoom); Rect x maps to world X and Rect y maps to world
    /// Z.
    /// </summary>
    private Rect currentBoundaries;

    /// <summary>
    /// Horizontal plane that screen points are projected onto; SetupForScene moves it to the
    /// scene's drag plane position.
    /// </summary>
    private Plane dragPlane;

    private bool isZooming;

    private Vector2 lastDragDelta;

    private Rect lowerBoundaries;

    /// <summary>
    /// Set when a pinch ends while a finger is still down; drags are ignored until every pointer is
    /// released, so the remaining finger does not start a pan.
    /// </summary>
    private bool postZoom;

    /// <summary>
    /// Scene from the last SetupForScene call; leaving the star map saves cameraTargetPos into
    /// previousStarmapPos, so returning to the star map restores that view.
    /// </summary>
    private Scene? previousScene;

    private Vector3? previousStarmapPos;

    private Rect upperBoundaries;

    private float worldDistanceOnZoomStart;

    private Vector3 worldPointOnGestureStart;
    /// <summary>
    /// Direction of the ray through the two fingers' midpoint at pinch start; the pinch moves the
    /// rig along this direction.
    /// </summary>
    private Vector3 zoomAxis;

    /// <summary>
    /// Lowest allowed rig height, which is the most zoomed in; zoomFarthest is the highest. Both
    /// come from the scene's minMaxZoom.
    /// </summary>
    [HideInInspector]
    public float zoomClosest;

    [HideInInspector]
    public float zoomFarthest;

    public GameObject[] fightBackgrounds;
    public GameObject background;

    public static CameraControl Instance { get; private set; }

    public Vector3 CameraTargetPos
    {
        get { return cameraTargetPos; }
        set { cameraTargetPos = value; }
    }

    public Camera Camera { get; private set; }
    public Camera CameraModelOverlay { get; private set; }
    public Camera CameraTopOverlayUi { get; private set; }

    public ParticleSystem MotionEffect { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        Camera = GetComponentInChildren<Camera>();
        cameraTransform = transform;
        cameraTargetPos = cameraTransform.position;
        dragPlane = new Plane(Vector3.up, Vector3.zero);
        activeTouchPos = new Dictionary<int, Vector2>();
        currentBoundaries = new Rect();

        SetTargetPosWithinBoundaries();

        // Uses the first particle system under the "Motion Effect" child, inactive ones included,
        // and starts it hidden.
        MotionEffect = transform.Find("Motion Effect").GetComponentsInChildren<ParticleSystem>(true)[0];
        MotionEffect.gameObject.SetActive(false);

        CameraModelOverlay = GameObject.Find("OverlayCameraModels").GetComponentInChildren<Camera>();
        CameraTopOverlayUi = GameObject.Find("CameraTopOverlayUI").GetComponentInChildren<Camera>();
    }

    public void SetupForScene(Scene scene)
    {
        // Saves the star map view before switching away, so coming back uses it instead of the
        // default position.
        if (previousScene.HasValue && previousScene.Value == Scene.STARMAP)
        {
            previousStarmapPos = cameraTargetPos;
        }

        for (int s = 0; s < sceneParameters.scenes.Length; s++)
        {
            // The first matching entry wins; the level editor also accepts an entry tagged NONE.
            if (sceneParameters.scenes[s] == scene || (scene == Scene.LEVELEDITOR && sceneParameters.scenes[s] == Scene.NONE))
            {
                SceneParameters p = sceneParameters.sceneParameters[s];

                // The star map always uses the first default position; other scenes use the
                // position at the same index as the matching ship type in shipTypes.
                if (scene == Scene.STARMAP)
                {
                    cameraTargetPos = p.defaultPositions[0];
                }
                else
                {
                    // Scout frames the enemy ship, the level editor uses a fixed ANNIHILATOR
                    // entry, and every other scene frames the player's ship.
                    ShipType type;

                    if (scene == Scene.SCOUT)
                    {
                        type = SceneController.Instance.EnemyShip.ShipController.ShipType;
                    }
                    else if (scene == Scene.LEVELEDITOR)
                    {
                        type = ShipType.ANNIHILATOR;
                    }
                    else
                    {
                        type = SceneController.Instance.PlayerShip.ShipController.ShipType;
                    }

                    // If no ship type matches, cameraTargetPos keeps its previous value.
                    for (int st = 0; st < p.shipTypes.Length; st++)
                    {
                        if (p.shipTypes[st] == type)
                        {
                            cameraTargetPos = p.defaultPositions[st];
                            break;
                        }
                    }
                }

                // Places the rig one unit above the target, so Update eases it down into place.
                cameraTransform.position = cameraTargetPos + Vector3.up;

                lowerBoundaries = p.lowerBoundaries;
                upperBoundaries = p.upperBoundaries;

                zoomClosest = p.minMaxZoom.x;
                zoomFarthest = p.minMaxZoom.y;

                transform.rotation = Quaternion.Euler(p.rotation);

                dragPlane = new Plane(Vector3.up, p.dragPlanePosition);

                break;
            }
        }

        // Replaces the scene default with the saved star map view; calling Update here applies one
        // easing step and refreshes the floaters in this frame.
        if (scene == Scene.STARMAP && previousStarmapPos.HasValue)
        {
            cameraTargetPos = previousStarmapPos.Value;
            transform.position = cameraTargetPos + Vector3.up;
            Update();
        }

        if (scene == Scene.FIGHT || scene == Scene.SCOUT)
        {
            background.SetActive(false);

            // Random.Range with int arguments excludes the upper bound, so any index of
            // fightBackgrounds can be picked.
            fightBackgrounds[UnityEngine.Random.Range(0, fightBackgrounds.Length)].SetActive(true);
        }
        else
        {
            background.SetActive(true);

            foreach (GameObject b in fightBackgrounds)
            {
                b.SetActive(false);
            }
        }

        previousScene = scene;

    }

    private void Update()
    {
        Vector3 oldPosition = cameraTransform.position;

        float lerpTime;

        // Dividing Time.deltaTime by Time.timeScale gives real elapsed time, so the easing speed
        // does not follow slow motion. Example: deltaTime 0.008 at timeScale 0.5 gives 0.016, and
        // with draggingSpeed 10 each frame covers 16% of the remaining distance.
        if (activeTouchPos != null && activeTouchPos.Count > 0) lerpTime = Time.deltaTime * draggingSpeed / Time.timeScale;
        else lerpTime = Time.deltaTime * releasedSpeed / Time.timeScale;

        Vector3 newPosition;

        newPosition = Vector3.Lerp(cameraTransform.position, cameraTargetPos, lerpTime);

        if (SceneController.Instance.CurrentScene == Scene.SCOUT || SceneController.Instance.CurrentScene == Scene.FIGHT)
        {
            // The stats bubble is repositioned in scout and fight before the early return below,
            // so this runs even when the rig does not move.
            if (StatsBubble.Instance != null) StatsBubble.Instance.UpdatePosition();
        }

        // A move shorter than 0.001 units counts as standing still, and all floater updates below
        // are skipped.
        if (Vector3.Distance(oldPosition, newPosition) < 0.001f) return;
        
        cameraTransform.position = newPosition;

        // After a move, the world-anchored floaters of the current scene are re-projected: ship
        // rooms, star map locations and fog, expedition stages and treasures, and alliance war
        // locations.
        if (SceneController.Instance.Loaded)
        {
            if (SceneController.Instance.CurrentScene == Scene.BUILD || SceneController.Instance.CurrentScene == Scene.FIGHT)
            {
                if (SceneController.Instance.PlayerShip.RoomContainer != null)
                {
                    Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
                    for (int i = 0; i < rooms.Length; i++)
                    {
                        rooms[i].UpdateFloaterPosition();
                    }
                }
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.FIGHT)
        {
            if (SceneController.Instance.EnemyShip.RoomContainer != null)
            {
                Room[] rooms = SceneController.Instance.EnemyShip.Rooms;
                for (int i = 0; i < rooms.Length; i++)
                {
                    rooms[i].UpdateFloaterPosition();
                }
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.STARMAP)
        {
            if (StarmapUi.Instance != null)
            {
                if (StarmapUi.Instance.Locations != null)
                {
                    for (int i = 0; i < StarmapUi.Instance.Locations.Length; i++)
                    {
                        StarmapUi.Instance.Locations[i].UpdateFloaterPosition();
                    }
                }

                if (Fog.Instance != null && Fog.Instance.Regions != null)
                {
                    for (int i = 0; i < Fog.Instance.Regions.Length; i++)
                    {
                        Fog.Instance.Regions[i].UpdateFloaterPosition();
                    }
                }
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.EXPEDITION)
        {
            if (ExpeditionController.Instance != null)
            {
                if (ExpeditionController.Instance.stageLocations != null)
                {
                    for (int i = 0; i < ExpeditionController.Instance.stageLocations.Count; i++)
                    {
                        ExpeditionController.Instance.stageLocations[i].UpdateFloaterPosition();
                    }
                }
                if (ExpeditionController.Instance.stageTreasures != null)
                {
                    for (int i = 0; i < ExpeditionController.Instance.stageTreasures.Count; i++)
                    {
                        ExpeditionController.Instance.stageTreasures[i].UpdateFloaterPosition();
                    }
                }
                ExpeditionUi.Instance.UpdateCurrentIndicatorPosition();
                ExpeditionUi.Instance.UpdatePathPositions();
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.ALLIANCEWAR)
        {
            if (AllianceWarContoller.Instance != null)
            {
                if (AllianceWarContoller.Instance.Locations != null)
                {
                    for (int i = 0; i < AllianceWarContoller.Instance.Locations.Count; i++)
                    {
                        AllianceWarContoller.Instance.Locations[i].UpdateFloaterPosition();
                    }
                }
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.STARMAP)
        {
            if (ExploreFloater.Instance != null)
            {
                ExploreFloater.Instance.SetPosition();
            }
        }

        if (SceneController.Instance.CurrentScene == Scene.STARMAP || SceneController.Instance.CurrentScene == Scene.EXPEDITION || SceneController.Instance.CurrentScene == Scene.ALLIANCEWAR)
        {
            if (AttackFloater.Instance != null)
            {
                AttackFloater.Instance.SetPosition();
            }
        }

        if (CommonUi.Instance != null)
        {
            // Re-sorts the floaters after their positions have changed.
            CommonUi.Instance.SortFloaters();
        }

    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Each new pointer resets the gesture start, so a second finger restarts pan measurement
        // from the current rig position.
        cameraPosOnGestureStart = cameraTransform.position;
        if (activeTouchPos.ContainsKey(eventData.pointerId))
            activeTouchPos[eventData.pointerId] = eventData.position;
        else
            activeTouchPos.Add(eventData.pointerId, eventData.position);

        // A pinch starts only when pointers 0 and 1 are both down. At this point
        // worldPointOnGestureStart still holds the first finger's start point, so the starting
        // spread is measured between the two fingers in world space.
        if (!isZooming && activeTouchPos.Count > 1 && activeTouchPos.ContainsKey(0) && activeTouchPos.ContainsKey(1))
        {
            Vector3 oldPoint = worldPointOnGestureStart;
            Vector3 newPoint = ScreenToWorldPoint(eventData.position);

            worldDistanceOnZoomStart = Vector3.Distance(oldPoint, newPoint);
            isZooming = true;

            Vector2 middle = (activeTouchPos[0] + activeTouchPos[1]) / 2.0f;
            zoomAxis = Camera.ScreenPointToRay(middle).direction;

        }

        // Set after the zoom check, so it ends up as the newest pointer's start point.
        worldPointOnGestureStart = ScreenToWorldPoint(eventData.position);
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Ignores pointers that never began a drag here.
        if (!activeTouchPos.ContainsKey(eventData.pointerId)) return;

        activeTouchPos[eventData.pointerId] = eventData.position;

        // After a pinch, touch positions are still tracked but the rig does not move.
        if (postZoom) return;

        Vector3 targetPos;

        if (!isZooming)
        {
            // Temporarily puts the rig back where it was when the gesture began, so the finger
            // maps to world space as it did then, and afterwards restores the rig.
            Vector3 realCamPos = cameraTransform.position;
            cameraTransform.position = cameraPosOnGestureStart;

            Vector3 worldPoint = ScreenToWorldPoint(eventData.position);

            cameraTransform.position = realCamPos;

            Vector3 gestureDelta = worldPoint - worldPointOnGestureStart;

            // Subtracting the delta keeps the grabbed point under the finger: dragging the world 3
            // units east moves the rig 3 units west.
            targetPos = cameraPosOnGestureStart - gestureDelta;

            lastDragDelta = eventData.delta;
        }
        else
        {
            Vector3 realCamPos = cameraTransform.position;
            cameraTransform.position = cameraPosOnGestureStart;

            Vector3 worldPoint0 = ScreenToWorldPoint(activeTouchPos[0]);
            Vector3 worldPoint1 = ScreenToWorldPoint(activeTouchPos[1]);

            cameraTransform.position = realCamPos;

            float dist = Vector3.Distance(worldPoint0, worldPoint1);

            // Example: the fingers start 10 world units apart and are now 12 apart, so distDelta
            // is 2; with zoomSpeed 0.5 the rig moves 1 unit along zoomAxis from its gesture-start
            // position. Spreading the fingers moves the rig into the scene, and pinching them
            // together moves it back.
            float distDelta = dist - worldDistanceOnZoomStart;

            targetPos = cameraPosOnGestureStart + zoomAxis.normalized * distDelta * zoomSpeed;
        }

        SetTargetPosIfValid(targetPos);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // A pan release pushes the end point further by the last delta times throwFactor. Example:
        // a last delta of (10, 0) pixels with throwFactor 5 moves the end point 50 pixels further
        // right, so the rig keeps drifting after release.
        if (!isZooming && !postZoom)
        {
            Vector3 realCamPos = cameraTransform.position;
            cameraTransform.position = cameraPosOnGestureStart;

            Vector3 worldPoint = ScreenToWorldPoint(eventData.position + lastDragDelta * throwFactor);

            cameraTransform.position = realCamPos;

            Vector3 gestureDelta = worldPoint - worldPointOnGestureStart;

            Vector3 targetPos = cameraPosOnGestureStart - gestureDelta;

            SetTargetPosIfValid(targetPos);
        }

        activeTouchPos.Remove(eventData.pointerId);

        // When a pinch drops below two fingers, postZoom blocks panning with the remaining finger;
        // it is cleared once the last pointer lifts.
        if (isZooming && activeTouchPos.Count < 2)
        {
            postZoom = true;
        }

        if (activeTouchPos.Count < 2)
        {
            isZooming = false;
        }

        if (activeTouchPos.Count == 0)
        {
            postZoom = false;
        }
    }

    /// <summary>
    /// Set the target position of the camera to a wanted position if it's valid
    /// </summary>
    private void SetTargetPosIfValid(Vector3 targetPos)
    {
        // In the level editor only the height is clamped; the horizontal boundaries do not apply.
        if (SceneController.Instance.CurrentScene == Scene.LEVELEDITOR)
        {
            cameraTargetPos = new Vector3(targetPos.x, Mathf.Clamp(targetPos.y, zoomClosest, zoomFarthest), targetPos.z);
            return;
        }
        
        // During a pinch, an out-of-range height discards the whole move, and the target stays
        // where it was.
        if (isZooming)
        {
            if (targetPos.y < zoomClosest || targetPos.y > zoomFarthest) return;
        }

        if (targetPos.y < zoomClosest || targetPos.y > zoomFarthest) targetPos = new Vector3(targetPos.x, Mathf.Clamp(targetPos.y, zoomClosest, zoomFarthest), targetPos.z);

        // The value is 0 at zoomClosest and 1 at zoomFarthest. Example: limits 10 and 30 with y 25
        // give 0.75, so the area lies three quarters of the way from lowerBoundaries to
        // upperBoundaries.
        float zoomPercent = (targetPos.y - zoomClosest) / (zoomFarthest - zoomClosest);

        currentBoundaries = new Rect()
        {
            position = lowerBoundaries.position * (1.0f - zoomPercent) + upperBoundaries.position * zoomPercent,
            size = lowerBoundaries.size * (1.0f - zoomPercent) + upperBoundaries.size * zoomPercent
        };
        
        // Rect x bounds world X, and Rect y bounds world Z.
        targetPos.x = Mathf.Clamp(targetPos.x, currentBoundaries.min.x, currentBoundaries.max.x);
        targetPos.z = Mathf.Clamp(targetPos.z, currentBoundaries.min.y, currentBoundaries.max.y);

        cameraTargetPos = targetPos;
    }

    /// <summary>
    /// Set the target position of the camera within boundaries
    /// </summary>
    private void SetTargetPosWithinBoundaries()
    {
        float y = cameraTargetPos.y;

        cameraTargetPos.y = Mathf.Clamp(cameraTargetPos.y, zoomClosest, zoomFarthest);

        if (y != cameraTargetPos.y) return;

        float zoomPercent = (cameraTargetPos.y - zoomClosest) / (zoomFarthest - zoomClosest);

        currentBoundaries = new Rect()
        {
            position = lowerBoundaries.position * (1.0f - zoomPercent) + upperBoundaries.position * zoomPercent,
            size = lowerBoundaries.size * (1.0f - zoomPercent) + upperBoundaries.size * zoomPercent
        };

        cameraTargetPos.x = Mathf.Clamp(cameraTargetPos.x, currentBoundaries.min.x, currentBoundaries.max.x);
        cameraTargetPos.z = Mathf.Clamp(cameraTargetPos.z, currentBoundaries.min.y, currentBoundaries.max.y);
    }

    public Vector3 ScreenToWorldPoint(Vector2 screenPos)
    {
        var ray = Camera.ScreenPointToRay(screenPos);
        float dist;

        // Raycast fails when the ray is parallel to the drag plane or points away from it, and
        // then an exception is thrown instead of a point being returned.
        if (dragPlane.Raycast(ray, out dist)) return ray.GetPoint(dist);

        throw new TitanException("Could not find world pos from input at screen position : " + screenPos + " - " + dist, -1);
    }

    [Serializable]
    public class Shakes
    {
        public ShakeParameters bridgeDestroyed;
        public ShakeParameters roomDestroyed;

        public RoomType[] weapons;
        public ShakeParameters[] weaponShakes;
    }

    [Serializable]
    public class ShakeParameters
    {
        /// <summary>
        /// amplitude is the radius of each random offset; duration is the total length in seconds,
        /// split evenly across iterations.
        /// </summary>
        public float amplitude;
        public float duration;
        public float iterations;
    }

    public float GetCurrentZoom()
    {
        // Returns 1 at the closest height and 0 at the farthest, clamped to that range. Example:
        // limits 10 and 30 with a rig height of 25 give 0.25.
        return Mathf.Clamp01(1.0f - (this.transform.position.y - zoomClosest) / (zoomFarthest - zoomClosest));
    }

    private void PlayShake(ShakeParameters parameters)
    {
        // Cancelling first stops any tweens from an earlier shake. Each iteration then moves the
        // camera's local position to a random point on a sphere of radius amplitude, each in its
        // own time slot. Example: duration 0.6 and 3 iterations give three 0.2 second moves that
        // start at 0, 0.2 and 0.4 seconds.
        LeanTween.cancel(Camera.gameObject);

        for (int i = 0; i < parameters.iterations; ++i)
        {
            LeanTween.moveLocal(Camera.gameObject, UnityEngine.Random.onUnitSphere * parameters.amplitude, parameters.duration / parameters.iterations).setEase(LeanTweenType.easeInOutSine).setDelay(parameters.duration / parameters.iterations * i);
        }
    }

    public void PlayProjectileImpactShake(RoomType type)
    {
        // Only the first matching weapon entry plays; if nothing matches, no shake plays.
        for (int i = 0; i < shakeParameters.weapons.Length; i++)
        {
            if (shakeParameters.weapons[i] == type)
            {
                PlayShake(shakeParameters.weaponShakes[i]);
                break;
            }
        }
    }

    public void PlayRoomDestroyedShake()
    {
        PlayShake(shakeParameters.roomDestroyed);
    }

    public void PlayBridgeDestroyedShake()
    {
        PlayShake(shakeParameters.bridgeDestroyed);
    }

    [Serializable]
    public class SceneParametersHolder
    {
        /// <summary>
        /// Parallel arrays: scenes[i] selects sceneParameters[i].
        /// </summary>
        public SceneParameters[] sceneParameters;
        public Scene[] scenes;
    }

    [Serializable]
    public class SceneParameters
    {
        /// <summary>
        /// defaultPositions lines up with shipTypes by index; minMaxZoom holds the closest (x) and
        /// farthest (y) rig heights.
        /// </summary>
        public Vector3[] defaultPositions;
        public Vector3 dragPlanePosition;
        public Rect lowerBoundaries;
        public Vector2 minMaxZoom;
        public Vector3 rotation;
        public ShipType[] shipTypes;
        public Rect upperBoundaries;
    }

    public void CenterOnPos(Vector3 center, float? newZoomLevel = null, bool ignoreCameraBounds = false)
    {
        // newZoomLevel maps 0 to zoomClosest and 1 to zoomFarthest, the reverse of GetCurrentZoom;
        // without it the current height is kept.
        float z = transform.position.y;
        if (newZoomLevel.HasValue)
        {
            z = ((zoomFarthest - zoomClosest) * newZoomLevel.Value) + zoomClosest;
        }

        // Intersects a horizontal plane at the chosen height with a ray cast from the point back
        // along the rig's forward direction. The hit is where the rig's forward line passes
        // through the point. If the ray misses the plane, nothing changes.
        Plane t = new Plane(Vector3.down, new Vector3(transform.position.x, z, transform.position.z));

        Ray r = new Ray(center, -transform.forward);

        float enter;
        if (t.Raycast(r, out enter))
        {
            Vector3 target = r.GetPoint(enter);

            if (ignoreCameraBounds)
            {
                // move directly
                CameraTargetPos = target;
            }
            else
            {
                // use bounds
                SetTargetPosIfValid(target);
            }
        }
    }
}
