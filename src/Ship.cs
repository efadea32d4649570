/*
 * Loads a ship's data from the server, a local JSON resource or a given ShipData, and builds from
 * it the hull model, rooms, corridors, ceiling, exhaust effects and weapon mounts, then enables
 * the build or fight components each scene needs. A floor-plan texture gives a boolean tile grid
 * centred on the ship's transform. GetGridPosition and GetWorldPosition convert between that grid
 * and world space, and roomPositions records which rooms cover each cell. Load needs the
 * ShipController and cell index that Start creates, and rebuilds in a fixed order: model, bridge,
 * other rooms, corridors, heroes, cannons, skin. The class also scores ship power and sends room
 * create, upgrade and move requests, undoing local changes when one fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Pathfinding;
using UnityEngine;
using UnityEngine.Audio;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

/// <summary>
/// Most members read model, RoomContainer or ShipController.ShipData, so they are only usable after
/// Start has run and Load has completed at least once.
/// </summary>
public class Ship : MonoBehaviour
{
    /// <summary>
    /// Taken from the object pool once per free floor cell in BuildCeiling, merged into a single
    /// mesh and then returned to the pool.
    /// </summary>
    public GameObject ceilingTilePrefab;

    /// <summary>
    /// Assigned in UpdateCorridors to the first renderer under CorridorContainer after merging:
    /// blue when the ship is the player's own or a friend's ship in the scout scene, red otherwise.
    /// </summary>
    public Material corridorMaterialBlue;
    public Material corridorMaterialRed;

    public Transform currentExhaustEffect;
    /// <summary>
    /// Prefabs cloned onto every exhaust anchor of the model in UpdateShipModel; only the normal
    /// effect has a red variant, and the damage and warp effects are created for blue ships only.
    /// </summary>
    public Transform exhaustEffectBlue;
    public Transform exhaustEffectDamageBlue;
    public Transform exhaustEffectWarpGrowBlue;
    public Transform exhaustEffectWarpBlue;
    public Transform exhaustEffectRed;

    /// <summary>
    /// Scale multiplier a weapon model reaches when its room requirement equals the last entry of
    /// the upgrade table. With 1.5, a requirement at half the maximum scales by 1 + 0.5 * 0.5 =
    /// 1.25.
    /// </summary>
    public static float maxWeaponScale = 1.5f;

    /// <summary>
    /// Decides the player-side behaviour across the class: blue colouring, build grid and icon
    /// setup, which weapon side gets CanonController scripts, and whether expedition crews are
    /// used.
    /// </summary>
    public bool isPlayer = false;

    /// <summary>
    /// Weapon model instances per mount, replaced by new lists each time SetupCanons runs.
    /// </summary>
    public List<GameObject> WeaponsR { get; private set; }
    public List<GameObject> WeaponsL { get; private set; }
    public List<GameObject> WeaponsC { get; private set; }

    /// <summary>
    /// Selects which one of the four exhaust containers SetExhaustEffect leaves active; None hides
    /// all of them.
    /// </summary>
    public enum ExhaustEffect
    {
        None,
        Normal,
        Damaged,
        WarpGrow,
        Warp
    }

    /// <summary>
    /// Instance of the hull prefab, replaced in UpdateShipModel; the exhausts, Ship_Top roof,
    /// explosion particle system and weapon containers are all found on it by child name.
    /// </summary>
    public GameObject model;

    public Ship otherShip;

    /// <summary>
    /// Handed to every CanonController created in SetupCanonSide.
    /// </summary>
    public AudioMixerGroup soundMixerGroup;

    /// <summary>
    /// Created in Start; its ShipData is what Load, the skin methods and the power calculation
    /// read.
    /// </summary>
    public ShipController ShipController { get; private set; }

    /// <summary>
    /// Recreated on every Load (rooms, corridors) or BuildCeiling (ceiling); the previous object is
    /// destroyed first.
    /// </summary>
    public GameObject CorridorContainer { get; private set; }
    public GameObject CeilingContainer { get; private set; }
    public GameObject RoomContainer { get; private set; }

    /// <summary>
    /// Set at the end of Load and never reset to false in this class.
    /// </summary>
    public bool Loaded { get; private set; }

    /// <summary>
    /// Created on the first Load and marked with MustUpdate whenever the room layout or the model
    /// changes.
    /// </summary>
    public CorridorPathfinder CorridorPathfinder { get; private set; }

    /// <summary>
    /// NormalExhaustContainer may be null when the model has no such child; the other three are
    /// found only for blue ships, and SetExhaustEffect touches all four.
    /// </summary>
    public Transform NormalExhaustContainer { get; private set; }
    public Transform ExhaustDamageContainer { get; private set; }
    public Transform WarpGrowContainer { get; private set; }
    public Transform WarpExhaustContainer { get; private set; }

    /// <summary>
    /// The prefab the current model was cloned from.
    /// </summary>
    public GameObject currentShipPrefab { get; private set; }

    /// <summary>
    /// Bounds of the renderer on the first model child whose name starts with Collision; throws
    /// when no such child exists.
    /// </summary>
    public Bounds FloorBounds
    {
        get
        {
            foreach (Transform child in model.transform)
            {
                if (child.name.StartsWith("Collision"))
                    return child.GetComponent<MeshRenderer>().bounds;
            }
            throw new TitanException("Could not find ship body");
        }
    }

    /// <summary>
    /// Built on first use from the floor-plan texture of the current ship type: a pixel exactly
    /// equal to black marks a floor cell, any other colour an outside cell. The array is indexed
    /// [x, y] with the texture's size, and UpdateShipModel clears it so a type change reloads it.
    /// </summary>
    public bool[,] Tiles
    {
        get
        {
            if (tiles == null)
            {
                // The resource path is derived from the ship type name, so every ship type needs a
                // floor-plan texture under that name.
                var shipName = ShipController.ShipType.ToString().EnumNameToCamelCase();
                var tilesTexture = ResourceLoader.Instance.Load<Texture2D>("Ships/Floorplans/Floorplan" + shipName);
                tiles = new bool[tilesTexture.width, tilesTexture.height];
                for (int x = 0; x < tilesTexture.width; x++)
                {
                    for (int y = 0; y < tilesTexture.height; y++)
                    {
                        int newY = y;
                        // The comparison is exact, so a pixel that is only close to black counts
                        // as outside the ship.
                        if (tilesTexture.GetPixel(x, y) == Color.black)
                        {
                            tiles[x, newY] = true;
                        }
                        else
                        {
                            tiles[x, newY] = false;
                        }
                    }
                }
            }
            return tiles;
        }
    }

    /// <summary>
    /// Both sizes come from Tiles, so reading them loads the floor plan on first use.
    /// </summary>
    public int GridWidth { get { return Tiles.GetLength(0); } }
    public int GridHeight { get { return Tiles.GetLength(1); } }

    /// <summary>
    /// First BRIDGE room in Rooms, cached until Load clears it; throws when the ship has none,
    /// naming player or enemy in the message.
    /// </summary>
    public Room Bridge
    {
        get
        {
            if (bridge == null)
            {
                foreach (var room in Rooms)
                {
                    if (room.data.roomType == RoomType.BRIDGE)
                    {
                        bridge = room;
                        break;
                    }
                }
            }

            if (bridge == null)
                throw new TitanException("No bridge found in ship " + (isPlayer ? "player" : "enemy"));

            return bridge;
        }
    }

    public FightShip FightShip
    {
        // Fetched with GetComponent on first access and cached in the field; SetupForScene later
        // uses the field directly after this getter has filled it.
        get { return fightShip ?? (fightShip = GetComponent<FightShip>()); }
    }

    public BuildShip BuildShip
    {
        get { return buildShip ?? (buildShip = GetComponent<BuildShip>()); }
    }

    /// <summary>
    /// Cached result of scanning RoomContainer for Room components, inactive ones included. Any
    /// assignment to the setter just drops the cache, which is how callers signal that rooms were
    /// added or removed; the next read rescans.
    /// </summary>
    public Room[] Rooms
    {
        get { return rooms ?? (rooms = RoomContainer.GetComponentsInChildren<Room>(true)); }
        set { rooms = null; }
    }

    /// <summary>
    /// Cached by the Bridge getter; ExplodeShip reads this field directly.
    /// </summary>
    private Room bridge;
    private BuildShip buildShip;
    private FightShip fightShip;

    /// <summary>
    /// Index from grid cell to the rooms covering it; a list with more than one room means an
    /// overlap, which ValidateSingleRoom rejects. It is only written through UpdateRoomPositions
    /// and cleared in Load.
    /// </summary>
    private Dictionary<IntVector2, List<Room>> roomPositions;
    private Room[] rooms;
    private bool[,] tiles;

    /// <summary>
    /// While hoverEnabled is set, Update starts a new random spline loop each time Time.time passes
    /// hoverLoopOverTime, always anchored at startPositionBeforeHover.
    /// </summary>
    private bool hoverEnabled;
    private float hoverLoopOverTime;
    private Vector3 startPositionBeforeHover;
    private LTDescr currentHover;

    private Renderer roofRenderer;
    
    /// <summary>
    /// When set, GetPower returns this value instead of computing one; Load clears it.
    /// </summary>
    public int? EnemyPower = null;

    /// <summary>
    /// Frame stride used both for the global lazy tween update and for refreshing room floaters
    /// while hovering.
    /// </summary>
    private int skipFrames = 2;

    /// <summary>
    /// Caches for GetTileTypeWithCaches, created on its first call and not cleared anywhere in this
    /// class.
    /// </summary>
    private Dictionary<IntVector2, TileType> cachedTiles;
    private Dictionary<IntVector2, GraphNode> corridorLocationsCache; 

    private Animator animator;
    private ParticleSystem explosion;
    private GameObject top;
    /// <summary>
    /// Heroes built from ShipData.activeHeroes in Load; GetActiveHeroes returns this list outside
    /// expeditions.
    /// </summary>
    private List<Hero> activeHeroes;
    private ShipSkin skinController;

    public bool HoverEnabled()
    {
        return hoverEnabled;
    }

    /// <summary>
    /// Cancels any running hover tween and stores the current position as the anchor. Putting
    /// hoverLoopOverTime slightly in the past makes the next Update start a loop at once.
    /// </summary>
    public void EnableHover()
    {
        if (currentHover != null)
        {
            currentHover.cancel();
        }

        startPositionBeforeHover = transform.position;
        hoverEnabled = true;
        hoverLoopOverTime = Time.time - 0.1f;
    }

    /// <summary>
    /// Stops hovering and cancels the running spline. With flyBackToStart the ship tweens back to
    /// the anchor over one second; otherwise it stays wherever the spline left it.
    /// </summary>
    public void DisableHover(bool flyBackToStart = false)
    {
        hoverEnabled = false;
        if (currentHover != null)
        {
            currentHover.cancel();
        }

        if (flyBackToStart)
        {
            LeanTween.move(gameObject, startPositionBeforeHover, 1f);
        }
    }

    /// <summary>
    /// Classifies a cell with the scene's enemy ship and a corridor set taken from a full
    /// (non-quick) search at the first call; later calls reuse both caches, so results reflect the
    /// layout at that first call.
    /// </summary>
    public TileType GetTileTypeWithCaches(IntVector2 gridPosition)
    {
        if (cachedTiles == null || corridorLocationsCache == null)
        {
            cachedTiles = new Dictionary<IntVector2, TileType>();
            corridorLocationsCache = new Dictionary<IntVector2, GraphNode>();
            corridorLocationsCache = SceneController.Instance.EnemyShip.GetCorridorTiles(false);
            return SceneController.Instance.EnemyShip.GetTileType(gridPosition, corridorLocationsCache , cachedTiles);
        }

        return SceneController.Instance.EnemyShip.GetTileType(gridPosition, corridorLocationsCache, cachedTiles);
    }

    /// <summary>
    /// Clears every room's hero and returns pooled crew objects, then walks the active heroes in
    /// the reverse of HeroPowerComparer's order and gives each one the first matching, undestroyed
    /// ability room in the ordered list. Each room is taken at most once; a hero with no match ends
    /// with no room.
    /// </summary>
    public void AssignHeroesToRooms()
    {
        var heroes = GetActiveHeroes();
        heroes.Sort(new Hero.HeroPowerComparer());
        heroes.Reverse();

        foreach (var room in Rooms)
        {
            room.data.heroId = null;
            // The pooled crew object is returned before the reference is dropped, so it goes back
            // to the pool instead of being lost.
            if (room.FightRoom.crewHero != null)
                ObjectPoolManager.Instance.Reset(room.FightRoom.crewHero.gameObject);
            room.FightRoom.crewHero = null;
        }

        List<Room> rooms = new List<Room>();

        foreach (var room in Rooms)
        {
            if (room.data.roomType.IsAbility())
            {
                rooms.Add(room);
            }
        }

        // Orders by upgrade level, then room id, both ascending, and the list is reversed next, so
        // the highest level comes first and ties go to the larger id. Levels 3, 5, 5 with ids a,
        // b, c end up as c, b, a.
        rooms.Sort((r1, r2) =>
        {
            if (r1.data.upgradeLevel != r2.data.upgradeLevel)
            {
                return r1.data.upgradeLevel.CompareTo(r2.data.upgradeLevel);
            }
            return r1.data.roomId.CompareTo(r2.data.roomId);
        });
        rooms.Reverse();

        for (int i = 0; i < heroes.Count; i++)
        {
            // Clears any earlier assignment first, so a hero whose room type finds no free room is
            // left unassigned.
            heroes[i].AssignToRoom(null);

            for (int k = 0; k < rooms.Count; k++)
            {
                if (heroes[i].GetRoomType() == rooms[k].data.roomType && !rooms[k].FightRoom.IsDestroyed)
                {
                    heroes[i].AssignToRoom(rooms[k]);
                    // Removing the taken room keeps two heroes of the same type from sharing it.
                    rooms.RemoveAt(k);
                    break;
                }
            }
        }
    }

    internal void Update()
    {
        if (hoverEnabled)
        {
            if (Time.time > hoverLoopOverTime)
            {
                // Sideways amplitude is 0.5 to 1 with a random sign; Random.Range with integer
                // bounds excludes the upper one, so the sign test is a coin flip between 0 and 1.
                float factor = Random.Range(0.5f, 1f);
                if (Random.Range(0, 2) == 1)
                {
                    factor = -factor;
                }
                float loopDuration = Random.Range(2.5f, 4.0f);

                // The loop traces the anchor, then +f on x, then +f on x with +f/3 on z, then +f/3
                // on z, and back; with f = -0.6 the points are (-0.6,0,0), (-0.6,0,-0.2),
                // (0,0,-0.2) relative to the anchor. The anchor appears twice at each end of the
                // point list.
                List<Vector3> spline = new List<Vector3>();
                spline.Add(startPositionBeforeHover);
                spline.Add(startPositionBeforeHover);
                spline.Add(startPositionBeforeHover + new Vector3(factor, 0f, 0f));
                spline.Add(startPositionBeforeHover + new Vector3(factor, 0f, factor / 3));
                spline.Add(startPositionBeforeHover + new Vector3(0f, 0f, factor / 3));
                spline.Add(startPositionBeforeHover);
                spline.Add(startPositionBeforeHover);

                currentHover = LeanTween.moveSpline(gameObject, spline.ToArray(), loopDuration);
                // Global tween setting: lazy updates skip frames while any ship hovers, and the
                // else branch below sets it back to 1.
                LeanTween.lazyUpateSkipFrames = skipFrames;

                // The next loop is started only once this one's duration has passed.
                hoverLoopOverTime = Time.time + loopDuration;
            }
            // Floaters are refreshed only on every skipFrames-th frame, e.g. frames 0, 2, 4 with a
            // stride of 2.
            foreach (var room in Rooms)
            {
                if(frameCounter % skipFrames == 0)
                    room.UpdateFloaterPosition(true, true);
            }
        }
        else
        {
            LeanTween.lazyUpateSkipFrames = 1;
        }

        ++frameCounter;
    }

    /// <summary>
    /// Counts Update calls; only its value modulo skipFrames is used.
    /// </summary>
    int frameCounter = 0;

    /// <summary>
    /// Rooms whose data is flagged destroyed, in Rooms order; an empty list when there are none.
    /// </summary>
    public List<Room> GetDestroyedRooms()
    {
        var result = new List<Room>();
        foreach (var item in Rooms)
        {
            if (item.data.destroyed)
            {
                result.Add(item);
            }
        }

        return result;
    }

    public Room GetRoomAtPosition(Vector3 worldPosition)
    {
        // Converts through GetGridPosition, so points outside the grid give unregistered cells and
        // a null result.
        IntVector2 gridPos = GetGridPosition(worldPosition);
        return GetRoomAtPosition(gridPos);
    }

    /// <summary>
    /// Head of the cell's room list, or null when the cell was never registered or its list is
    /// empty.
    /// </summary>
    public Room GetRoomAtPosition(IntVector2 gridPos)
    {
        if (!roomPositions.ContainsKey(gridPos) || roomPositions[gridPos].Count == 0)
        {
            return null;
        }

        return roomPositions[gridPos][0];
    }

    /// <summary>
    /// Unlike the single-room overload, this returns null only for a never-registered cell; a cell
    /// whose rooms have all moved away yields an empty list.
    /// </summary>
    public List<Room> GetRoomsAtPosition(IntVector2 gridPos)
    {
        if (!roomPositions.ContainsKey(gridPos))
            return null;

        return roomPositions[gridPos];
    }

    /// <summary>
    /// Zero for unregistered cells; ValidateSingleRoom uses the count to detect overlaps.
    /// </summary>
    private int CountRoomsAtPosition(Vector3 worldPosition)
    {
        IntVector2 gridPos = GetGridPosition(worldPosition);
        if (!roomPositions.ContainsKey(gridPos))
        {
            return 0;
        }

        return roomPositions[gridPos].Count;
    }

    /// <summary>
    /// True only for cells inside the floor-plan bounds whose tile is set; negative or too-large
    /// cells count as outside.
    /// </summary>
    public bool IsWithinShip(Vector3 pos)
    {
        var gridPos = GetGridPosition(pos);

        if (gridPos.x < 0 || gridPos.y < 0)
        {
            return false;
        }

        if (gridPos.x >= Tiles.GetLength(0) || gridPos.y >= Tiles.GetLength(1))
        {
            return false;
        }

        return Tiles[gridPos.x, gridPos.y];
    }

    /// <summary>
    /// Creates the controller and the cell index that Load relies on, so Load must not run before
    /// this.
    /// </summary>
    internal void Start()
    {
        ShipController = new ShipController();

        ShipController.Init(ShipPropertiesManager.Instance, RoomPropertiesManager.Instance);

        roomPositions = new Dictionary<IntVector2, List<Room>>();

        animator = transform.GetComponent<Animator>();
    }

    /// <summary>
    /// Triggers the destroy animation now and, half a second later, plays the model's explosion at
    /// the bridge centre.
    /// </summary>
    public void PlayDestroyAnimation()
    {
        animator.SetTrigger("destroy");
        StartCoroutine(ExplodeShip());
    }

    public void PlayWinAnimation()
    {
        animator.SetTrigger("win");
    }

    /// <summary>
    /// The exhaust switch runs as a coroutine; even with no delay it takes effect after the
    /// coroutine's first yield, not within this call.
    /// </summary>
    public void PlayDamageAnimation()
    {
        StartCoroutine(SetExhaustEffect(ExhaustEffect.Damaged));
        animator.SetTrigger("damaged");
    }

    public void PlayReviveAnimation()
    {
        StartCoroutine(SetExhaustEffect(ExhaustEffect.Normal));
        animator.SetTrigger("revive");
    }

    /// <summary>
    /// The defeat animation starts now, while the warp exhaust switches on after a 3.2-second
    /// delay.
    /// </summary>
    public void PlayDefeatAnimation()
    {
        StartCoroutine(SetExhaustEffect(ExhaustEffect.Warp,3.2f));
        animator.SetTrigger("defeat");
    }

    /// <summary>
    /// Reads the bridge field, which is filled only after the Bridge property has been read since
    /// the last Load.
    /// </summary>
    private IEnumerator ExplodeShip()
    {
        yield return new WaitForSeconds(0.5f);
        explosion.transform.position = bridge.Center;
        explosion.Play();
    }

    /// <summary>
    /// Fetches the player's ship JSON, rebuilds the ship from it and then does post-load
    /// bookkeeping: announcing a just-finished room, refreshing build notifications and reporting a
    /// finished research. A failed request shows a message and throws before ShipData is replaced,
    /// so the previous data stays in place.
    /// </summary>
    public IEnumerator LoadNetwork()
    {
        var url = Properties.instance.urls.client.getShip;
        var www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_PlayerShip"));
            throw new TitanException("Failed to load player ship", www.answer.statusCode);
        }
        var json = www.answer.text;

        ShipController.ShipData = JsonConvert.DeserializeObject<ShipData>(json);

        Load();

        // Started after Load so that its scan sees the freshly created rooms.
        StartCoroutine(setNewlyUpgradedRoom());

        BuildMenu.Instance.UpdateBuildNotifications();

        if (!string.IsNullOrEmpty(PlayerDataManager.Instance.ResearchJustFinished))
        {
            // ResearchJustFinished holds a camel-case research name; it is turned back into the
            // enum, its level read from the player's ship, reported once and cleared so it is not
            // reported again.
            var researchType = (ArmoryResearchType)Enum.Parse(typeof(ArmoryResearchType), PlayerDataManager.Instance.ResearchJustFinished.CamelCaseToEnum());
            var researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[researchType];
            Analytics.EventResearchEnd(researchType.ToString(), researchLevel);
            PlayerDataManager.Instance.ResearchJustFinished = null;
        }

        if (MiscButtons.Instance != null)
        {
            MiscButtons.Instance.UpdateButtons();
        }
    }

    /// <summary>
    /// Handles only the first room flagged justFinished: marks it as newly upgraded, waits in
    /// 0.1-second steps until the scene has loaded, shows a build message for level 1 or an upgrade
    /// message above that, and starts a player data sync.
    /// </summary>
    private IEnumerator setNewlyUpgradedRoom()
    {
        for (var i = 0; i < Rooms.Length; i++)
        {
            if (Rooms[i].data.justFinished)
            {
                BuildShip.NewlyUpgradedRoom = Rooms[i];
                while (!SceneController.Instance.Loaded)
                {
                    yield return new WaitForSeconds(0.1f);
                }

                if (Rooms[i].data.upgradeLevel > 1)
                {
                    MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomUpgradeFinished"), Rooms[i].data.roomType.GetLocalizedName(), Rooms[i].data.upgradeLevel));
                }
                else
                {
                    MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomBuildFinished"), Rooms[i].data.roomType.GetLocalizedName()));
                }

                StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
                break;
            }
        }
    }

    /// <summary>
    /// Loads a ship from a JSON text resource; a PlayerPrefs entry under the same extension-less
    /// name, as written by SaveLocal, replaces the resource text. When the resource itself is
    /// missing it only logs a warning and the ship is left unchanged, even if a prefs entry exists.
    /// </summary>
    public void LoadLocal(string filename)
    {
        if (filename.EndsWith(".json"))
        {
            // Drops the five characters of ".json", so "ships/test.json" becomes "ships/test",
            // usable both as resource path and prefs key.
            filename = filename.Substring(0, filename.Length - 5);
        }

        var shipJsonFile = ResourceLoader.Instance.Load<TextAsset>(filename);

        if(shipJsonFile == null)
        {
            Debug.LogWarning("Cound not find ship with file name "+filename+", aborting load");
            return;
        }

        var json = shipJsonFile.text; 

        if (PlayerPrefs.HasKey(filename))
        {
            json = PlayerPrefs.GetString(filename);
        }

        ShipController.ShipData = JsonConvert.DeserializeObject<ShipData>(json);

        Load();
    }

    /// <summary>
    /// Rebuilds the whole ship from ShipController.ShipData. The bridge and room caches and the
    /// cell index are cleared first, because every Room object below is created anew.
    /// </summary>
    public void Load()
    {
        if (CorridorPathfinder == null)
            CorridorPathfinder = new CorridorPathfinder(this);

        bridge = null;
        rooms = null;
        roomPositions.Clear();

        // UpdateShipModel also clears the tile grid, so it has to run before anything that reads
        // Tiles or the weapon mounts.
        UpdateShipModel();

        if (ShipController.ShipData.activeHeroes == null)
        {
            ShipController.ShipData.activeHeroes = new Hero.HeroData[0];
            Debug.LogWarning("Ship data contains no activeHeroes on " + gameObject.name);
        }

        // Destroy is deferred to the end of the frame, so the old container lingers briefly but is
        // no longer referenced once the field points to the new one.
        Destroy(RoomContainer);
        RoomContainer = new GameObject {name = "Room Container"};
        RoomContainer.transform.parent = transform;
        RoomContainer.transform.localPosition = Vector3.zero;
        RoomContainer.transform.localRotation = Quaternion.Euler(Vector3.zero);
        RoomContainer.tag = "NoMeshMerge";

        var roomDatas = ShipController.RoomDatas;

        if (roomDatas != null)
        {
            for (var i = 0; i < roomDatas.Count; i++)
            {
                // When the current location or the event id is missing, the room is restored to
                // health 100 and not destroyed. When both exist, only an enemy room at the event
                // location with health 0 or less is marked destroyed; other rooms keep their
                // state.
                var rd = roomDatas[i];
                // Fix for events, keep the enemy ship intact
                if ((SceneController.Instance.CurrentLocation != null) && (StarmapManager.Instance.eventLocationID != null))
                {
                    if (SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID && !isPlayer && rd.health <= 0)
                    {
                        rd.destroyed = true;
                    }
                }
                else
                {
                    rd.destroyed = false;
                    rd.health = 100;
                }

                // The bridge is built first and this pass stops at the first BRIDGE entry, so the
                // bridge exists before any other room.
                if (rd.roomType == RoomType.BRIDGE)
                {
                    BuildNewRoom(rd);
                    break;
                }
            }

            // Builds every non-bridge room; extra BRIDGE entries are skipped in both passes and
            // never built.
            for (var i = 0; i < roomDatas.Count; i++)
            {
                var rd = roomDatas[i];
                if (rd.roomType != RoomType.BRIDGE)
                {
                    BuildNewRoom(rd);
                }
            }

        }

        Destroy(CorridorContainer);
        CorridorContainer = new GameObject {name = "Corridor Container"};
        CorridorContainer.transform.parent = transform;
        CorridorContainer.transform.position = transform.position;
        // Full (non-quick) corridor search, so paths between ability rooms are laid as well as
        // those to the bridge.
        UpdateCorridors(false);
        
        // Module bonuses are applied in every scene except the level editor.
        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            foreach (var room in Rooms)
            {
                room.SetModuleBonuses();
            }
        }

        // A reload invalidates any fixed power value.
        EnemyPower = null;

        Loaded = true;

        if (ResourcesPanel.Instance != null)
        {
            ResourcesPanel.Instance.UpdateResources(false);
        }

        // Heroes are created before assignment because AssignHeroesToRooms reads them through
        // GetActiveHeroes.
        activeHeroes = new List<Hero>();
        foreach (var activeHeroData in ShipController.ShipData.activeHeroes)
        {
            activeHeroes.Add(new Hero(activeHeroData, this));
        }

        AssignHeroesToRooms();

        // Cannons come after the rooms because their size depends on room upgrade levels.
        SetupCanons();

        if (isPlayer)
        {
            BuildShip.SetupBuildGrid();
            if (ShipController.ShipType != ShipType.SCOUT)
            {
                ShipIconRenderer.Instance.RenderShipIcons();
            }
        }

        // Non-scout ships use the skin controller: with the default skin, blue is chosen for the
        // player or a scouted friend; any other stored skin id is applied by name. Enemy scout
        // ships get the red body and roof materials assigned directly.
        if (ShipController.ShipType != ShipType.SCOUT)
        {
            if (ShipController.ShipData.skinId == "default")
            {
                if (SceneController.Instance.IsScoutingFriend)
                {
                    skinController.SetDefaultMaterial(true);
                }
                else
                {
                    skinController.SetDefaultMaterial(isPlayer);
                }
            }
            else
            {
                SetShipSkin(ShipController.ShipData.skinId);
            }
        }
        else
        {
            if (!isPlayer)
            {
                var mat = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R");
                var roofMat = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R_top");
                model.transform.Find("Body").GetComponent<Renderer>().material = mat;
                model.transform.Find("Ship_Top/Roof").GetComponent<Renderer>().material = roofMat;
            }
        }
    }

    /// <summary>
    /// Crew lists per expedition, keyed by expedition id; filled by LoadExpeditionActiveHeroes and
    /// stored in PlayerPrefs per player.
    /// </summary>
    private Dictionary<string, List<Hero>> expeditionActiveHeroes;
    /// <summary>
    /// The placeholders take the expedition id and the player's UUID, so each player keeps separate
    /// saved crews.
    /// </summary>
    private const string EXPEDITION_ACTIVE_HERO_KEY = "EXPEDITION_ACTIVE_HEROES_{0}_{1}";

    /// <summary>
    /// For every configured expedition, rebuilds its crew from the saved hero ids, keeping only
    /// inventory heroes whose room type is not in that expedition's restrictions. Throws if the
    /// hero inventory has not loaded; must run before GetActiveHeroes is used during an expedition.
    /// </summary>
    public void LoadExpeditionActiveHeroes()
    {
        expeditionActiveHeroes = new Dictionary<string, List<Hero>>();

        foreach (var pair in GameSettingsManager.Instance.GameSettings.expeditions)
        {
            var expeditionKey = pair.Key;
            var expedition = pair.Value;

            var activeHeroesIds = GetExpeditionHeroesIds(expeditionKey);

            if (!HeroSelectionLine.Instance.Loaded)
                throw new TitanException("Hero inventory not loaded");

            expeditionActiveHeroes.Add(expeditionKey, new List<Hero>());
            var allHeroes = HeroSelectionLine.Instance.HeroInventory;
            for (var i = 0; i < allHeroes.Count; ++i)
            {
                var hero = allHeroes[i];
                var restrictions = expedition.restrictions;
                if (activeHeroesIds.Contains(hero.GetHeroId()) && !restrictions.Contains(hero.GetRoomType()))
                {
                    expeditionActiveHeroes[expeditionKey].Add(hero);
                }
            }
        }
    }

    /// <summary>
    /// A missing prefs entry yields the JSON text of an empty array, so an expedition with nothing
    /// saved returns an empty list.
    /// </summary>
    private static List<string> GetExpeditionHeroesIds (string expeditionId)
    {
        var prefsKey = string.Format(EXPEDITION_ACTIVE_HERO_KEY, expeditionId, PlayerDataManager.Instance.playerUUID);
        var savedString = PlayerPrefs.GetString(prefsKey, "[]");
        var activeHeroesIds = JsonConvert.DeserializeObject<List<string>>(savedString);
        return activeHeroesIds;
    }

    /// <summary>
    /// Writes the ids of the expedition's current crew as a JSON array and saves prefs at once, so
    /// the crew survives a restart.
    /// </summary>
    private void SaveExpeditionheroesIds(string expeditionId)
    {
        var prefsKey = string.Format(EXPEDITION_ACTIVE_HERO_KEY, expeditionId, PlayerDataManager.Instance.playerUUID);
        var activeHeroesIds = new List<string>();

        foreach (var hero in expeditionActiveHeroes[expeditionId])
        {
            activeHeroesIds.Add(hero.GetHeroId());
        }

        var jsonString = JsonConvert.SerializeObject(activeHeroesIds);
        PlayerPrefs.SetString(prefsKey, jsonString);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Re-evaluates the ship type; only when it has changed is the model rebuilt, followed by
    /// cannons, corridors and, outside the level editor, the skin, the ship icons and the player
    /// ship's position. The pathfinder is marked dirty first because the new type brings a new
    /// floor plan.
    /// </summary>
    public void CheckShipUpgrade()
    {
        var oldType = ShipController.ShipType;
        ShipController.UpdateShipType();
        if (oldType != ShipController.ShipType)
        {
            CorridorPathfinder.MustUpdate();
            UpdateShipModel();
            SetupCanons();
            UpdateCorridors(false);
            if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
            {
                SetShipSkin(ShipController.ShipData.skinId);
                ShipIconRenderer.Instance.RenderShipIcons();
                SceneController.Instance.PlayerShip.BuildShip.RepositionShip();
            }
        }
    }

    /// <summary>
    /// Replaces the hull with the prefab for the current ship type, placed 0.01 below the ship and
    /// turned 90 degrees about Y, and rebinds everything found on it by name: explosion, skin,
    /// roof, roof renderer and exhaust anchors. The roof starts hidden.
    /// </summary>
    public void UpdateShipModel()
    {
        // Clearing tiles makes Tiles reload the floor plan for the new type on next access.
        tiles = null;
        if(model != null)
            Destroy(model);

        var shipName = ShipController.ShipType.ToString().EnumNameToCamelCase();
        var prefab = ResourceLoader.Instance.Load<GameObject>("Ships/Prefabs/Prefab" + shipName);

        model = Instantiate(prefab);
        model.transform.position = transform.position - Vector3.up*0.01f;
        model.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        model.transform.parent = transform;
        explosion = model.transform.Find("explosion").GetComponent<ParticleSystem>();

        skinController = model.GetComponent<ShipSkin>();

        currentShipPrefab = prefab;

        top = model.transform.FindChild("Ship_Top").gameObject;
        top.gameObject.SetActive(false);
        roofRenderer = top.GetComponentInChildren<Renderer>(true);

        // The colour rule used throughout: the player's own ship, or a friend's ship in the scout
        // scene, is blue; every other ship is red.
        var shipIsBlue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
        var colorKey = shipIsBlue ? "B" : "R";
        var bodyMaterialPath = "Ships/Materials/Ships_" + colorKey;
        var roofMaterialPath = "Ships/Materials/Ships_" + colorKey + "_Top";

        NormalExhaustContainer = model.transform.Find("Exhausts/NormalExhaust");
        if (NormalExhaustContainer != null)
        {
            foreach (Transform exhaust in NormalExhaustContainer)
            {
                Transform exhaustEffect = Instantiate(shipIsBlue ? exhaustEffectBlue : exhaustEffectRed);
                exhaustEffect.SetParent(exhaust);
                exhaustEffect.localPosition = Vector3.zero;
                exhaustEffect.localRotation = Quaternion.identity;

            }
            // At creation normal exhausts show only in the fight scene; SetupForScene and
            // SetExhaustEffect switch them later.
            NormalExhaustContainer.gameObject.SetActive(SceneController.Instance.CurrentScene == Scene.FIGHT);
        }

        // Damage and warp exhaust effects are created for blue ships only.
        if (shipIsBlue)
        {
            ExhaustDamageContainer = model.transform.Find("Exhausts/Exhaust_Damage");

            foreach (Transform exhaust in ExhaustDamageContainer)
            {
                Transform exhaustEffect = Instantiate(exhaustEffectDamageBlue);
                exhaustEffect.SetParent(exhaust);
                exhaustEffect.localPosition = Vector3.zero;
                exhaustEffect.localRotation = Quaternion.identity;
            }

            WarpGrowContainer = model.transform.Find("Exhausts/Warp_grow");

            foreach (Transform exhaust in WarpGrowContainer)
            {
                Transform exhaustEffect = Instantiate(exhaustEffectWarpGrowBlue);
                exhaustEffect.SetParent(exhaust);
                exhaustEffect.localPosition = Vector3.zero;
                exhaustEffect.localRotation = Quaternion.identity;
            }

            WarpExhaustContainer = model.transform.Find("Exhausts/Warp_Exhaust");

            foreach (Transform exhaust in WarpExhaustContainer)
            {
                Transform exhaustEffect = Instantiate(exhaustEffectWarpBlue);
                exhaustEffect.SetParent(exhaust);
                exhaustEffect.localPosition = Vector3.zero;
                exhaustEffect.localRotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Applies the named skin and stores its id before repainting the weapons, because
    /// UpdateWeaponsMaterials picks the material from the stored id.
    /// </summary>
    public void SetShipSkin(string skinName)
    {
        skinController.SetSkinWithName(skinName, isPlayer);
        ShipController.ShipData.skinId = skinName;
        UpdateWeaponsMaterials(model.transform.Find("WeaponsC"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsL"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsR"));
    }

    /// <summary>
    /// Same sequence as SetShipSkin for the default skin; the weapons then get the blue or red
    /// default material according to isPlayer.
    /// </summary>
    public void ResetShipSkin()
    {
        skinController.UseDefaultSkin(false);
        ShipController.ShipData.skinId = "default";
        UpdateWeaponsMaterials(model.transform.Find("WeaponsC"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsL"));
        UpdateWeaponsMaterials(model.transform.Find("WeaponsR"));
    }

    public Vector3 GetRenderingZPos()
    {
        return skinController.positionForRendering;
    }

    /// <summary>
    /// Picks the default blue or red weapon material by side, or the skin's weapon material for any
    /// other skin, and assigns it to every renderer under the first child of each filled slot,
    /// skipping children tagged Effect. Setting renderer.material gives each renderer its own
    /// material instance.
    /// </summary>
    private void UpdateWeaponsMaterials(Transform side)
    {
        Material weaponMat;
        if (isPlayer)
        {
            weaponMat = ShipController.ShipData.skinId == "default" 
                ? ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_B") 
                : skinController.GetWeaponsMaterial();
        }
        else
        {
            weaponMat = ShipController.ShipData.skinId == "default"
                ? ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_R")
                : skinController.GetWeaponsMaterial();
        }

        foreach (Transform weaponSlot in side)
        {
            if (weaponSlot.childCount == 0)
                continue;

            foreach (Transform child in weaponSlot.GetChild(0))
            {
                if(child.tag != "Effect")
                {
                    var renderers = child.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        renderer.material = weaponMat;
                    }
                }
            }
        }
    }

    public string GetCurrentSkinName()
    {
        return ShipController.ShipData.skinId;
    }

    /// <summary>
    /// Waits the delay, then leaves exactly one of the four exhaust containers active, or none for
    /// None; all four containers must exist.
    /// </summary>
    public IEnumerator SetExhaustEffect(ExhaustEffect effect, float delay = 0)
    {
        yield return new WaitForSeconds(delay);

        switch (effect)
        {
            case ExhaustEffect.None:
                NormalExhaustContainer.gameObject.SetActive(false);
                ExhaustDamageContainer.gameObject.SetActive(false);
                WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;

            case ExhaustEffect.Normal:
                NormalExhaustContainer.gameObject.SetActive(true);
                ExhaustDamageContainer.gameObject.SetActive(false);
                WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;

            case ExhaustEffect.Damaged:
                NormalExhaustContainer.gameObject.SetActive(false);
                ExhaustDamageContainer.gameObject.SetActive(true);
                WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;

            case ExhaustEffect.WarpGrow:
                NormalExhaustContainer.gameObject.SetActive(false);
                ExhaustDamageContainer.gameObject.SetActive(false);
                WarpGrowContainer.gameObject.SetActive(true);
                WarpExhaustContainer.gameObject.SetActive(false);
                break;

            case ExhaustEffect.Warp:
                NormalExhaustContainer.gameObject.SetActive(false);
                ExhaustDamageContainer.gameObject.SetActive(false);
                WarpGrowContainer.gameObject.SetActive(false);
                WarpExhaustContainer.gameObject.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Gets the corridors tiles.
    /// </summary>
    /// <param name="quick">Do a quick search that only finds paths from the bridge to modules</param>
    public Dictionary<IntVector2, GraphNode> GetCorridorTiles(bool quick)
    {
        // Collects corridor cells keyed by grid position. For every non-module room the door-front
        // node and its path to the nearest bridge are added; rooms with no such path add nothing.
        // In a full search an ability room also adds its paths to every ability room's door front,
        // itself included. Writes for the same cell replace earlier ones, so each cell appears
        // once.
        Dictionary<IntVector2, GraphNode> tiles = new Dictionary<IntVector2, GraphNode>();

        var rooms = Rooms;

        foreach (var item in rooms)
        {
            if (item.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            var doorFrontPos = item.data.GetDoorFrontPositionInGrid();
            // Value holds the node path; null means no bridge can be reached from this door front.
            var list = CorridorPathfinder.GetClosestRoomOfType(doorFrontPos, RoomType.BRIDGE, false).Value;
            
            if (list == null)
            {
                continue;
            }

            var node = CorridorPathfinder.GetNode(doorFrontPos.x, doorFrontPos.y);
            IntVector2 newTile = new IntVector2(node.x, node.y);
            tiles[newTile] = node;

            AddPath(list, tiles);

            if (!quick && item.data.roomType.IsAbility())
            {
                foreach (var room in rooms)
                {
                    if (room.data.roomType.IsAbility())
                    {
                        list = CorridorPathfinder.Search(doorFrontPos, room.data.GetDoorFrontPositionInGrid());

                        if (list == null)
                        {
                            continue;
                        }

                        AddPath(list, tiles);
                    }
                }
            }
        }

        return tiles;
    }

    /// <summary>
    /// Indexes each path node by its x and y; a repeated cell just replaces the stored node.
    /// </summary>
    private static void AddPath(List<GraphNode> path, Dictionary<IntVector2, GraphNode> tiles)
    {
        var count = path.Count;
        for (int i = 0; i < count; i++)
        {
            var node = path[i];
            IntVector2 newTile = new IntVector2(node.x, node.y);
            tiles[newTile] = node;
        }
    }

    /// <summary>
    /// True when some non-module room has its door cell at this position; modules are never
    /// checked.
    /// </summary>
    private bool HasDoor(IntVector2 gridPos)
    {
        var rooms = Rooms;

        for (var i = 0; i < rooms.Length; i++)
        {
            if (rooms[i].data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            var doorPositionInGrid = rooms[i].data.GetDoorPositionInGrid();
            if (gridPos.Equals(doorPositionInGrid))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For each non-module room whose door-front cell is gridPos, flags the side on which its door
    /// lies, lower y being south. A door at (5,3) seen from front cell (5,4) sets s; several rooms
    /// can set several sides.
    /// </summary>
    private void IsDoorFront(IntVector2 gridPos, out bool s, out bool w, out bool n, out bool e)
    {
        var rooms = Rooms;
        s = w = n = e = false;

        for (var i = 0; i < rooms.Length; i++)
        {
            if (rooms[i].data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }

            var doorFrontPosition = rooms[i].data.GetDoorFrontPositionInGrid();
            if (!doorFrontPosition.Equals(gridPos))
            {
                continue;
            }

            var doorPositionInGrid = rooms[i].data.GetDoorPositionInGrid();
            if (doorPositionInGrid.y == gridPos.y - 1) s = true;
            if (doorPositionInGrid.x == gridPos.x - 1) w = true;
            if (doorPositionInGrid.y == gridPos.y + 1) n = true;
            if (doorPositionInGrid.x == gridPos.x + 1) e = true;
        }
    }

    /// <summary>
    /// Classifies a cell for corridor auto-tiling, checking in order: cache, corridor set, outside
    /// pathfinder range (wall), not blocking (empty), door, otherwise wall. Results are stored in
    /// tileCache, so a cache must only be shared by calls that use the same corridor set.
    /// </summary>
    public TileType GetTileType(IntVector2 gridPos, Dictionary<IntVector2, GraphNode> corridorLocations, Dictionary<IntVector2, TileType> tileCache)
    {
        if (tileCache.ContainsKey(gridPos))
            return tileCache[gridPos];

        if (corridorLocations.ContainsKey(gridPos))
        {
            tileCache.Add(gridPos, TileType.CORRIDOR);
            return TileType.CORRIDOR;
        }

        if (!CorridorPathfinder.InRange(gridPos))
        {
            tileCache.Add(gridPos, TileType.WALL);
            return TileType.WALL;
        }

        if (!CorridorPathfinder.IsBlocking(gridPos))
        {
            tileCache.Add(gridPos, TileType.EMPTY);
            return TileType.EMPTY;
        }

        if (HasDoor(gridPos))
        {
            tileCache.Add(gridPos, TileType.DOOR);
            return TileType.DOOR;
        }

        tileCache.Add(gridPos, TileType.WALL);
        return TileType.WALL;
    }

    /// <summary>
    /// Places one pooled corridor piece per corridor cell, auto-tiles it from its eight neighbours
    /// and door sides, merges all pieces into one mesh, returns the pieces to the pool and then
    /// rebuilds the ceiling around the new corridors.
    /// </summary>
    public void UpdateCorridors(bool quick = false)
    {
        Dictionary<IntVector2, GraphNode> corridors = GetCorridorTiles(quick);

        var corridorSpawns = new GameObject[corridors.Count];
        var gridPos = new IntVector2();
        var testPos = new IntVector2();

        var i = 0;
        Dictionary<IntVector2, TileType> tileCache = new Dictionary<IntVector2, TileType>();
        foreach (var node in corridors.Values)
        {
            gridPos.x = node.x;
            gridPos.y = node.y;

            GameObject corridorInstance = ObjectPoolManager.Instance.Get(Properties.instance.corridor);
            corridorSpawns[i] = corridorInstance;
            corridorInstance.transform.SetParent(CorridorContainer.transform);
            corridorInstance.transform.position = GetWorldPosition(gridPos);

            // Neighbours are classified so that AutoTile receives them in circular order: south,
            // south-west, west, north-west, north, north-east, east, south-east, with lower y as
            // south.
            testPos.x = gridPos.x - 1;
            testPos.y = gridPos.y - 1;
            var type00 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x - 1;
            testPos.y = gridPos.y + 1;
            var type02 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x + 1;
            testPos.y = gridPos.y + 1;
            var type22 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x + 1;
            testPos.y = gridPos.y - 1;
            var type20 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x;
            testPos.y = gridPos.y - 1;
            var type10 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x - 1;
            testPos.y = gridPos.y;
            var type01 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x;
            testPos.y = gridPos.y + 1;
            var type21 = GetTileType(testPos, corridors, tileCache);

            testPos.x = gridPos.x + 1;
            testPos.y = gridPos.y;
            var type12 = GetTileType(testPos, corridors, tileCache);


            bool isDoorFrontSouth, isDoorFrontWest, isDoorFrontNorth, isDoorFrontEast;
            IsDoorFront(gridPos, out isDoorFrontSouth, out isDoorFrontWest, out isDoorFrontNorth, out isDoorFrontEast);


            var corridor = corridorInstance.GetComponent<Corridor>();

            if(corridor != null)
                corridorInstance.GetComponent<Corridor>().AutoTile(type10, type00, type01, type02, type21, type22, type12, type20, isDoorFrontSouth, isDoorFrontWest, isDoorFrontNorth, isDoorFrontEast);

            ++i;
        }

        var meshMerger = CorridorContainer.GetComponent<MeshMerger>() ?? CorridorContainer.AddComponent<MeshMerger>();

        // After the merge every piece goes back to the pool with all its renderers enabled again,
        // leaving only the merged mesh in the container.
        meshMerger.Merge();

        for (int j = 0; j < corridorSpawns.Length; j++)
        {
            ObjectPoolManager.Instance.Reset(corridorSpawns[j]);
            var renderers = corridorSpawns[j].GetComponentsInChildren<Renderer>(true);
            for (int k = 0; k < renderers.Length; k++)
            {
                renderers[k].enabled = true;
            }
        }

        {
            // Only the first renderer under the container gets the side colour.
            var shipIsBlue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
            var corridorRenderers = CorridorContainer.GetComponentsInChildren<Renderer>(true);
            if(corridorRenderers.Length>0)
                corridorRenderers[0].sharedMaterial = shipIsBlue ? corridorMaterialBlue : corridorMaterialRed;
        }

        BuildCeiling(corridors);
    }

    /// <summary>
    /// Stores the serialized ship under the name minus its last five characters, the same key
    /// LoadLocal checks, so the name is expected to end in ".json".
    /// </summary>
    public void SaveLocal(string filename)
    {
        var json = ShipController.SerializeData();

        filename = filename.Substring(0, filename.Length - 5);

        PlayerPrefs.SetString(filename, json);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Sends the current ship data to the admin update endpoint and only logs the outcome; the
    /// answer is read right after WaitForAdminRequest returns, so that call has to finish the
    /// request before returning.
    /// </summary>
    public void SaveNetwork()
    {
        var url = Properties.instance.urls.admin.updateShip;
        var www = new TitanWWW(url, ShipController.ShipData);
        CommunicationUtils.WaitForAdminRequest(www);
        if (!www.answer.isSuccess)
        {
            Debug.LogError("Failed to save ship on server");
        }
        else
        {
            Debug.Log("Ship saved");
        }
    }

    /// <summary>
    /// Checks every room, optionally skipping the bridge, and fails on the first room that fails
    /// and cannot be fixed. When door toggles are allowed a failing room gets one ToggleDoor
    /// attempt. With the build menu's DebugRooms on, everything passes.
    /// </summary>
    public bool ValidateAllRooms(bool allowDoorToggle, bool includeBridge, bool saveToogleOnServer)
    {
        if (BuildMenu.Instance != null && BuildMenu.Instance.DebugRooms)
            return true;

        foreach (var room in Rooms)
        {
            if (!includeBridge && room.data.roomType == RoomType.BRIDGE)
            {
                continue;
            }

            if (!ValidateSingleRoom(room))
            {
                if (allowDoorToggle)
                {
                    // A successful toggle counts as a pass for this room without validating it
                    // again.
                    if (!room.ToggleDoor(saveToogleOnServer))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True only when every cell the room covers lies on a floor tile.
    /// </summary>
    private bool IsWithinShip(Room room)
    {
        var worldPositions = room.GetWorldPositions();
        for (int i = 0; i < worldPositions.Length; i++)
        {
            if (!IsWithinShip(worldPositions[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves a room that sticks out of the floor plan back in with one offset per axis. For each
    /// covered cell, y is pulled between the lowest and highest floor tile of its column, then x
    /// between the first and last floor tile of its row, each using the offsets found so far. A
    /// cell at y = 2 in a column whose lowest floor tile is 4 sets offsetY to 2.
    /// </summary>
    public void SnapRoomInsideShip(Room room)
    {
        if (IsWithinShip(room))
        {
            return;
        }

        var worldPositions = room.GetWorldPositions();

        var offsetX = 0;
        var offsetY = 0;

        foreach (var worldPos in worldPositions)
        {
            var gridPos = GetGridPosition(worldPos);
            // Each cell's result replaces the earlier offset for that axis rather than adding to
            // it; -1 from the search means no floor tile was found and leaves the offset alone.
            var minTile = FindMinYTile(gridPos.x + offsetX);
            if (minTile != -1 && gridPos.y + offsetY < minTile)
            {
                offsetY = minTile - gridPos.y;
            }
            else
            {
                var maxTile = FindMaxYTile(gridPos.x + offsetX);
                if (maxTile != -1 && gridPos.y + offsetY > maxTile)
                {
                    offsetY = maxTile - gridPos.y;
                }
            }

            var minXTile = FindMinXTile(gridPos.y + offsetY);
            if (minXTile != -1 && gridPos.x + offsetX < minXTile)
            {
                offsetX = minXTile - gridPos.x;
            }
            else
            {
                var maxXTile = FindMaxXTile(gridPos.y + offsetY);
                if (maxXTile != -1 && gridPos.x + offsetX > maxXTile)
                {
                    offsetX = maxXTile - gridPos.x;
                }
            }
        }

        // Places the room at its stored grid origin plus the offsets, then lets it refresh its
        // grid data.
        room.transform.position = GetWorldPosition(new IntVector2(room.data.gridX + offsetX, room.data.gridY + offsetY));
        room.UpdateGridPosition();
    }

    /// <summary>
    /// Smallest x with a floor tile in row y, after clamping y into the grid. An empty row makes it
    /// step one row toward the middle row and retry; reaching the middle gives -1, which is scanned
    /// only when y starts there. In 32 rows, y = 40 clamps to 31 and rows 31 to 17 are scanned.
    /// Reads the tiles field directly, so Tiles must have been read before.
    /// </summary>
    private int FindMinXTile(int y)
    {
        if (y >= tiles.GetLength(1))
        {
            y = tiles.GetLength(1) - 1;
        }
        else if (y < 0)
        {
            y = 0;
        }

        var centerY = tiles.GetLength(1) / 2;

        var firstLoop = true;
        while (y != centerY || firstLoop)
        {
            firstLoop = false;

            for (var x = 0; x < tiles.GetLength(0); x++)
            {
                if (tiles[x, y])
                {
                    return x;
                }
            }

            if (y < centerY)
            {
                y++;
            }
            else if (y > centerY)
            {
                y--;
            }
            else
            {
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Mirror of FindMinXTile scanning each row from the right, so it returns the largest floor x,
    /// with the same row stepping and -1 rule.
    /// </summary>
    private int FindMaxXTile(int y)
    {
        if (y >= tiles.GetLength(1))
        {
            y = tiles.GetLength(1) - 1;
        }
        else if (y < 0)
        {
            y = 0;
        }

        var centerY = tiles.GetLength(1) / 2;

        var firstLoop = true;
        while (y != centerY || firstLoop)
        {
            firstLoop = false;

            for (var x = tiles.GetLength(0) - 1; x >= 0; x--)
            {
                if (tiles[x, y])
                {
                    return x;
                }
            }

            if (y < centerY)
            {
                y++;
            }
            else if (y > centerY)
            {
                y--;
            }
            else
            {
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Column version of FindMinXTile: the smallest y with a floor tile in column x, stepping
    /// toward the middle column while columns are empty.
    /// </summary>
    private int FindMinYTile(int x)
    {
        if (x >= tiles.GetLength(0))
        {
            x = tiles.GetLength(0) - 1;
        }
        else if (x < 0)
        {
            x = 0;
        }

        var centerX = tiles.GetLength(0) / 2;

        var firstLoop = true;
        while (x != centerX || firstLoop)
        {
            firstLoop = false;

            for (var y = 0; y < tiles.GetLength(1); y++)
            {
                if (tiles[x, y])
                {
                    return y;
                }
            }

            if (x < centerX)
            {
                x++;
            }
            else if (x > centerX)
            {
                x--;
            }
            else
            {
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Largest floor y in column x, with the same clamping, column stepping and -1 rule as
    /// FindMinYTile.
    /// </summary>
    private int FindMaxYTile(int x)
    {
        if (x >= tiles.GetLength(0))
        {
            x = tiles.GetLength(0) - 1;
        }
        else if (x < 0)
        {
            x = 0;
        }

        var centerX = tiles.GetLength(0) / 2;

        var firstLoop = true;
        while (x != centerX || firstLoop)
        {
            firstLoop = false;

            for (var y = tiles.GetLength(1) - 1; y >= 0; y--)
            {
                if (tiles[x, y])
                {
                    return y;
                }
            }

            if (x < centerX)
            {
                x++;
            }
            else if (x > centerX)
            {
                x--;
            }
            else
            {
                return -1;
            }
        }

        return -1;

    }

    /// <summary>
    /// A room is valid when each of its cells is on the floor and holds exactly one room in the
    /// index, and, unless it is a module, a corridor path exists from the bridge's door front to
    /// its own. Modules need no path.
    /// </summary>
    public bool ValidateSingleRoom(Room room)
    {
        var worldPositions = room.GetWorldPositions();
        for (int i = 0; i < worldPositions.Length; i++)
        {
            if (!IsWithinShip(worldPositions[i]) || CountRoomsAtPosition(worldPositions[i]) != 1)
            {
                return false;
            }
        }

        if (room.data.roomType.GetCategory() != RoomCategory.MODULE)
        {
            var doorFront1 = Bridge.data.GetDoorFrontPositionInGrid();
            var doorFront2 = room.data.GetDoorFrontPositionInGrid();
            var path = CorridorPathfinder.Search(doorFront1, doorFront2);

            if (path == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Creates the room, parents it under RoomContainer keeping its world position, drops the Rooms
    /// cache and marks the pathfinder dirty; corridors are not redrawn here.
    /// </summary>
    public Room BuildNewRoom(RoomData roomData)
    {
        var room = Room.NewRoom(roomData, this);
        room.transform.SetParent(RoomContainer.transform, true);
        rooms = null;
        CorridorPathfinder.MustUpdate();

        return room;
    }

    /// <summary>
    /// Moves the ship to the origin, then enables the ship-level and per-room build or fight
    /// components that the scene needs; an unknown scene throws. Floaters and ability icons are
    /// refreshed for every room at the end.
    /// </summary>
    public void SetupForScene()
    {
        var scene = SceneController.Instance.CurrentScene;

        if(NormalExhaustContainer != null)
            NormalExhaustContainer.gameObject.SetActive(scene == Scene.FIGHT || scene == Scene.SCOUT); 

        transform.position = Vector3.zero;
        transform.localEulerAngles = Vector3.zero;

        switch (scene)
        {
            case Scene.BUILD:
                BuildShip.enabled = true;
                FightShip.enabled = false;
                foreach (var room in Rooms)
                {
                    room.FightRoom.enabled = false;
                    room.BuildRoom.enabled = true;
                }

                SetRoofEnabled(false);
                break;
            // Each room's build state is checked before its fight component starts, and the enemy
            // ship's heroes are assigned to rooms before the ship is positioned for battle.
            case Scene.FIGHT:
                BuildShip.enabled = false;
                FightShip.enabled = true;

                foreach (var room in Rooms)
                {
                    room.BuildRoom.CheckBuildState();
                    room.BuildRoom.enabled = false;
                    room.FightRoom.enabled = true;
                    room.FightRoom.Init();
                }

                SceneController.Instance.EnemyShip.AssignHeroesToRooms();

                fightShip.PositionShipForBattle();

                break;
            case Scene.STARMAP:
            case Scene.EXPEDITION:
            case Scene.ALLIANCEWAR:
                BuildShip.enabled = false;
                FightShip.enabled = false;

                foreach (var room in Rooms)
                {
                    room.BuildRoom.enabled = false;
                    room.FightRoom.enabled = false;
                }

                break;

            case Scene.LEVELEDITOR:
                BuildShip.enabled = false;
                FightShip.enabled = false;

                foreach (var room in Rooms)
                {
                    room.BuildRoom.enabled = false;
                    room.FightRoom.enabled = false;
                }
                break;

            // Only a non-player ship is set up here: its fight rooms and FightShip are initialised
            // and the enemy crew's CrewMember scripts enabled, while the BuildShip, FightShip and
            // room components themselves stay disabled.
            case Scene.SCOUT:
                BuildShip.enabled = false;
                FightShip.enabled = false;

                if (!isPlayer)
                {
                    foreach (var room in Rooms)
                    {
                        room.BuildRoom.enabled = false;
                        room.FightRoom.enabled = false;
                        room.FightRoom.Init();
                    }

                    fightShip.Init();

                    var crew = SceneController.Instance.EnemyShip.FightShip.Crew;
                    if (crew != null)
                    {
                        foreach (var t in crew)
                        {
                            t.gameObject.GetComponent<CrewMember>().enabled = true;
                        }
                    }

                }
                break;

            case Scene.GACHA:
                BuildShip.enabled = false;
                FightShip.enabled = false;

                foreach (var room in Rooms)
                {
                    room.FightRoom.enabled = false;
                    room.BuildRoom.enabled = false;
                }
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (var room in Rooms)
        {
            room.UpdateFloaterPosition(true, true);
            room.UpdateAbilityIcon();
        }
    }

    /// <summary>
    /// Posts the new room, paying the rest with premium currency when asked, with the room marked
    /// pending during the request. On failure the room object, its data entry and its corridors are
    /// removed locally, data is resynced and the coroutine throws. On success the server id is
    /// stored and the build date back-computed: 30 seconds since build gives now minus 30 s.
    /// </summary>
    public IEnumerator NewRoomNetwork(Room newRoom, bool usePremiumForRest, CurrencyBag paid)
    {
        var url = usePremiumForRest ? Properties.instance.urls.client.rooms.createRoomRestWithPremium : Properties.instance.urls.client.rooms.createRoom;
        var www = new TitanWWW(url, newRoom.data);
        newRoom.requestPending = true;
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        newRoom.requestPending = false;

        if (!www.answer.isSuccess)
        {
            BuildUi.Instance.WorldInput.Deselect();

            // Detaching before the deferred Destroy keeps the room out of the Rooms rescan that
            // UpdateCorridors does below.
            newRoom.transform.parent = null;
            newRoom.StopAllRoomCoroutines();

            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, false);
            Destroy(newRoom.gameObject);
            newRoom.ParentShip.ShipController.RoomDatas.Remove(newRoom.data);
            newRoom.ParentShip.Rooms = null;
            newRoom.ParentShip.UpdateCorridors(true);

            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Create_Room"));
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            throw new TitanException("Failed to create room on server " + newRoom.data, www.answer.statusCode);
        }

        var answer = JsonConvert.DeserializeObject<NewRoomAnswer>(www.answer.text);
        
        newRoom.data.roomId = answer.room.roomId;
        newRoom.data.secondsSinceBuild = answer.room.secondsSinceBuild;
        newRoom.data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(answer.room.secondsSinceBuild);

        // The paid cost is recorded under the id the server has just assigned.
        PlayerDataManager.Instance.SetCurrentBuildCost(newRoom.data.roomId, paid);
    }

    /// <summary>
    /// Requests an upgrade by room id, with premium for missing resources when asked; the wait is
    /// started on SceneController. On failure the room is checked against the server, data resynced
    /// and it throws; on success the upgrade start time is back-computed from secondsSinceUpgrade.
    /// </summary>
    public IEnumerator UpgradeRoomNetwork(Room room, bool usePremiumForMissingResources)
    {
        room.requestPending = true;
        var url = string.Format(usePremiumForMissingResources ? Properties.instance.urls.client.rooms.upgradeRoomRestWithPremium : Properties.instance.urls.client.rooms.upgradeRoom, room.data.roomId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        room.requestPending = false;
        if (!www.answer.isSuccess)
        {
            room.CheckConsistencyWithServer();

            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Start_Room_Upgrade"));

            throw new TitanException("Couldn't upgrade " + room.data + " on the server", www.answer.statusCode);
        }
        var answer = JsonConvert.DeserializeObject<UpgradeAnswer>(www.answer.text);
        room.data.secondsSinceUpgrade = answer.secondsSinceUpgrade;
        room.data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(room.data.secondsSinceUpgrade);

        Analytics.EventRoomStart(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
    }

    /// <summary>
    /// JSON shapes of the server answers; the field names match the response keys that JsonConvert
    /// fills them from.
    /// </summary>
    public class NewRoomAnswer
    {
        public RoomAnswer room;

        public class RoomAnswer
        {
            public string roomId;
            public long secondsSinceBuild;
        }
    }

    private class UpgradeAnswer
    {
        public long secondsSinceUpgrade;
    }

    private class RebuildAnswer
    {
        public long secondsSinceRebuild;
    }

    /// <summary>
    /// Does nothing in the level editor. A room built moments ago may still lack a server id, so
    /// this polls every 0.1 s until one arrives, showing the loading wheel after 5 seconds and
    /// hiding it afterwards. Modules refresh their bonuses before the request.
    /// </summary>
    public IEnumerator MoveRoomNetwork(Room room)
    {
        if (SceneController.Instance.CurrentScene == Scene.LEVELEDITOR)
            yield break;

        // wait for room to be assigned Id if it was moved directly after being construced
        var startTime = Time.time;
        var tooktooLong = false;
        while (string.IsNullOrEmpty(room.data.roomId))
        {
            if (Time.time - startTime > 5 && !tooktooLong)
            {
                CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
                tooktooLong = true;
            }
            yield return new WaitForSeconds(0.1f);
        }

        if (tooktooLong)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, false);
        }

        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            room.SetModuleBonuses();
        }

        var url = string.Format(Properties.instance.urls.client.rooms.moveRoom, room.data.roomId, room.data.gridX, room.data.gridY, room.data.doorPlacement);
        var www = new TitanWWW(url, null, false, false, Properties.instance.urls.client.rooms.moveRoom);

        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        // On failure the room returns to its last confirmed cell and door placement, is snapped
        // inside the ship, corridors are rebuilt, data is resynced and the coroutine throws.
        if (!www.answer.isSuccess)
        {
            Debug.Log("The request was not succesful");
            // The first stored cell of the last confirmed position is used as the placement point.
            room.transform.position = room.ParentShip.GetWorldPosition(new IntVector2(room.lastSuccessfulgridPosition[0].x, room.lastSuccessfulgridPosition[0].y));
            room.data.doorPlacement = room.lastSuccessfulDoorPlacement;
            room.UpdateGridPosition();

            SceneController.Instance.PlayerShip.SnapRoomInsideShip(room);
            room.UpdateFloaterPosition(true, true);
            
            room.ParentShip.CorridorPathfinder.MustUpdate();
            room.ParentShip.UpdateCorridors(false);

            room.CheckConsistencyWithServer();
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Move_Room"));

            throw new TitanException("Could not move " + room.data + " on server.", www.answer.statusCode);
        }

        // On success the current door placement and cells become the confirmed values used for the
        // next rollback.
        room.lastSuccessfulDoorPlacement = room.data.doorPlacement;
        room.lastSuccessfulgridPosition = room.data.GetGridPositions();
    }

    //AW only: Need this to be able to clear rooms and call CheckShipUpgrade properly
    public void Clear()
    {
        // Empties the room data, then keeps only the first bridge object: it is reset to level 1
        // at a fixed grid spot and door placement, re-initialised and re-added as the only data
        // entry. Every other room is destroyed at once, after deselecting it in the build scene.
        ShipController.RoomDatas.Clear();
        rooms = null;

        var bridgeIsSet = false;
        foreach (var room in Rooms)
        {
            if (room.data.roomType == RoomType.BRIDGE && !bridgeIsSet)
            {
                room.data.upgradeLevel = 1;
                room.data.destroyed = false;
                room.data.buildFinished = true;
                room.data.gridX = 16;
                room.data.gridY = 16;
                room.data.doorPlacement = 6;
                room.Init(room.data, this);
                ShipController.RoomDatas.Add(room.data);
                bridgeIsSet = true;
            }
            else
            {
                if (SceneController.Instance.CurrentScene == Scene.BUILD && room.BuildRoom.Selected)
                    BuildUi.Instance.WorldInput.Deselect();
                // DestroyImmediate removes the object now, unlike Destroy, so the Rooms rescan
                // below no longer finds it.
                DestroyImmediate(room.gameObject);
            }
        }
        rooms = null;
        // The ship type is re-checked before corridors are redrawn, since a type change replaces
        // the model and floor plan.
        CheckShipUpgrade();
        UpdateCorridors(false);
    }

    /// <summary>
    /// Removes a room's data and object immediately and redraws corridors; the ship type is
    /// re-checked only for non-bridge rooms. For the bridge it logs an error and still performs the
    /// removal.
    /// </summary>
    public void DebugRemoveRoom(Room room)
    {
        if(room.data.roomType == RoomType.BRIDGE)
        {
            Debug.LogError("Can't remove the bridge");
        }

        ShipController.RoomDatas.Remove(room.data);

        if (SceneController.Instance.CurrentScene == Scene.BUILD && room.BuildRoom.Selected)
            BuildUi.Instance.WorldInput.Deselect();
        DestroyImmediate(room.gameObject);

        rooms = null;
        if(room.data.roomType != RoomType.BRIDGE)
            CheckShipUpgrade();
        UpdateCorridors(false);
    }

    /// <summary>
    /// Moves the ship back to the origin before loading, so the model and rooms are built around
    /// the origin.
    /// </summary>
    public void LoadFromData(ShipData shipDataIn)
    {
        transform.position = Vector3.zero;
        transform.rotation = Quaternion.Euler(Vector3.zero);
        ShipController.ShipData = shipDataIn;
        Load();
    }

    /// <summary>
    /// Covers every floor cell that is neither a corridor nor a room cell with a pooled ceiling
    /// tile, offset by (1, 0.8, 1) from the cell's world position, merges them into one mesh and
    /// returns the tiles to the pool.
    /// </summary>
    public void BuildCeiling(Dictionary<IntVector2, GraphNode> corridors)
    {
        Destroy(CeilingContainer);
        CeilingContainer = new GameObject();
        CeilingContainer.transform.SetParent(transform);
        CeilingContainer.transform.localPosition = Vector3.zero;
        CeilingContainer.transform.localRotation = Quaternion.identity;
        CeilingContainer.name = "CeilingContainer";

        var gWidth = Tiles.GetLength(0);
        var gHeight = Tiles.GetLength(1);
        var gridPos = new IntVector2();

        List<GameObject> ceilingTiles = new List<GameObject>();

        var rooms = ShipController.RoomDatas;
        // Room cells come from the data list; each floor cell is checked against this list by a
        // linear Contains.
        List<IntVector2> roomTilePositions = new List<IntVector2>();
        for (int i = 0; i < rooms.Count; i++)
        {
            roomTilePositions.AddRange(rooms[i].GetGridPositions());
        }

        for (int x = 0; x < gWidth; ++x)
        {
            for (int y = 0; y < gHeight; ++y)
            {
                gridPos.x = x;
                gridPos.y = y;
                var worldPos = GetWorldPosition(gridPos);
                if (tiles[x, y] && !corridors.ContainsKey(gridPos) && !roomTilePositions.Contains(gridPos))
                {
                    var ceilingTileInstance = ObjectPoolManager.Instance.Get(ceilingTilePrefab);
                    ceilingTileInstance.transform.SetParent(CeilingContainer.transform);
                    ceilingTileInstance.transform.position = worldPos + new Vector3(1.0f, 0.8f, 1.0f);
                    ceilingTiles.Add(ceilingTileInstance);
                    ceilingTileInstance.transform.localRotation = Quaternion.identity;
                }
            }
        }

        var mergePref = CeilingContainer.GetComponent<MeshMerger>() ?? CeilingContainer.AddComponent<MeshMerger>();
        mergePref.Merge();

        for (int j = 0; j < ceilingTiles.Count; j++)
        {
            ceilingTiles[j].GetComponent<MeshRenderer>().enabled = true;
            ObjectPoolManager.Instance.Reset(ceilingTiles[j]);
        }
    }

    /// <summary>
    /// Tries positions column by column across the grid span around the ship origin until every
    /// room validates. A 32-wide grid at the origin with a room 3 wide tries i from -16 to 12. At
    /// each spot a failing room gets one door toggle, and the spot is skipped if that fails.
    /// Returns false when nothing works, leaving the room at the last spot tried.
    /// </summary>
    public bool FitRoomInShip(Room room, bool saveToogleOnServer)
    {
        var width = GridWidth;
        var height = GridHeight;
        var shipOrigin = transform.position;
        var height0 = room.transform.position.y;
        var roomSize = room.data.roomType.Size();

        for (int i = Mathf.RoundToInt(shipOrigin.x - width / 2); i < shipOrigin.x + width / 2 - roomSize.x; i++)
        {
            for (int j = Mathf.RoundToInt(shipOrigin.y - height / 2); j < shipOrigin.y + height / 2 - roomSize.y; j++)
            {
                room.transform.position = new Vector3(i, height0, j);
                room.UpdateGridPosition();
                CorridorPathfinder.MustUpdate();

                if (!ValidateSingleRoom(room))
                    if (!room.ToggleDoor(saveToogleOnServer))
                        continue;

                if (ValidateAllRooms(true, true, saveToogleOnServer))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps a world point to a cell: relative to the ship, floored, then shifted by half the grid
    /// size so the ship's position falls on the centre cell. In a 32 x 32 grid at the origin, x =
    /// -0.5, z = 3.2 gives cell (15, 19). Results outside the grid are not clamped, and ship
    /// rotation is not taken into account.
    /// </summary>
    public IntVector2 GetGridPosition(Vector3 worldPosition)
    {
        worldPosition -= transform.position;

        var halfWidth = GridWidth / 2;
        var halfHeight = GridHeight / 2;

        var posX = Mathf.FloorToInt(worldPosition.x) + halfWidth;
        var posY = Mathf.FloorToInt(worldPosition.z) + halfHeight;

        return new IntVector2(posX, posY);
    }

    /// <summary>
    /// Inverse of GetGridPosition for the cell's lower corner: cell (15, 19) in that grid gives
    /// world (-1, ship y, 3). Both directions use the same truncated half size, so odd grid sizes
    /// round-trip as well.
    /// </summary>
    public Vector3 GetWorldPosition(IntVector2 gridPosition)
    {
        var gOffsetX = -GridWidth / 2;
        var gOffsetY = -GridHeight / 2;
        var shipPosition = transform.position;
        return new Vector3(gridPosition.x + gOffsetX + shipPosition.x, shipPosition.y, gridPosition.y + gOffsetY + shipPosition.z);
    }

    /// <summary>
    /// FightRoom of every SHIELD room; an empty array when there are none.
    /// </summary>
    public FightRoom[] GetShieldRooms()
    {
        var shieldRooms = new List<FightRoom>();
        foreach (var room in Rooms)
        {
            if (room.data.roomType == RoomType.SHIELD)
            {
                shieldRooms.Add(room.FightRoom);
            }
        }
        return shieldRooms.ToArray();
    }

    /// <summary>
    /// Upgrade level of the first RADAR room found, or 0 when the ship has none.
    /// </summary>
    public int GetRadarLevel()
    {
        foreach (var room in Rooms)
        {
            if (room.data.roomType == RoomType.RADAR)
            {
                return room.data.upgradeLevel;
            }
        }

        return 0;
    }

    /// <summary>
    /// Replaces the ship data with the bundled default ship, keeping this ship's name and id,
    /// blanking every room id and pointing rooms at this ship, then pushes it to the admin endpoint
    /// and throws on failure. The ship objects are not rebuilt here.
    /// </summary>
    public void DebugSetToTutorialState()
    {
        var defaultShipJson = ResourceLoader.Instance.Load<TextAsset>("defaultshipdata");
        var defaultShipData = JsonConvert.DeserializeObject<ShipData>(defaultShipJson.text);

        defaultShipData.name = ShipController.ShipName;
        defaultShipData.shipId = ShipController.ShipId;

        for (int i = 0; i < defaultShipData.rooms.Count; i++)
        {
            defaultShipData.rooms[i].roomId = string.Empty;
            defaultShipData.rooms[i].shipId = defaultShipData.shipId;
        }
        ShipController.ShipData = defaultShipData;

        var url = Properties.instance.urls.admin.updateShip;
        var www = new TitanWWW(url, ShipController.ShipData);
        CommunicationUtils.WaitForAdminRequest(www);
        if (!www.answer.isSuccess)
        {
            throw new TitanException("Failded to set ship to tutorial state", www.answer.statusCode);
        }
    }

    /// <summary>
    /// Every room of the given type in Rooms order; an empty list when there are none.
    /// </summary>
    public List<Room> GetAllRoomsOfType(RoomType type)
    {
        var all = new List<Room>();

        foreach (var room in Rooms)
        {
            if (room.data.roomType == type)
                all.Add(room);
        }
        return all;
    }

    /// <summary>
    /// Moves a room's entries in the cell index: removes it from each old cell, ignoring unknown
    /// cells, and adds it to each new cell, creating lists on demand. Either array may be null, so
    /// the same call handles first placement and removal. Emptied cells keep an empty list.
    /// </summary>
    public void UpdateRoomPositions(Room r, IntVector2[] oldPositions, IntVector2[] newPositions)
    {
        IntVector2 gridPos;

        if (oldPositions != null)
        {
            for (int i = 0; i < oldPositions.Length; i++)
            {
                gridPos = oldPositions[i];
				if (roomPositions.ContainsKey(gridPos) && roomPositions[gridPos] != null)
				{
					roomPositions[gridPos].Remove(r);
				}
            }
        }

        if (newPositions != null)
        {
            for (int i = 0; i < newPositions.Length; i++)
            {
                gridPos = newPositions[i];
                if (!roomPositions.ContainsKey(gridPos))
                {
                    roomPositions.Add(gridPos, new List<Room>());
                }
                roomPositions[newPositions[i]].Add(r);
            }
        }
    }

    /// <summary>
    /// Healthy means bridge health of at least 50 and fewer than a quarter of ability rooms
    /// destroyed: 1 destroyed of 8 gives 0.125 and passes, while 2 of 8 gives 0.25 and fails. Each
    /// ability room's build state is checked before its destroyed flag is read.
    /// </summary>
    public bool IsHealthy()
    {
        if (Bridge.data.health < 50)
            return false;

        int totalAbilities = 0;
        int destroyedAbilities = 0;
        for (var i = 0; i < Rooms.Length; i++)
        {
            if (Rooms[i].data.roomType.IsAbility())
            {
                Rooms[i].BuildRoom.CheckBuildState();
                ++totalAbilities;
                if (Rooms[i].data.destroyed)
                    ++destroyedAbilities;
            }
        }

        var destroyedRatio = (float)destroyedAbilities / (float)totalAbilities;
        return destroyedRatio < 0.25f;
    }

    /// <summary>
    /// Sums, over all rooms of a production type, the configured speed at each room's upgrade level
    /// times its module production bonus; two rooms at speeds 10 and 12 with bonuses 1.0 and 1.5
    /// give 10 + 18 = 28. Throws for types that produce no resources.
    /// </summary>
    public float GetProductionSpeed(RoomType type)
    {
        if (!type.IsResourceProduction())
            throw new TitanException("Trying to get production speed for non production room type");

        var speed = 0f;

        foreach (var room in GetAllRoomsOfType(type))
        {
            speed += RoomPropertiesManager.Instance.GetRoomProperties(type).upgradeValues[room.data.upgradeLevel].speed * room.ModuleBonuses.production;
        }

        return speed;
    }

    /// <summary>
    /// Replaces FightShip's cannon map and rebuilds the weapon models of all three mounts. The
    /// character mount always gets CanonController scripts, the right mount only on the player's
    /// ship and the left mount only on the enemy's.
    /// </summary>
    public void SetupCanons()
    {
        var canons = new Dictionary<RoomType, CanonController>();
        FightShip.Canons = canons;

        //character weapons

        var container = model.transform.Find("WeaponsC");
        WeaponsC = new List<GameObject>();
        SetupCanonSide(container, true, WeaponsC);

        //right side weapons (friendly side)

        container = model.transform.Find("WeaponsR");
        WeaponsR = new List<GameObject>();
        SetupCanonSide(container, isPlayer, WeaponsR);

        //left side weapons (enemy side)

        container = model.transform.Find("WeaponsL");
        WeaponsL = new List<GameObject>();
        SetupCanonSide(container, !isPlayer, WeaponsL);
    }

    /// <summary>
    /// Each mount whose name prefix before '_', upper-cased, names a RoomType is emptied; if the
    /// ship has rooms of that type it then gets that type's weapon prefab, scaled by the highest
    /// requirement among those rooms. Requirements up to 10 with the best room at 4 scale by 1 +
    /// 0.5 * 0.4 = 1.2. Mounts with unknown names are left untouched.
    /// </summary>
    private void SetupCanonSide(Transform weaponContainer, bool addScript, List<GameObject> canons)
    {
        foreach (Transform weapon in weaponContainer)
        {
            var roomName = weapon.name.Split('_')[0].ToUpper();
            if (!Enum.IsDefined(typeof(RoomType), roomName))
            {
                continue;
            }
            var roomType = (RoomType)Enum.Parse(typeof(RoomType), roomName, true);


            // Children are unparented right after Destroy because Destroy is deferred; without
            // that childCount would never drop and the loop would not end.
            while (weapon.childCount > 0)
            {
                Destroy(weapon.GetChild(0).gameObject);
                weapon.GetChild(0).parent = null;
            }


            var upgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(roomType).upgradeValues;
            var levelToSet = 0;
            // The requirement of the last upgrade entry serves as the maximum when scaling.
            var maxLevel = upgradeValues[upgradeValues.Length - 1].requirement;
            var foundRooms = new List<FightRoom>();

            foreach (var room in Rooms)
            {
                if (room.data.roomType == roomType)
                {
                    foundRooms.Add(room.FightRoom);

                    if (upgradeValues[room.data.upgradeLevel].requirement > levelToSet)
                    {
                        levelToSet = upgradeValues[room.data.upgradeLevel].requirement;
                    }
                }
            }

            if (foundRooms.Count <= 0)
            {
                continue;
            }

            var canonSetupPrefab = ResourceLoader.Instance.Load<GameObject>("Weapons/Prefabs/" + roomType + "/" + roomType + "_lvl01_A");

            if(canonSetupPrefab == null)
            {
                Debug.LogWarning("No canon prefab found for " + roomType);
                continue;
            }

            var canonSetupObject = Instantiate(canonSetupPrefab);
            canonSetupObject.transform.SetParent(weapon);
            canonSetupObject.transform.localPosition = Vector3.zero;
            canonSetupObject.transform.localRotation = Quaternion.identity;
            canonSetupObject.transform.localScale = canonSetupObject.transform.localScale * ( 1 + (maxWeaponScale - 1) * ((float)levelToSet / (float)maxLevel) );

            // Red ships get the red weapon material on every renderer, inactive ones included.
            var shipIsBlue = isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
            if (!shipIsBlue)
            {
                Material mat = ResourceLoader.Instance.Load<Material>("Weapons/Materials/Weapons_R");
                var renderers = canonSetupObject.GetComponentsInChildren<Renderer>(true);

                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].sharedMaterial = mat;
                }
            }

            canons.Add(canonSetupObject);
            // Weapon models are visible only in the fight and scout scenes.
            canonSetupObject.SetActive(SceneController.Instance.CurrentScene == Scene.FIGHT || SceneController.Instance.CurrentScene == Scene.SCOUT);

            // Canons keys on room type, and Dictionary.Add throws on a repeated key, so a room
            // type can have only one scripted mount per SetupCanons call.
            if (addScript)
            {
                var canonController = canonSetupObject.AddComponent<CanonController>();
                FightShip.Canons.Add(roomType, canonController);
                canonController.Init(foundRooms.ToArray(), soundMixerGroup, this, roomType);
            }
        }
    }

    /// <summary>
    /// Maps each research type to the key of its value in the armory research data that GetPower
    /// reads; an unlisted type throws.
    /// </summary>
    public string ArmoryResearchTypeToValueString(ArmoryResearchType researchType)
    {
        switch (researchType)
        {
            case ArmoryResearchType.EXPLOSIVE_SHELLS:
                return "physical_damage_factor";
            case ArmoryResearchType.HARDENED_HULL:
                return "bridge_hp_factor";
            case ArmoryResearchType.HULLBREAKER:
                return "bridge_damage_factor";
            case ArmoryResearchType.MEGASHIELDS:
                return "shield_hp_factor";
            case ArmoryResearchType.REINFORCED_WALLS:
                return "room_hp_factor";
            case ArmoryResearchType.SHIELD_PIERCING:
                return "pierce_damage_factor";
            case ArmoryResearchType.SHOCK_SHOTS:
                return "room_damage_factor";
            case ArmoryResearchType.SUPERCHARGE:
                return "energy_damage_factor"; 
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Small mutable pair used by GetPower to carry a room type and its power.
    /// </summary>
    public class Pair<T, U>
    {
        public Pair()
        {
        }

        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; set; }
        public U Second { get; set; }
    };

    /// <summary>
    /// Returns EnemyPower when set. Otherwise it sums six parts: hero power, bridge, ability rooms
    /// with a matching hero, ability rooms without one, armory research and turrets, each times its
    /// configured factor. The total is then adjusted by how far this mix is from the ideal ratio
    /// for the bridge level and rounded to an int.
    /// </summary>
    public int GetPower()
    {
        if (EnemyPower != null)
            return EnemyPower.Value;


        var heroWithAbilitiesPower = 0f;
        float bridgePower = 0;
        float assignedRoomPower = 0;
        float unassignedRoomPower = 0;
        float armoryPower = 0;
        float turretPower = 0;
        var armoryBasePower = GameSettingsManager.Instance.GameSettings.powerFormulaSettings.armoryPowerBase;
        var armoryPowerConstant = GameSettingsManager.Instance.GameSettings.powerFormulaSettings.armoryPowerConstant;

        foreach (var armoryUpgrade in ShipController.ShipData.ArmoryUpgrades)
        {
            if (armoryUpgrade.Value > 0)
            {
                // Each research adds base^((value - start) * percentPerLevel) + value * constant,
                // with start 1 (0 for explosive shells) and 50 per level (100 for megashields).
                // Base 1.01, value 1.1, start 1, 50 per level and constant 10 give 1.01^5 ≈ 1.051
                // plus 11, about 12.05.
                var percentPerLevel = 50;
                if (armoryUpgrade.Key == ArmoryResearchType.MEGASHIELDS)
                {
                    percentPerLevel = 100;
                }
                
                var valueString = ArmoryResearchTypeToValueString(armoryUpgrade.Key);

                var researchLevel = ShipController.ShipData.ArmoryUpgrades[armoryUpgrade.Key];
                var researchUpgradeStep = ArmoryManager.GetResearchArmoryData()[armoryUpgrade.Key][researchLevel];
                var value = researchUpgradeStep.values[valueString];

                var iniVal = 1f;
                if (armoryUpgrade.Key == ArmoryResearchType.EXPLOSIVE_SHELLS)
                {
                    iniVal = 0;
                }
                armoryPower += Mathf.Pow(armoryBasePower, (value - iniVal) * percentPerLevel) + value * armoryPowerConstant;

            }
        }

        turretPower = calcTurretPower();

        List<Room> heroOnlyRooms = new List<Room>();

        // Ability rooms form the pool that heroes are matched against; the bridge adds its own
        // power, and other room types add nothing here beyond the turrets counted above.
        foreach (var room in Rooms)
        {
            if (room.data.roomType.IsAbility())
            {
                heroOnlyRooms.Add(room);
            }
            else if (room.data.roomType == RoomType.BRIDGE)
            {
                bridgePower += calcRoomPower(room);
            }
        }


        List<Pair<RoomType, float>> roomPowers = new List<Pair<RoomType, float>>();

        foreach (var room in heroOnlyRooms)
        {
            roomPowers.Add(new Pair<RoomType, float>(room.data.roomType, calcRoomPower(room)));
        }

        // Sorted ascending by power; the matching loop scans from the end, so each hero takes the
        // strongest remaining room of its type.
        roomPowers = roomPowers.OrderBy(o => o.Second).ToList();

        // Heroes come from the whole inventory rather than the ship's active crew, minus trait and
        // XP heroes, and are taken strongest first.
        List<Hero> allHeroes = new List<Hero>(HeroSelectionLine.Instance.HeroInventory);
        if (allHeroes == null)
            return 0;

        for (int i = allHeroes.Count - 1; i >= 0; i--)
        {
            if (allHeroes[i].GetCategory() == HeroCategory.TRAIT_HERO || allHeroes[i].GetCategory() == HeroCategory.XP_HERO)
            {
                allHeroes.RemoveAt(i);
            }
        }

        allHeroes = allHeroes.OrderByDescending(o => o.GetPowerForHero()).ToList();
        // Up to 100 heroes count in the level editor; elsewhere the cap is the player's normal
        // plus premium combat slots.
        var totalNoOfHeroes = 100;

        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            totalNoOfHeroes = PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots;
        }

        var totalNoOfHeroesAssigned = 0;
        // assume that all heroes are good for their assigned position 

        foreach (var hero in allHeroes)
        {
            for (int i = roomPowers.Count - 1; i >= 0; i--)
            {
                if (hero.GetRoomType() == roomPowers[i].First)
                {
                    totalNoOfHeroesAssigned++;
                    heroWithAbilitiesPower += hero.GetPowerForHero();
                    assignedRoomPower += roomPowers[i].Second;
                    roomPowers.RemoveAt(i);
                    break;
                }
            }
            // Heroes with no free room of their type are skipped without using up a slot.
            if (totalNoOfHeroesAssigned >= totalNoOfHeroes) break;
        }

        if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            var totalSlots = PlayerDataManager.Instance.getTotalNumberOfCombatSlots();
            // Outside the level editor hero power is scaled by the factor for the player's total
            // combat slots.
            heroWithAbilitiesPower *= getHeroNumberFactor(totalSlots);
        } else if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
        {
            heroWithAbilitiesPower *= getHeroNumberFactor(allHeroes.Count);
        }

        // Ability rooms left without a hero count as unassigned room power.
        foreach (var remainingRoom in roomPowers)
        {
            unassignedRoomPower += remainingRoom.Second;
        }

        int enemyPower = (int)Math.Round(GetAdjustedPowerComparedToIdealRatio(
            heroWithAbilitiesPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.heroes,
            bridgePower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.bridge,
            assignedRoomPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.assignedRooms,
            unassignedRoomPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.unassignedRooms,
            armoryPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.armory,
            turretPower * GameSettingsManager.Instance.GameSettings.powerFormulaSettings.powerFactors.autoTurret));
        return enemyPower;
    }

    /// <summary>
    /// Linear interpolation between the min and max scaling factors by hero count, not clamped, so
    /// counts outside the range extrapolate. Factors 0.8 to 1.2 over 2 to 6 heroes give 0.8 + (4 -
    /// 2) * 0.4 / 4 = 1.0 for four heroes.
    /// </summary>
    public float getHeroNumberFactor(int numberOfHeroes)
    {
        var powerFormulaSettings = GameSettingsManager.Instance.GameSettings.powerFormulaSettings;
        var minScalingFactor = powerFormulaSettings.minScalingNoOfHeroes;
        var maxScalingFactor = powerFormulaSettings.maxScalingNoOfHeroes;
        var minScalingHeroes = powerFormulaSettings.minHeroes;
        var maxScalingHeroes = powerFormulaSettings.maxHeroes;

        return minScalingFactor + ((numberOfHeroes - minScalingHeroes) * (maxScalingFactor - minScalingFactor) / (maxScalingHeroes - minScalingHeroes));
    }

    /// <summary>
    /// Compares each part's share of the total with the ideal share for the bridge level. Each
    /// absolute share difference is weighted by its ideal share, and the doubled sum is subtracted
    /// from 1. That factor places a power ratio between the configured min and max, going beyond
    /// them when it leaves 0 to 1, and the total is multiplied by that ratio.
    /// </summary>
    private float GetAdjustedPowerComparedToIdealRatio(float heroesPower, float bridgePower,
            float assignedRoomsPower, float unassignedRoomsPower, float armoryPower, float turretPower)
    {
        var powerFormulaSettings = GameSettingsManager.Instance.GameSettings.powerFormulaSettings;

        //---------------------------------
        //1. find the different power ratios
        //---------------------------------

        var totalPower = heroesPower + bridgePower + assignedRoomsPower + unassignedRoomsPower + armoryPower + turretPower;
        var heroesRatio = heroesPower / totalPower;
        var bridgeRatio = bridgePower / totalPower;
        var assignedRoomsRatio = assignedRoomsPower / totalPower;
        var unassignedRoomsRatio = unassignedRoomsPower / totalPower;
        var armoryRatio = armoryPower / totalPower;
        var autoTurretRatio = turretPower / totalPower;

        //---------------------------------
        //2. find the desired power ratios
        //---------------------------------

        //find the bridge level of the enemy
        int bridgeLevel = 0;
        // Reads the rooms field rather than Rooms, so the room cache must already be filled;
        // GetPower reads Rooms before calling this.
        foreach (var room in rooms)
        {
            if (room.data.roomType == RoomType.BRIDGE)
            {
                bridgeLevel = room.data.upgradeLevel;
            }
        }

        //find all the ideal ratios for the current bridge level, then find the best one
        GameSettings.IdealRatioMap idealRatio = null;
        // When several ranges contain the bridge level the last one listed wins; when none does,
        // it throws.
        foreach (var ideal in powerFormulaSettings.idealRatios)
        {
            if (bridgeLevel >= ideal.MinLevel && bridgeLevel <= ideal.MaxLevel)
            {
                idealRatio = ideal;
            }
        }

        if (idealRatio == null)
        {
            string message = "GetAdjustedPowerComparedToIdealRatio - Did not find an ideal ratio for bridge level : " + bridgeLevel;
            throw new TitanException(message);
        }

        // Ideal weights are turned into shares of their sum; weights 4, 2, 3, 1 and 0 give a hero
        // share of 0.4.
        var totalIdealPower = idealRatio.Heroes + idealRatio.Bridge + idealRatio.AssignedRooms + idealRatio.UnassignedRooms + idealRatio.Armory;
        var idealHeroesRatio = idealRatio.Heroes / totalIdealPower;
        var idealBridgeRatio = idealRatio.Bridge / totalIdealPower;
        var idealAssignedRoomsRatio = idealRatio.AssignedRooms / totalIdealPower;
        var idealUnassignedRoomsRatio = idealRatio.UnassignedRooms / totalIdealPower;
        var idealArmoryRatio = idealRatio.Armory / totalIdealPower;
        var idealautoTurretRatio = idealRatio.AutoTurret / totalIdealPower;

        //---------------------------------
        //3. compare the power ratios
        //---------------------------------

        var heroesDelta = Math.Abs(idealHeroesRatio - heroesRatio);
        var bridgeDelta = Math.Abs(idealBridgeRatio - bridgeRatio);
        var assignedRoomsDelta = Math.Abs(idealAssignedRoomsRatio - assignedRoomsRatio);
        var unassignedRoomsDelta = Math.Abs(idealUnassignedRoomsRatio - unassignedRoomsRatio);
        var armoryDelta = Math.Abs(idealArmoryRatio - armoryRatio);
        var autoTurretDelta = Math.Abs(idealautoTurretRatio - autoTurretRatio);

        var heroesModifier = heroesDelta * idealHeroesRatio;
        var bridgeModifier = bridgeDelta * idealBridgeRatio;
        var roomModifier = assignedRoomsDelta * idealAssignedRoomsRatio;
        var unassignedRoomModifier = unassignedRoomsDelta * idealUnassignedRoomsRatio;
        var armoryModifier = armoryDelta * idealArmoryRatio;
        var autoTurretModifier = autoTurretDelta * idealautoTurretRatio;

        // If heroes make up 0.3 of the total against an ideal 0.4 and every other share matches,
        // heroesModifier is 0.1 * 0.4 = 0.04, totalModifier 0.08 and factor 0.92.
        var totalModifier = 2 * (heroesModifier + bridgeModifier + roomModifier + unassignedRoomModifier + armoryModifier + autoTurretModifier);

        //---------------------------------
        //4. modify and return result
        //---------------------------------

        var factor = 1 - totalModifier;
        var powerRatio = powerFormulaSettings.minScalingPowerRatio + ((powerFormulaSettings.maxScalingPowerRatio - powerFormulaSettings.minScalingPowerRatio) * (factor));

        return totalPower * powerRatio;
    }



    /// <summary>
    /// Sums the configured power of every TURRET room at its upgrade level; 0 when there are none.
    /// </summary>
    private float calcTurretPower()
    {
        float power = 0;

        foreach (var room in Rooms)
        {
            if (room.data.roomType == RoomType.TURRET)
            {
                power += RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).power;
            }
        }

        return power;
    }

    /// <summary>
    /// Bridge power grows as 1.3 to the upgrade level, so level 3 gives 2.197; other rooms grow as
    /// 1.2 to the requirement at their level, so requirement 2 gives 1.44.
    /// </summary>
    private float calcRoomPower(Room r)
    {
        if (r.data.roomType == RoomType.BRIDGE)
        {
            return (float)Mathf.Pow(1.3f, r.data.upgradeLevel);
        }

        var reqDMG = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(r.data.roomType, r.data.upgradeLevel).requirement;

        return (float)Mathf.Pow(1.2f, reqDMG);
    }

    /// <summary>
    /// Shows or hides the Ship_Top object found in UpdateShipModel.
    /// </summary>
    public void SetRoofEnabled(bool setEnabled)
    {
        top.SetActive(setEnabled);
    }

    /// <summary>
    /// The fade runs on SceneController, so it is tied to that object's lifetime rather than this
    /// ship's.
    /// </summary>
    public void FadeRoofAlpha(float newAlpha, float duration = 0)
    {
        SceneController.Instance.StartCoroutine(fadeRoofAlphaInternal(newAlpha, duration));
    }

    /// <summary>
    /// Shows the roof, then fades linearly from its current alpha: 1 to 0 over 0.5 s is 0.5 at 0.25
    /// s. Scout ships set a white roof colour with that alpha, other ships pass it to the skin.
    /// With zero duration only the final check runs, and a target of 0.0001 or less hides the roof
    /// again.
    /// </summary>
    IEnumerator fadeRoofAlphaInternal(float newAlpha, float duration)
    {
        SetRoofEnabled(true);
        if (duration > 0)
        {
            var startTime = Time.time;
            var startAlpha = roofRenderer.material.color.a;
            while (Time.time < startTime + duration)
            {
                roofRenderer.material.color = new Color(1,1,1, startAlpha + (newAlpha - startAlpha) * ((Time.time - startTime) / duration));
                float currentAlpha = startAlpha + (newAlpha - startAlpha) * ((Time.time - startTime) / duration);
                if (ShipController.ShipType == ShipType.SCOUT)
                {
                    roofRenderer.material.color = new Color(1, 1, 1, currentAlpha);
                }
                else
                {
                    skinController.SetFade(currentAlpha);
                }
                yield return new WaitForEndOfFrame();
            }
        }

        if (newAlpha <= 0.0001f)
        {
            SetRoofEnabled(false);
        }
    }

    /// <summary>
    /// Returns the ship's normal crew, except for the player's ship at an expedition location,
    /// where the current expedition's list is returned and created empty if missing. The returned
    /// list is the live one, so adding to it changes the crew.
    /// </summary>
    public List<Hero> GetActiveHeroes()
    {
        if (!isPlayer || SceneController.Instance.CurrentLocation == null || !SceneController.Instance.CurrentLocation.IsExpedition())
        {
            return activeHeroes;
        }

        if (!expeditionActiveHeroes.ContainsKey(SceneController.Instance.CurrentExpeditionId))
        {
            expeditionActiveHeroes.Add(SceneController.Instance.CurrentExpeditionId, new List<Hero>());
        }

        return expeditionActiveHeroes[SceneController.Instance.CurrentExpeditionId];
    }

    /// <summary>
    /// Appends to whichever list GetActiveHeroes returns and, during an expedition, saves that
    /// expedition's hero ids at once.
    /// </summary>
    public void AddActiveHero(Hero hero)
    {
        GetActiveHeroes().Add(hero);

        if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            SaveExpeditionheroesIds(SceneController.Instance.CurrentExpeditionId);
        }
    }
    /// <summary>
    /// Removes the hero from the normal crew and from every expedition crew, then refreshes the
    /// build scene's crew display; the changed expedition lists are not written to prefs here.
    /// </summary>
    public void RemoveActiveHero(Hero hero)
    {
        RemoveActiveHero(hero, activeHeroes);
        foreach (var expeditionCrew in expeditionActiveHeroes.Values)
        {
            RemoveActiveHero(hero, expeditionCrew);
        }

        if (SceneController.Instance.CurrentScene == Scene.BUILD)
        {
            BuildShip.UpdateCrewheroes();
        }
    }

    /// <summary>
    /// Matches by hero id, so every entry with that id is removed; matches are collected first
    /// because a list cannot change while it is enumerated. An assigned room is cleared and its
    /// crew object returned to the pool.
    /// </summary>
    private static void RemoveActiveHero(Hero hero, List<Hero> activeHeroes)
    {
        List<Hero> toRemove = new List<Hero>();
        foreach (var activeHero in activeHeroes)
        {
            if (activeHero.checkIdIsEqualTo(hero.GetHeroId()))
            {
                toRemove.Add(activeHero);
            }
        }
        foreach (var removing in toRemove)
        {
            if (removing.GetAssignedRoom() != null)
            {
                removing.GetAssignedRoom().data.heroId = null;
                SceneController.Instance.PlayerShip.BuildShip.crewHeroes.Remove(removing.GetAssignedRoom().FightRoom.crewHero);
                ObjectPoolManager.Instance.Reset(removing.GetAssignedRoom().FightRoom.crewHero.gameObject);
            }

            activeHeroes.Remove(removing);
        }
    }
}
