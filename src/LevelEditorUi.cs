/*
 * Runs a Unity level-editor screen for building ship layouts. Start builds buttons for ship
 * categories, AI difficulty levels and room types, and starts loading room properties and a hero
 * catalogue from the server. Button and key handlers change the ship held by editorShip, then call
 * UpdateUi and UpdateScore to rebuild the armory and hero lines and recompute score and power.
 * Ships move as JSON in three ways: local files under Assets/Resources/EditorShips, a server fetch
 * by the id typed into shipUuidInput, and a server save or create. A batch tool loads many ids,
 * converts each ship, saves it, reloads it and compares snapshots with the CheckConversion
 * methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LevelEditorUi : MonoBehaviour
{
    /// <summary>
    /// Set in Start to whichever instance started last, so other code can reach the editor UI
    /// without a reference.
    /// </summary>
    public static LevelEditorUi Instance;
    public GameObject browser;
    public GridLayoutGroup buildButtonLayout;
    public GridLayoutGroup categoryLayout;
    public GridLayoutGroup aiLevelLayout;
    public Toggle categoryToggle;
    public Toggle aiLevelToggle;
    public InputField aiFactorInput;
    public InputField difficultyInput;
    public LevelEditorShip editorShip;
    public GameObject armoryResearchPrefab;
    public GameObject heroLinePrefab;
    public GameObject emptyButtonPrefab;
    public InputField fightPlayerShip;
    public InputField fileNameInput;
    public Text scoreText;
    public Text powerText;
    public InputField shipNameInput;
    public InputField shipUuidInput;
    public GameObject starFilledPrefab;
    public GameObject starEmptyPrefab;
    public HeroCard heroCardPrefab;
    /// <summary>
    /// Filled in Start by child order. The three grids form the browser's name, level and category
    /// columns. FillBrowser adds one child to each per ship, which keeps the rows lined up.
    /// </summary>
    private GridLayoutGroup browserCategoryGrid;
    private GridLayoutGroup browserLevelGrid;
    private GridLayoutGroup browserNameGrid;
    private Transform heroTypesList;
    /// <summary>
    /// Makes AddHeroClicked build the hero cards only on its first call.
    /// </summary>
    private bool heroButtonsGenerated;
    /// <summary>
    /// Stays null until loadAllHeroes finishes. generateHeroButtons reads it, so the hero picker
    /// needs this coroutine to have finished.
    /// </summary>
    private List<Hero> heroes;
    /// <summary>
    /// One UI line per research type. UpdateUi creates them lazily and later ship loads keep them;
    /// only their texts and colours are refreshed.
    /// </summary>
    private Dictionary<ArmoryResearchType, GameObject> armoryLines = new Dictionary<ArmoryResearchType, GameObject>();
    /// <summary>
    /// Keyed by Hero instance. A loaded ship brings new Hero objects, so updateUIAfterShipLoad
    /// destroys every line and replaces the dictionary before UpdateUi refills it.
    /// </summary>
    private Dictionary<Hero, GameObject> heroLines = new Dictionary<Hero, GameObject>();

    private LevelEditorWorldInput worldInput;

    /// <summary>
    /// Written by LoadServerInternal. The batch loop reads it after yielding on that coroutine,
    /// because a coroutine cannot return a value.
    /// </summary>
    private bool shipLoadSuccess;

    internal void Start()
    {
        Instance = this;
        worldInput = GetComponentInChildren<LevelEditorWorldInput>();

        // Passing true also finds inactive grids. The first three in hierarchy order become the
        // name, level and category columns, so reordering the browser's children in the scene
        // swaps the columns.
        GridLayoutGroup[] grids = browser.GetComponentsInChildren<GridLayoutGroup>(true);
        browserNameGrid = grids[0];
        browserLevelGrid = grids[1];
        browserCategoryGrid = grids[2];

        foreach (ShipCategory category in Enum.GetValues(typeof(ShipCategory)))
        {
            GameObject button = Instantiate(emptyButtonPrefab);
            button.transform.SetParent(categoryLayout.transform);
            button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = category.ToString();
            button.name = string.Format("Category {0} Button", category);
            Button b = button.GetComponent<Button>();
            // The local copy gives each listener its own category value.
            ShipCategory temp = category;
            b.onClick.AddListener(() => { CategoryButtonClicked(temp); });
        }

        foreach (FightAi.AiDifficultyLevel level in Enum.GetValues(typeof(FightAi.AiDifficultyLevel)))
        {
            GameObject button = Instantiate(emptyButtonPrefab);
            button.transform.SetParent(aiLevelLayout.transform);
            button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = level.ToString();
            button.name = string.Format("AI Level {0} Button", level);
            Button b = button.GetComponent<Button>();
            FightAi.AiDifficultyLevel temp = level;
            b.onClick.AddListener(() => { AiLevelButtonClicked(temp); });
        }

        {
            // Orders the build buttons as abilities, then other rooms, then modules and production
            // or storage. Abilities go to the front, production and storage to the end, modules
            // stay where they were appended, and other rooms are inserted at the current ability
            // count. For example, with enum order A (ability), X (other), B (ability): A goes to 0
            // and the count becomes 1, X is inserted at 1, and B moves to the front, giving B, A,
            // X.
            int numAbilityButtons = 0;
            foreach (RoomType roomType in (RoomType[])Enum.GetValues(typeof(RoomType)))
            {
                // The bridge gets no build button. RemoveClicked also refuses to remove it, and
                // LoadServerInternal strips extra copies, so a ship keeps one bridge.
                if (roomType == RoomType.BRIDGE) continue;
                GameObject button = Instantiate(emptyButtonPrefab);
                button.transform.SetParent(buildButtonLayout.transform);
                button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = LocalizationController.instance.Localize("RoomName_" + roomType.ToString().EnumNameToCamelCase());
                button.name = string.Format("Build {0} Button", roomType);
                Button b = button.GetComponent<Button>();
                // ColorBlock is a struct, so the modified copy only takes effect when it is
                // assigned back below.
                ColorBlock bColor = b.colors;
                if (roomType.IsAbility())
                {
                    bColor.normalColor = Color.red;
                    button.transform.SetAsFirstSibling();
                    numAbilityButtons++;
                }
                else if (roomType.IsResourceProduction() || roomType.IsStorage())
                {
                    bColor.normalColor = Color.green;
                    button.transform.SetAsLastSibling();
                }
                else if (roomType.ToString().StartsWith("MODULE"))
                {
                    bColor.normalColor = Color.cyan;
                }
                else
                {
                    bColor.normalColor = Color.blue;
                    button.transform.SetSiblingIndex(numAbilityButtons);
                }

                b.colors = bColor;


                RoomType temp = roomType;
                b.onClick.AddListener(() => { BuildRoomClicked(temp); });
            }
        }
        // ChangeUpgradeLevel, UpdateScore and SaveServerClicked read RoomPropertiesManager, so
        // these need this load to have finished.
        StartCoroutine(RoomPropertiesManager.Instance.Load());

        // The hero card grid stays hidden until AddHeroClicked shows it.
        heroTypesList = transform.Find("HeroSelectionLine/Content/Grid");
        heroTypesList.gameObject.SetActive(false);

        StartCoroutine(loadAllHeroes());
    }

    /// <summary>
    /// Polls SceneController every 0.1 s until the scene is loaded, then requests the hero
    /// inventory. It builds one Hero per hero type with maximum stars, zero XP and every trait at
    /// level 1.
    /// </summary>
    private IEnumerator loadAllHeroes()
    {
        while (!SceneController.Instance.Loaded)
        {
            yield return new WaitForSeconds(0.1f);
        }

        TitanWWW www = new TitanWWW(Properties.instance.urls.client.heroes.getHeroInventory);
        yield return CommunicationUtils.Instance.WaitForRequest(www);
        HeroSelectionLine.AllHeroes answer = JsonConvert.DeserializeObject<HeroSelectionLine.AllHeroes>(www.answer.text);

        heroes = new List<Hero>();

        for (int i = 0; i < answer.heroTypes.Length; i++)
        {
            Hero.HeroType type = answer.heroTypes[i];
            Hero.HeroData data = new Hero.HeroData();
            data.heroType = type;
            data.currentStars = type.maxStars;
            data.xp = 0;
            data.traitLevels = new int[type.traits.Length];
            for (int j = 0; j < data.traitLevels.Length; j++)
            {
                data.traitLevels[j] = 1;
            }
            // Each catalogue hero uses its type id as its hero id.
            data.heroId = type.heroTypeId;


            Hero hero = new Hero(data);
            heroes.Add(hero);
        }

        // Sorting and then reversing leaves the list in the opposite order to HeroComparer.
        heroes.Sort(new Hero.HeroComparer());
        heroes.Reverse();

        Debug.Log("EDITOR LOAD DONE");
    }

    /// <summary>
    /// Creates one card per catalogue hero in the hidden grid. Each card's TitanButton is replaced
    /// by a plain Button whose click adds a hero to the ship.
    /// </summary>
    private void generateHeroButtons()
    {
        for (int i = 0; i < heroes.Count; i++)
        {
            Hero hero = heroes[i];
            HeroCard cardScript = Instantiate(heroCardPrefab);
            cardScript.transform.SetParent(heroTypesList);
            cardScript.gameObject.name = "HeroCard_" + hero.GetHeroType().GetLocalizedName();
            cardScript.UpdateUI(hero, HeroCard.HeroCardType.NORMAL);
            // A copy of the hero data is made once per card, and every click on that card passes
            // the same copy. The catalogue entry is not handed to the editor.
            Hero card = new Hero(new Hero.HeroData(hero.data));
            TitanButton duplicateButton = cardScript.gameObject.GetComponent <TitanButton>();
            // DestroyImmediate removes the component at once rather than at the end of the frame,
            // before the plain Button is added to the same object.
            DestroyImmediate(duplicateButton);
            Button newButton = cardScript.gameObject.AddComponent<Button>();
            newButton.onClick.AddListener(() => { AddSpecificHeroClicked(card); });
        }
    }

    /// <summary>
    /// Shows the chosen level on the dropdown toggle, closes it by clearing isOn, and stores the
    /// level on the ship data.
    /// </summary>
    public void AiLevelButtonClicked(FightAi.AiDifficultyLevel lvl)
    {
        aiLevelToggle.GetComponentInChildren<Text>().text = lvl.ToString();
        aiLevelToggle.isOn = false;
        editorShip.Ship.ShipController.ShipData.aiDifficultyLevel = lvl;
    }

    /// <summary>
    /// Same pattern as AiLevelButtonClicked. Note that the score is recalculated before the new
    /// category is stored.
    /// </summary>
    public void CategoryButtonClicked(ShipCategory cat)
    {
        categoryToggle.GetComponentInChildren<Text>().text = cat.ToString();
        categoryToggle.isOn = false;
        UpdateScore();
        editorShip.Ship.ShipController.ShipCategory = cat;
    }

    public void SetFileName(string fileNameIn, InputField target)
    {
        target.text = fileNameIn;
    }

    public void BuildRoomClicked(RoomType type)
    {
        editorShip.BuildNewRoom(type);
        UpdateScore();
    }

    /// <summary>
    /// The file name is used as a resource path below EditorShips. The uuid field is overwritten
    /// only when the loaded ship has an id; otherwise it keeps its old value.
    /// </summary>
    public void LoadLocalClicked()
    {
        editorShip.Ship.LoadLocal("EditorShips/" + fileNameInput.text);
        editorShip.Ship.SetupForScene();
        if (editorShip.Ship.ShipController.ShipId != null)
        {
            shipUuidInput.text = editorShip.Ship.ShipController.ShipId;
        }
        browser.SetActive(false);
        updateUIAfterShipLoad();
    }

    public void SaveLocalClicked()
    {
        // Copies the name, difficulty and AI factor fields into the ship first, so the saved file
        // contains what is currently typed.
        UpdateOtherShipData();
        editorShip.Ship.SaveLocal("EditorShips/" + fileNameInput.text);
        browser.SetActive(false);
    }

    /// <summary>
    /// With an id in the uuid field, it updates that ship on the server; with an empty field,
    /// CreateShip makes a new ship. Both paths end by reloading the ship whose id is in the field.
    /// </summary>
    public void SaveServerClicked()
    {
        // An empty player id is replaced before the hero loop below copies it to every hero.
        if (string.IsNullOrEmpty(editorShip.Ship.ShipController.ShipData.playerId))
        {
            editorShip.Ship.ShipController.ShipData.playerId = "00000000-0000-0000-0000-000000000000";
        }

        UpdateOtherShipData();


        foreach (var commander in editorShip.Ship.ShipController.ShipData.activeHeroes)
        {
            commander.playerid = editorShip.Ship.ShipController.ShipData.playerId;
            // Heroes whose id starts with NEW_HERO_ are sent with an empty id.
            if (commander.heroId.StartsWith("NEW_HERO_"))
            {
                commander.heroId = string.Empty;
            }
        }

        if (shipUuidInput.text.Length != 0)
        {
            // Quotes and surrounding whitespace are stripped, so an id pasted as a JSON string
            // still matches.
            string guid = shipUuidInput.text.Replace("\"", string.Empty).Trim();
            editorShip.Ship.ShipController.ShipId = guid;
            foreach (RoomData data in editorShip.Ship.ShipController.RoomDatas)
            {
                // Rooms from another ship, for example after loading ship A and typing ship B's
                // id, take the new ship id and lose their room id. Rooms already on this ship keep
                // theirs. Every room's hero id is cleared.
                if (data.shipId != guid)
                {
                    data.shipId = guid;
                    data.roomId = null;
                }
                data.heroId = null;

                // Each module room gets new module data: the bonus is maxEffectRange at its
                // current upgrade level, the module expiry is DateTime.MaxValue and the stardust
                // expiry is the current Titan UTC time.
                if (data.roomType.GetCategory() == RoomCategory.MODULE)
                {
                    UpgradeValue.ModuleRoomUpgradeValue v = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(data.roomType, data.upgradeLevel);
                    data.moduleData = new RoomData.ModuleData();
                    data.moduleData.moduleBonusFactor = (float)v.maxEffectRange;
                    data.moduleData.moduleExpirationDate = DateTime.MaxValue.ToUniversalTime();
                    data.moduleData.stardustExpirationDate = TitanTime.TitanUtcNow();
                }
            }


            // researchLevels is rebuilt from ArmoryUpgrades, with each enum key converted to camel
            // case starting lower case.
            editorShip.Ship.ShipController.ShipData.researchLevels = new Dictionary<string, int>();
            foreach (var key in editorShip.Ship.ShipController.ShipData.ArmoryUpgrades.Keys)
            {
                editorShip.Ship.ShipController.ShipData.researchLevels.Add(key.ToString().EnumNameToCamelCaseStartingLower(), editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[key]);
            }

            editorShip.SaveNetwork();
        }
        else
        {
            CreateShip();
        }

        // On the create path, CreateShip has already put the new id into the field, so this reload
        // fetches the new ship.
        LoadServerClicked();
    }



    /// <summary>
    /// Prepares the ship for creation by clearing room and hero ids, marking every room as built
    /// and not destroyed, and clearing the ship id. It then posts the ship to the admin create
    /// endpoint, writes the returned id into the uuid field and loads the returned data.
    /// </summary>
    private void CreateShip()
    {
        for (int i = 0; i < editorShip.Ship.ShipController.RoomDatas.Count; i++)
        {
            RoomData roomData = editorShip.Ship.ShipController.RoomDatas[i];
            roomData.roomId = string.Empty;
            roomData.heroId = null;
            roomData.buildFinished = true;
            roomData.destroyed = false;
        }
        foreach (var commander in editorShip.Ship.ShipController.ShipData.activeHeroes)
        {
            commander.heroId = string.Empty;
            commander.playerid = editorShip.Ship.ShipController.ShipData.playerId;
        }
        editorShip.Ship.ShipController.ShipId = null;

        string url = Properties.instance.urls.admin.createShip;
        var www = new TitanWWW(url, editorShip.Ship.ShipController.ShipData);
        CommunicationUtils.WaitForAdminRequest(www);
        Debug.Log(TitanTime.TitanNow().ToLocalTime() + " - Save success : " + www.answer.isSuccess);
        ShipData ship = JsonConvert.DeserializeObject<ShipData>(www.answer.text);
        shipUuidInput.text = ship.shipId;
        editorShip.Ship.LoadFromData(ship);
        updateUIAfterShipLoad();
    }

    /// <summary>
    /// int.Parse and float.Parse use the current culture and throw FormatException on an empty or
    /// non-numeric field. Every save path calls this first, so bad input stops the save.
    /// </summary>
    internal void UpdateOtherShipData()
    {
        editorShip.Ship.ShipController.ShipName = shipNameInput.text;
        editorShip.Ship.ShipController.ShipDifficulty = int.Parse(difficultyInput.text);
        editorShip.Ship.ShipController.ShipData.aiDifficultyFactor = float.Parse(aiFactorInput.text);
    }

    public void LoadServerClicked()
    {
        StartCoroutine(LoadServerInternal());
    }

    private IEnumerator LoadServerInternal()
    {
        // Quotes are removed, but the id is not trimmed here.
        string id = shipUuidInput.text.Replace("\"", string.Empty);

        string url = string.Format(Properties.instance.urls.client.getOtherShip, id);

        var www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure the error is logged and the flag is cleared, and the current ship stays
        // loaded.
        if (!www.answer.isSuccess)
        {
            Debug.LogError(www.answer.error);
            shipLoadSuccess = false;
            yield break;
        }
        shipLoadSuccess = true;

        ShipData data = JsonConvert.DeserializeObject<ShipData>(www.answer.text);

        //Remove additional bridges
        int bridgeCount = 0;
        // The loop walks backwards so RemoveAt never shifts an index it has not visited yet. The
        // last bridge in the list is kept. For example, with bridges at 2 and 7, index 7 is
        // counted first and kept, then index 2 becomes the second and is removed.
        for (int k = data.rooms.Count - 1; k >= 0; k--)
        {
            if (data.rooms[k].roomType == RoomType.BRIDGE)
            {
                bridgeCount++;
                if (bridgeCount > 1)
                {
                    Debug.LogWarning("Ship contains more than 1 BRIDGE! - removing redundant Bridge " + data.rooms[k].roomId);
                    data.rooms.RemoveAt(k);
                }
            }
        }

        editorShip.Ship.LoadFromData(data);
        updateUIAfterShipLoad();
    }

    /// <summary>
    /// Destroys all hero lines, because the newly loaded ship brings new Hero keys. It then copies
    /// the name, difficulty and AI factor into the input fields and rebuilds the panels.
    /// </summary>
    private void updateUIAfterShipLoad()
    {
        foreach (GameObject line in heroLines.Values)
        {
            Destroy(line);
        }

        heroLines = new Dictionary<Hero, GameObject>();

        shipNameInput.text = editorShip.Ship.ShipController.ShipName;
        difficultyInput.text = editorShip.Ship.ShipController.ShipDifficulty.ToString();
        aiFactorInput.text = editorShip.Ship.ShipController.ShipData.aiDifficultyFactor.ToString();
        UpdateUi();
        UpdateScore();
    }

    /// <summary>
    /// Marks the pathfinder for update before the corridors are rebuilt, so the corridors take the
    /// toggled door into account.
    /// </summary>
    public void DoorClicked()
    {
        if (worldInput.Selected == null) return;
        worldInput.Selected.ToggleDoor(true);
        editorShip.Ship.CorridorPathfinder.MustUpdate();
        editorShip.Ship.UpdateCorridors(false);
    }

    public void RemoveClicked()
    {
        if (worldInput.Selected == null || worldInput.Selected.data.roomType == RoomType.BRIDGE) return;
        editorShip.RemoveRoom(worldInput.Selected);
        UpdateScore();
    }

    /// <summary>
    /// Tints each room red if it fails validation and white if it passes; setting material.color
    /// gives each renderer its own material instance. Corridors are rebuilt only when every room
    /// passes.
    /// </summary>
    public void ValidateClicked()
    {
        bool newPathFinding = true;
        editorShip.Ship.CorridorPathfinder.MustUpdate();
        foreach (Room room in editorShip.Ship.Rooms)
        {
            Color color;
            if (!editorShip.Ship.ValidateSingleRoom(room))
            {
                color = Color.red;
                newPathFinding = false;
            }
            else
            {
                color = Color.white;
            }
            room.GetComponentInChildren<Renderer>().material.color = color;
        }
        if (newPathFinding)
        {
            editorShip.Ship.UpdateCorridors(false);
        }
        UpdateScore();
    }

    public void DowngradeClicked()
    {
        if (worldInput.Selected == null) return;
        ChangeUpgradeLevel(worldInput.Selected.data.upgradeLevel - 1);
        worldInput.UpdateRoomText();
    }

    public void UpgradeClicked()
    {
        if (worldInput.Selected == null) return;
        ChangeUpgradeLevel(worldInput.Selected.data.upgradeLevel + 1);
        worldInput.UpdateRoomText();
    }

    /// <summary>
    /// Valid levels are 1 to upgradeValues.Length - 1, so index 0 is never chosen. For example,
    /// with Length 6, asking for level 6 or 0 logs a warning and leaves the level unchanged. Bridge
    /// changes also run CheckShipUpgrade, and UpdateUi runs in either case.
    /// </summary>
    public void ChangeUpgradeLevel(int newLevel)
    {
        UpgradeValue.RoomProperties roomProperites = RoomPropertiesManager.Instance.GetRoomProperties(worldInput.Selected.data.roomType);
        if (newLevel <= 0 || newLevel >= roomProperites.upgradeValues.Length)
        {
            RoomType roomupgradeType = worldInput.Selected.data.roomType;
            Debug.LogWarning("Can't upgrade " + roomupgradeType + " to level " + newLevel + ", no upgrade data for this level found");
        }
        else
        {
            worldInput.Selected.data.upgradeLevel = newLevel;
            worldInput.Selected.UpdateModel();
            if (worldInput.Selected.data.roomType == RoomType.BRIDGE)
            {
                editorShip.Ship.CheckShipUpgrade();
            }
        }
        UpdateUi();
    }

    /// <summary>
    /// The score adds 2 per bridge level, plus 1.08 raised to the requirement value of each ability
    /// room's current upgrade level; other rooms add nothing. For example, a level-5 bridge gives
    /// 10 and one ability with requirement 10 gives about 2.159, so the label shows 12 after
    /// truncation.
    /// </summary>
    internal void UpdateScore()
    {
        float score = 0;
        foreach(var room in editorShip.Ship.Rooms)
        {
            if (room.data.roomType == RoomType.BRIDGE)
            {
                score += room.data.upgradeLevel * 2;
            }
            else if (room.data.roomType.IsAbility())
            {
                score += Mathf.Pow(1.08f, RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel].requirement);
            }
        }
        scoreText.text = string.Empty + (int)score;
        // EnemyPower is cleared before the power label reads GetPower.
        editorShip.Ship.EnemyPower = null;
        powerText.text = editorShip.Ship.GetPower().ToString();
    }

    public void RefreshBrowserLocal(InputField target)
    {
        // Scans the project folder on disk for json files, but loads each one through
        // ResourceLoader by its resource name. ships and filenames stay parallel: entry i of each
        // refers to the same file.
        DirectoryInfo dir = new DirectoryInfo("Assets/Resources/EditorShips/");
        FileInfo[] info = dir.GetFiles("*.json");
        List<ShipData> ships = new List<ShipData>();
        List<string> filenames = new List<string>();
        foreach (FileInfo f in info)
        {
            string name = f.Name;
            filenames.Add(name);
            // Drops the five characters of ".json", so "alpha.json" becomes the resource name
            // "alpha"; filenames keeps the full name.
            name = name.Substring(0, name.Length - 5);

            TextAsset asset = ResourceLoader.Instance.Load<TextAsset>("EditorShips/" + name);

            string txt = asset.text;

            ShipData data = JsonConvert.DeserializeObject<ShipData>(txt);
            ships.Add(data);
        }

        FillBrowser(ships, filenames, target);
    }

    private void FillBrowser(List<ShipData> ships, List<string> filenames, InputField target)
    {
        // Destroy takes effect at the end of the frame, so the old rows still exist while the new
        // ones are added.
        ClearBrowser();

        for (int i = 0; i < ships.Count; i++)
        {
            ShipData s = ships[i];
            GameObject button = Instantiate(emptyButtonPrefab);
            button.transform.SetParent(browserNameGrid.transform);
            button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = s.name;
            button.name = string.Format("Ship {0} Button", s.name);
            Button b = button.GetComponent<Button>();
            string tempUuid = s.shipId;
            // Listeners run in the order they were added. For local files, the file-name listener
            // runs last, so the target field ends with the file name rather than the ship id.
            b.onClick.AddListener(() => { SetServerShip(tempUuid, target); });
            b.onClick.AddListener(() => { browser.SetActive(false); });
            if (filenames != null)
            {
                string tempName = filenames[i];
                b.onClick.AddListener(() => { SetFileName(tempName, target); });
            }
            button = Instantiate(emptyButtonPrefab);
            // The level and category cells are non-interactive buttons used only as labels.
            button.GetComponent<Button>().interactable = false;
            button.transform.SetParent(browserLevelGrid.transform);
            button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = s.difficulty.ToString();
            button.name = string.Format("Level label {0}", s.name);

            button = Instantiate(emptyButtonPrefab);
            button.GetComponent<Button>().interactable = false;
            button.transform.SetParent(browserCategoryGrid.transform);
            button.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = s.category.ToString();
            button.name = string.Format("Level label {0}", s.name);
        }
    }

    public void RefreshBrowserServer(InputField target)
    {
        StartCoroutine(RefreshBrowserInternal(target));
    }

    private IEnumerator RefreshBrowserInternal(InputField target)
    {
        Debug.Log("Asking for server ships...");
        string url = Properties.instance.urls.admin.getAiShips;

        var www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        
        Debug.Log("Server ship received");

        // Any error text other than an empty string throws, which ends the coroutine before the
        // browser is filled.
        if (www.answer.error != string.Empty)
        {
            throw new TitanException(www.answer.error);
        }

        ShipData[] shipsFromServer = JsonConvert.DeserializeObject<ShipData[]>(www.answer.text);
        List<ShipData> ships = new List<ShipData>(shipsFromServer);
        Debug.Log("Server ship loaded");

        // Server ships have no file names, so their buttons only write the ship id.
        FillBrowser(ships, null, target);
    }

    private void ClearBrowser()
    {
        foreach (Transform child in browserNameGrid.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in browserLevelGrid.transform)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in browserCategoryGrid.transform)
        {
            Destroy(child.gameObject);
        }
    }

    private void SetServerShip(string shipUuid, InputField target)
    {
        // A ship without an id, such as a local file that was never saved to the server, leaves
        // the field unchanged.
        if (shipUuid == null)
        {
            return;
        }

        target.text = shipUuid;
    }

    /// <summary>
    /// Keyboard shortcuts: R toggles a door, 1 upgrades and 2 downgrades the selected room.
    /// </summary>
    internal void Update()
    {
        if (Input.GetKeyDown(KeyCode.R))
        {
            DoorClicked();
        }

        if (Input.GetKeyDown(KeyCode.Alpha1))
        {
            UpgradeClicked();
        }

        if (Input.GetKeyDown(KeyCode.Alpha2))
        {
            DowngradeClicked();
        }
    }

    internal void UpdateUi()
    {
        categoryToggle.GetComponentInChildren<Text>().text = editorShip.Ship.ShipController.ShipCategory.ToString();
        aiLevelToggle.GetComponentInChildren<Text>().text = editorShip.Ship.ShipController.ShipData.aiDifficultyLevel.ToString();

        // Armory lines are created once per research type, and their plus and minus listeners
        // capture that type.
        foreach (ArmoryResearchType type in Enum.GetValues(typeof(ArmoryResearchType)))
        {
            if (!armoryLines.ContainsKey(type))
            {
                armoryLines.Add(type, Instantiate(armoryResearchPrefab));
                Transform t = armoryLines[type].transform;
                t.SetParent(transform.Find("ArmoryUpgradesPanel/Content/Grid"));
                t.Find("Text").GetComponent<TextMeshProUGUI>().text =LocalizationController.instance.Localize("ResearchName_"+type);
                ArmoryResearchType temp = type;
                t.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => { increaseArmoryResearch(temp); });
                t.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => { decreaseArmoryResearch(temp); });
            }
            TextMeshProUGUI t2 = armoryLines[type].transform.Find("Level").GetComponent<TextMeshProUGUI>();
            t2.text = editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[type].ToString();

            var allArmory = editorShip.Ship.GetAllRoomsOfType(RoomType.ARMORY);
            // The level text turns red when research is above 0 and either the ship has no armory
            // or the research step needs a higher armory level than the first armory room has. For
            // example, research level 3 needing armory 4 with an armory at level 2 shows red.
            if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[type] > 0 &&
                (allArmory == null || allArmory.Count == 0 || ArmoryManager.GetResearchArmoryData()[type][editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[type]].requiredArmoryLevel > allArmory[0].data.upgradeLevel))
            {
                t2.color = Color.red;
            }
            else
            {
                t2.color = Color.white;
            }
        }

        // Heroes are assigned to rooms before the lines are drawn, so GetAssignedRoom below shows
        // the current assignment; unassigned heroes get red text.
        editorShip.Ship.AssignHeroesToRooms();

        // Closes the hero picker whenever the panels refresh.
        heroTypesList.gameObject.SetActive(false);

        foreach (Hero hero in editorShip.Ship.GetActiveHeroes())
        {
            // Static parts of a hero line, such as its buttons, name, portrait, weapon icon and
            // trait slots, are set up only when the line is created. The level, colours, trait
            // levels and stars below refresh on every call.
            if (!heroLines.ContainsKey(hero))
            {
                heroLines.Add(hero, Instantiate(heroLinePrefab));
                Transform t = heroLines[hero].transform;
                t.SetParent(transform.Find("HeroPanel/Content/Grid"));
                Hero temp = hero;
                t.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => { increaseHeroLevel(temp); });
                t.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => { decreaseHeroLevel(temp); });
                t.Find("DeleteButton").GetComponent<Button>().onClick.AddListener(() => { removeHero(temp); });
                t.Find("StarContainer").GetComponent<Button>().onClick.AddListener(() => { increaseHeroStarLevel(temp); });


                heroLines[hero].transform.Find("Text").GetComponent<TextMeshProUGUI>().text = hero.GetHeroType().GetLocalizedName();
                heroLines[hero].transform.Find("Portrait").GetComponent<Image>().sprite = hero.GetHeroType().GetSmallImage(true);
                heroLines[hero].transform.Find("WeaponType").GetComponent<Image>().sprite = hero.GetHeroType().GetWeaponTypeImage();

                Transform traitContainer = heroLines[hero].transform.Find("Traits");
                int num = 0;
                foreach (Trait trait in hero.GetTraits())
                {
                    Transform traitTransform = traitContainer.Find("LevelEditorTrait" + (num + 1));
                    traitTransform.gameObject.SetActive(true);
                    traitTransform.Find("Text").GetComponent<TextMeshProUGUI>().text = trait.GetLocalizedName();
                    int traitTemp = num;
                    traitTransform.Find("PlusButton").GetComponent<Button>().onClick.AddListener(() => { increaseTraitLevel(temp, traitTemp); });
                    traitTransform.Find("MinusButton").GetComponent<Button>().onClick.AddListener(() => { decreaseTraitLevel(temp, traitTemp); });
                    num++;
                }

                // The prefab holds four trait slots, LevelEditorTrait1 to 4, and the slots this
                // hero does not use are hidden.
                for (int i = num; i < 4; i++)
                {
                    traitContainer.Find("LevelEditorTrait" + (i + 1)).gameObject.SetActive(false);
                }
            }
            heroLines[hero].transform.Find("Level/Text").GetComponent<TextMeshProUGUI>().text = hero.GetLevel(0).ToString();
            heroLines[hero].transform.Find("Text").GetComponent<TextMeshProUGUI>().faceColor = hero.GetAssignedRoom() == null ? (Color32)Color.red : Color.white;

            Transform t3 = heroLines[hero].transform.Find("Traits");
            for (int i = 0; i < hero.GetTraits().Length; i++)
            {
                Transform t4 = t3.Find("LevelEditorTrait" + (i + 1));
                t4.Find("Text").GetComponent<TextMeshProUGUI>().faceColor = hero.GetAssignedRoom() == null ? (Color32)Color.red : Color.white;
                t4.Find("Level").GetComponent<TextMeshProUGUI>().text = hero.GetTraitLevels()[i].ToString();
            }

            heroLines[hero].transform.Find("StarContainer").GetComponent<StarContainer>().Set((int)hero.GetCurrentStarLevel(), (int)hero.GetHeroType().maxStars);
        }
        UpdateScore();
    }
    //********************Armory Research
    private void increaseArmoryResearch(ArmoryResearchType researchType)
    {
        // Research stops at the last index of its armory data and cannot go below 0.
        if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType] >= ArmoryManager.GetResearchArmoryData()[researchType].Length - 1) return;

        editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType]++;
        UpdateUi();
    }
    private void decreaseArmoryResearch(ArmoryResearchType researchType)
    {
        if (editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType] == 0) return;

        editorShip.Ship.ShipController.ShipData.ArmoryUpgrades[researchType]--;
        UpdateUi();
    }
    //********************Hero
    private void increaseHeroLevel(Hero hero)
    {
        // Adds the absolute XP of the next level minus that of the current level. For example,
        // with thresholds of 500 at level 3 and 800 at level 4, a level-3 hero gains 300. Stops at
        // the hero's maximum level.
        if (hero.GetLevel(0) >= hero.GetMaxLevel())
        {
            Debug.LogWarning("max hero level reached");
            return;
        }
        hero.DebugGainXp((GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel(0) + 1].requiredXpAbs - GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel(0)].requiredXpAbs));
        UpdateUi();
    }

    private void decreaseHeroLevel(Hero hero)
    {
        if (hero.GetLevel(0) <= 1)
        {
            Debug.LogWarning("min hero level reached");
            return;
        }
        // Subtracts the current level's requiredXp field, not the difference of the absolute
        // thresholds used when raising the level. Stops at level 1.
        hero.DebugGainXp(-GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel(0)].requiredXp);
        UpdateUi();
    }

    private void increaseHeroStarLevel(Hero hero)
    {
        // Star level cycles: at the maximum it goes back to 1. For example, with a maximum of 5,
        // the steps run 4, 5, 1.
        if (hero.data.currentStars >= hero.GetHeroType().maxStars)
        {
            hero.data.currentStars = 1;
        }
        else
        {
            hero.data.currentStars++;
        }

        UpdateUi();
    }

    private void increaseTraitLevel(Hero hero, int traitIndex)
    {
        // The trait cap comes from the star progression entry for the hero's current star level,
        // indexed by trait slot.
        if (hero.data.traitLevels[traitIndex] >= GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel()].traitMaxLevels[traitIndex])
        {
            Debug.LogWarning("max trait level reached");
            return;
        }
        hero.data.traitLevels[traitIndex]++;
        UpdateUi();
    }

    private void decreaseTraitLevel(Hero hero, int traitIndex)
    {
        if (hero.data.traitLevels[traitIndex] <= 1)
        {
            Debug.LogWarning("min trait level reached");
            return;
        }
        hero.data.traitLevels[traitIndex]--;
        UpdateUi();
    }

    public void FightClicked()
    {
        StartCoroutine(FightClickedInternal());
    }

    private IEnumerator FightClickedInternal()
    {
        // Sets the EditorFight flag in PlayerPrefs, downloads the player ship and then the enemy
        // ship, and loads the Common scene. If either download throws, the coroutine stops before
        // the scene change.
        PlayerPrefs.SetString("EditorFight", "true");
        PlayerPrefs.Save();

        yield return StartCoroutine(SaveShipToFile(fightPlayerShip.text, "EditorPlayerShip.json"));
        yield return StartCoroutine(SaveShipToFile(shipUuidInput.text, "EditorEnemyShip.json"));

        SceneManager.LoadScene("Common");
    }

    private IEnumerator SaveShipToFile(string shipId, string fileName)
    {
        // Quotes are removed from the id before it goes into the URL.
        shipId = shipId.Replace("\"", string.Empty);

        string url = string.Format(Properties.instance.urls.client.getOtherShip, shipId);

        var www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        Debug.Log(shipId + " - " + TitanTime.TitanNow().ToLocalTime() + " - Loaded : " + www.answer.isSuccess);
        if (www.answer.error != string.Empty)
        {
            throw new TitanException(www.answer.error);
        }


        // StreamWriter with only a path replaces any existing file. The server answer is written
        // unchanged, followed by a line break.
        using (StreamWriter sw = new StreamWriter("Assets/Resources/EditorShips/" + fileName))
        {
            sw.WriteLine(www.answer.text);
            sw.Flush();
        }
    }

    public void NewClicked()
    {
        // Resets the editor to the defaultshipdata template before any file check, so the ship is
        // reset even when the file already exists.
        editorShip.Ship.LoadLocal("defaultshipdata");
        editorShip.Ship.SetupForScene();
        updateUIAfterShipLoad();

        browser.SetActive(false);

        string fileName = fileNameInput.text;
        if (fileName.Length > 0)
        {
            // The existence check and File.Create use the name with ".json" appended, while
            // SaveLocal below receives the field text as typed.
            if (!fileName.EndsWith(".json"))
            {
                fileName += ".json";
            }

            string path = "Assets/Resources/EditorShips/" + fileName;
            if (File.Exists(path))
            {
                Debug.LogError("File already exists : " + path);
                return;
            }

            FileStream fs = File.Create(path);
            fs.Close();


            editorShip.Ship.SaveLocal("EditorShips/" + fileNameInput.text);
            browser.SetActive(false);
        }
    }

    public void LocalBrowserClicked()
    {
        browser.SetActive(true);
        RefreshBrowserLocal(fileNameInput);
    }

    public void ServerBrowserClicked()
    {
        browser.SetActive(true);
        RefreshBrowserServer(shipUuidInput);
    }

    #region tools

    /// <summary>
    /// Runs the ship conversion on the current ship, logs the FixType result and refreshes the
    /// panels.
    /// </summary>
    public void ConvertClicked()
    {
        FixType type = editorShip.Convert();

        Debug.Log(type);
        UpdateUi();
    }

    /// <summary>
    /// Same as ConvertClicked, but returns the result for the batch loop.
    /// </summary>
    private FixType Convert()
    {
        FixType result = editorShip.Convert();
        UpdateUi();
        return result;
    }

    #endregion

    public void AddHeroClicked()
    {
        if(!heroButtonsGenerated)
        {
            generateHeroButtons();
            heroButtonsGenerated = true;
        }
            heroTypesList.gameObject.SetActive(true);
    }

    public void AddSpecificHeroClicked(Hero hero)
    {
        // Raises the hero to three times the bridge level, one level per call. For example, with a
        // level-4 bridge the target is 12, so a level-1 hero takes 11 calls. The count is fixed
        // before the loop, and increaseHeroLevel stops early at the hero's maximum.
        for (int i = (editorShip.Ship.Bridge.data.upgradeLevel * 3 ) - hero.GetLevel(0); i >0; i--)
        {
            increaseHeroLevel(hero);
        }
        editorShip.AddHero(hero);
        UpdateUi();
    }

    /// <summary>
    /// Removes the hero from the ship and destroys its line.
    /// </summary>
    private void removeHero(Hero c)
    {
        editorShip.RemoveCommander(c);
        Destroy(heroLines[c]);
        UpdateUi();
    }

    /// <summary>
    /// Conversion outcomes returned by editorShip.Convert, which the batch counts and lists.
    /// </summary>
    public enum FixType
    {
        FAILED,
        NONE,
        ROTATED,
        EASY,
        HARD
    }

    public void BatchProcessShips()
    {
        StartCoroutine(batchProcessShipsInternal());
    }

    private IEnumerator batchProcessShipsInternal()
    {
        float startTime = Time.time;
        // The ids come from the EditorShips/shipids text resource, separated by commas.
        TextAsset ta = ResourceLoader.Instance.Load<TextAsset>("EditorShips/shipids");
        if (ta == null)
        {
            Debug.LogWarning("could not find ship ids file");
            yield break;
        }
        int batch_total = 0;
        int batch_couldNotFix = 0;
        int batch_easyFix = 0;
        int batch_hardFix = 0;
        int batch_skipped = 0;
        int batch_notFound = 0;
        int batch_rotated = 0;

        string text = ta.text;
        string[] ids = text.Split(new char[] { ',' });

        Debug.Log("Total ships to convert : " + ids.Length);

        List<string> hardFixed = new List<string>();
        List<string> notFixed = new List<string>();
        List<string> easyFixed = new List<string>();
        List<string> notTouched = new List<string>();
        List<string> notFound = new List<string>();
        List<string> rotatedList = new List<string>();

        foreach (string id in ids)
        {
            // The length test uses the untrimmed entry, so an id with a leading space or a line
            // break next to it counts as invalid. Trim applies only to the text written into the
            // field.
            if (id.Length != 36)
            {
                Debug.LogError("Invalid ship id : " + id);
            }
            else
            {
                batch_total++;
                shipUuidInput.text = id.Trim();
                yield return StartCoroutine(LoadServerInternal());

                if (!shipLoadSuccess)
                {
                    batch_notFound++;
                    notFound.Add(id);
                }
                else
                {
                    // Snapshot of the ship data before conversion, made with the ShipData copy
                    // constructor.
                    var beforeCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

                    var fix = Convert();
                    switch (fix)
                    {
                        case FixType.NONE:
                            batch_skipped++;
                            notTouched.Add(id);
                            break;
                        case FixType.ROTATED:
                            batch_rotated++;
                            rotatedList.Add(id);
                            break;
                        case FixType.EASY:
                            batch_easyFix++;
                            easyFixed.Add(id);
                            break;
                        case FixType.HARD:
                            batch_hardFix++;
                            hardFixed.Add(id);
                            break;
                        case FixType.FAILED:
                            batch_couldNotFix++;
                            notFixed.Add(id);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // For each ship that converts, the snapshot is compared with the converted
                    // data. A mismatch throws and ends the whole batch.
                    if (fix != FixType.FAILED)
                    {
                        ShipData afterConvertCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

                        if (!CheckConversionShipData(beforeCopy, afterConvertCopy))
                        {
                            throw new TitanException("Conversion failed " + id);
                        }

                        // SaveServerClicked starts its own reload coroutine. The reload started
                        // next is awaited, so the comparison uses the data fetched after saving.
                        SaveServerClicked();
                        yield return StartCoroutine(LoadServerInternal());


                        ShipData afterSaveCopy = new ShipData(editorShip.Ship.ShipController.ShipData);

                        if (!CheckConversionShipData(beforeCopy, afterSaveCopy))
                        {
                            Debug.LogError("ROOMS BEFORE\n" + JsonConvert.SerializeObject(beforeCopy.rooms));
                            Debug.LogError("ROOMS AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy.rooms));
                            Debug.LogError("COMMANDERS BEFORE\n" + JsonConvert.SerializeObject(beforeCopy.activeHeroes));
                            Debug.LogError("COMMANDERS AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy.activeHeroes));
                            Debug.LogError("FULL BEFORE\n" + JsonConvert.SerializeObject(beforeCopy));
                            Debug.LogError("FULL AFTER\n" + JsonConvert.SerializeObject(afterSaveCopy));
                            throw new TitanException("Conversion failed (after save) " + id);
                        }
                    }

                    // Average time over every ship loaded so far. For example, 120 s after 40
                    // ships gives 3 s per ship.
                    float timePerShip = (Time.time - startTime) / batch_total;

                    Debug.LogFormat("TotalLoaded:{0}, Skipped:{1}, NotFound:{2}, Rotated:{3} Easy:{4}, Hard:{5}, NotFixed:{6}, TimePerShip:{7}" ,
                        batch_total, batch_skipped, batch_notFound, batch_rotated, batch_easyFix, batch_hardFix, batch_couldNotFix, timePerShip);
                }
            }
        }

        // After the loop, the totals and the id lists for each outcome are logged.
        Debug.Log("Processed " + batch_total + " ships. Invalid: " + batch_couldNotFix + " time needed: " + (int)(Time.time - startTime) + "s");

        Debug.LogFormat("Skipped : {0}", string.Join(",", notTouched.ToArray()));
        Debug.LogFormat("Hard fixed : {0}", string.Join(",", hardFixed.ToArray()));
        Debug.LogFormat("Not fixed : {0}", string.Join(",", notFixed.ToArray()));
        Debug.LogFormat("Easy fixed : {0}", string.Join(",", easyFixed.ToArray()));
        Debug.LogFormat("NotFound : {0}", string.Join(",", notFound.ToArray()));
        Debug.LogFormat("Rotated : {0}", string.Join(",", rotatedList.ToArray()));
    }

    /// <summary>
    /// Hero lists must have the same length, and each hero in a must have at least one hero in b
    /// with the same id and matching data. Rooms are matched the same way by room id, stopping at
    /// the first match. The fields are compared in a fixed order, and the first difference is
    /// logged and returns false.
    /// </summary>
    private bool CheckConversionShipData(ShipData a, ShipData b)
    {
        if (a.activeHeroes.Length != b.activeHeroes.Length)
        {
            Debug.LogError("Different number of activeHeroes");
            return false;
        }

        foreach (Hero.HeroData c in a.activeHeroes)
        {
            bool found = false;

            foreach (Hero.HeroData c2 in b.activeHeroes)
            {
                if (c.heroId != c2.heroId) continue;
                found = true;

                if (!CheckConversionCommander(c, c2))
                {
                    Debug.LogError("Different activeHeroes");
                    return false;
                }
            }
            if (!found)
            {
                Debug.LogError("Missing activeHeroes in b");
                return false;
            }
        }
        if (a.ArmoryUpgrades.Count != b.ArmoryUpgrades.Count)
        {
            Debug.LogError("Different research count");
            return false;
        }
        foreach (var key in a.ArmoryUpgrades.Keys)
        {
            if (a.ArmoryUpgrades[key] != b.ArmoryUpgrades[key])
            {
                Debug.LogError("Different research values");
                return false;
            }
        }

        if (a.aiDifficultyFactor != b.aiDifficultyFactor)
        {
            Debug.LogError("Different ai difficulty");
            return false;
        }

        if (a.category != b.category)
        {
            Debug.LogError("Different category");
            return false;
        }

        if (a.difficulty != b.difficulty)
        {
            Debug.LogError("Different difficulty");
            return false;
        }

        if (a.name != b.name)
        {
            Debug.LogError("Different names");
            return false;
        }

        if (a.playerId != b.playerId)
        {
            Debug.LogError("Different player ids");
            return false;
        }

        if (a.rebuildStartedAt != b.rebuildStartedAt)
        {
            Debug.LogError("Different rebuild dates");
            return false;
        }

        if (a.rooms.Count != b.rooms.Count)
        {
            Debug.LogError("Different room count");
            return false;
        }


        foreach (RoomData ar in a.rooms)
        {
            bool found = false;

            foreach (RoomData br in b.rooms)
            {
                if (ar.roomId != br.roomId) continue;
                found = true;

                if (!CheckConversionRoom(ar, br))
                {
                    Debug.LogError("Difference in room");
                    return false;
                }
                break;
            }

            // When a room is missing, both room id lists are logged so they can be compared.
            if (!found)
            {
                Debug.LogError("Missing room in b");
                string aString = string.Empty;
                foreach (RoomData r in a.rooms)
                {
                    aString += r.roomId + ",";
                }
                Debug.LogError("A : " + aString);

                string bString = string.Empty;
                foreach (RoomData r in b.rooms)
                {
                    bString += r.roomId + ",";
                }
                Debug.LogError("B : " + bString);
                return false;
            }
        }

        if (a.shipId != b.shipId)
        {
            Debug.LogError("Different ship ids");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resources may differ by up to 20. For example, 1000 against 1015 passes and 1000 against
    /// 1021 fails. The other fields must match exactly, and dates are compared through
    /// CustomDateEqual.
    /// </summary>
    private static bool CheckConversionRoom(RoomData a, RoomData b)
    {
        if (a.buildFinished != b.buildFinished)
        {
            Debug.LogErrorFormat("Different build finished (id:{0})", a.roomId);
            return false;
        }

        if (a.destroyed != b.destroyed)
        {
            Debug.LogError("Different destroyed");
            return false;
        }

        if (a.roomId != b.roomId)
        {
            Debug.LogError("Different room id");
            return false;
        }

        if (a.heroId != b.heroId)
        {
            Debug.LogError("Different activeHeroes id");
            return false;
        }

        if (a.health != b.health)
        {
            Debug.LogError("Different health");
            return false;
        }

        if (!CheckConversionModuleData(a.moduleData, b.moduleData))
        {
            Debug.LogError("Different module data");
            return false;
        }

        if (a.shipId != b.shipId)
        {
            Debug.LogError("Different ship ids");
            return false;
        }

        if (!CustomDateEqual(a.upgradeDate, b.upgradeDate))
        {
            Debug.LogErrorFormat("Different upgrade date (a:{0}, b:{1}, compare:{2})", a.upgradeDate, b.upgradeDate, a.upgradeDate.CompareTo(b.upgradeDate));
            return false;
        }

        if (!CustomDateEqual(a.buildDate, b.buildDate))
        {
            Debug.LogErrorFormat("Different build date (a:{0}, b:{1}", a.buildDate, b.buildDate);
            return false;
        }

        if (Mathf.Abs(a.resources - b.resources) > 20)
        {
            Debug.LogErrorFormat("Different resources (a:{0}, b:{1}, type:{2}, id:{3})", a.resources, b.resources, a.roomType, a.roomId);
            return false;
        }

        if (a.roomType != b.roomType)
        {
            Debug.LogError("Different room types");
            return false;
        }

        if (a.upgradeLevel != b.upgradeLevel)
        {
            Debug.LogError("Different upgrade level");
            return false;
        }
        return true;
    }

    private static bool CheckConversionModuleData(RoomData.ModuleData a, RoomData.ModuleData b)
    {
        // If only one side has module data, the rooms differ; if neither has any, they match.
        if (a == null && b != null || a != null && b == null)
        {
            Debug.LogError("Missing module data");
            return false;
        }

        if (a == null && b == null) return true;

        // ReSharper disable once PossibleNullReferenceException
        if (a.moduleBonusFactor != b.moduleBonusFactor)
        {
            Debug.LogError("Different module bonus");
            return false;
        }

        // ReSharper disable once PossibleNullReferenceException
        if (!CustomDateEqual(a.moduleExpirationDate, b.moduleExpirationDate))
        {
            Debug.LogError("Different module expiration");
            return false;
        }

        // ReSharper disable once PossibleNullReferenceException
        if (!CustomDateEqual(a.moduleExpirationDate, b.moduleExpirationDate))
        {
            Debug.LogError("Different stardust expiration");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares two heroes by id, skin name and XP only.
    /// </summary>
    private static bool CheckConversionCommander(Hero.HeroData a, Hero.HeroData b)
    {
        if (a.heroId != b.heroId)
        {
            Debug.LogError("Different activeHeroes IDs");
            return false;
        }

        if (a.heroType.skinName != b.heroType.skinName)
        {
            Debug.LogError("Different activeHeroes skins");
            return false;
        }

        if (a.xp != b.xp)
        {
            Debug.LogError("Different activeHeroes xp");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true for every pair, so the date comparisons in the room and module checks always
    /// pass.
    /// </summary>
    private static bool CustomDateEqual(DateTime a, DateTime b)
    {
        return true;
    }
}
