/*
 * Builds the game's Common scene, its prefabs and each scene's content from the text layouts in
 * Layouts, then runs the normal start until the game has loaded. Load adds the AutoLoad object,
 * fills the Resources models through AddAssets and resets the prefab cache. It then lets
 * StartExample.CreateCommonScene call back into Build, SceneFiles and SetInspectorValues before it
 * waits on SceneController and the managers. Build reads one layout in three passes: objects and
 * components, then the listed field values through Value, then every still empty prefab or asset
 * field. Prefab and Value share the prefabs cache and its inactive holder, which only Load
 * creates, so Prefab needs a Load first. SceneFiles calls Build again whenever a scene switch
 * needs content.
 */
using ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// A game loaded on its normal start (startingScene BUILD, SceneController.FirstLoad) from the game
/// server stand-in, for the job tests: player data, settings, properties, the player's ship; or on
/// the level editor's start (LEVELEDITOR, LevelEditorFirstLoad) with the same Common scene.
/// </summary>
public static class LoadedGame
{
    /// <summary>
    /// What the editor put in the Common scene, its prefabs and the other scenes, by name: each
    /// entry "path:Component,Component" (path "." is the object itself, "~" a space; "path@Name"
    /// adds the layout Name there), "path/field=value" or "path/Component.field=value" for what the
    /// Inspector sets (a number, true/false, an enum name, {json} for a serializable class, @Name for the prefab of that name, else
    /// a path; "a,b" for an array, [json] for an array of a serializable class; in json, {} is a blank asset,
    /// such as a placeholder material), and "-" for a prefab saved inactive. Fields named ...Prefab left unset get the
    /// prefab named after their type (or, for an engine type, after the field:
    /// weeklyCalendarDayPrefab gets WeeklyCalendarDay); asset fields get Resources' placeholder.
    /// A scene's layout is named after it in lower case ("build").
    /// </summary>
    public static readonly Dictionary<string, string> Layouts = new Dictionary<string, string>
    {
        ["Common"] = ".:OnScreenLog Camera~UI:Camera ErrorCanvas:ErrorCanvas Managers:StarmapManager,AchievementsDataManager,Analytics,AdManager,NotificationManager,MusicManager,IapController,GooglePlayManager,ObjectPoolManager,MonetizationManager,ShipIconRenderer,Adjust Managers/adjust=Managers " +
            "UiCanvas:Canvas,CommonUi,AudioSource UiCanvas/OverlayContainer UiCanvas/OverlayFadeOut:TitanButton,CanvasGroup UiCanvas/FloaterContainer UiCanvas/Messages:MessageSystem UiCanvas/Messages/maxMessages=3 UiCanvas/Messages/durationBeforeFadeOut=3 UiCanvas/Messages/durationFadeOut=1 UiCanvas/Dialog@Dialog " +
            "UiCanvas/LoadingScreen:LoadingScreenFade UiCanvas/LoadingScreen/LoadingBar:Slider UiCanvas/LoadingScreen/LoadingBar/Percentage:TMP UiCanvas/LoadingScreen/Tooltip/Text:TMP " +
            "PlayerShip:Ship,BuildShip,FightShip,Animator PlayerShip/isPlayer=true PlayerShip/FightShip.enabled=false EnemyShip:Ship,BuildShip,FightShip,Animator,FightAi EnemyShip/FightAi.enabled=false EnemyShip/FightShip.enabled=false " +
            "room=@Room corridor=@Corridor crewHero=@CrewHero crewPatroller=@CrewPatroller " +
            "Managers/eventLocationID=EVENT_LOCATION Managers/eventRegionID=region-deep Managers/leagueFakeRegionID=region-home Managers/allianceWarFakeRegionID=region-home Managers/allianceWarFakeLocationID=WAR_LOCATION " +
            "UiCanvas/WorldFloaters UiCanvas/worldFloaterContainer=UiCanvas/WorldFloaters UiCanvas/Canvas.worldCamera=Camera~UI UiCanvas/rewardSource=UiCanvas UiCanvas/OverlayContainer/ConfirmFusionPanel:ConfirmFusionPanel,DialogLikeWindow UiCanvas/OverlayContainer/ConfirmFusionPanel/BubbleLeft/Title:TMP UiCanvas/OverlayContainer/ConfirmFusionPanel/BubbleLeft/Text:TMP UiCanvas/OverlayContainer/ConfirmFusionPanel/BubbleLeft/ConfirmButton/Text:TMP UiCanvas/OverlayContainer/ConfirmFusionPanel/BubbleLeft/CancelButton/Text:TMP " +
            "Tutorial@Tutorial DebugCanvas:CountFrames DebugCanvas/DebugMenu@DebugMenu DebugCanvas/DebugMenuToggleButton:DebugMenuToggleButton,TitanButton,OnlyInDebug DebugCanvas/FpsPanel:OnlyInDebug,FpsCounter,TMP " +
            "DebugCanvas/TouchCounter:DebugTouchCounter,OnlyInDebug DebugCanvas/TouchCounter/Text:TMP DebugCanvas/OnScreenLog:TMP logText=DebugCanvas/OnScreenLog maxGameLength=180 FightBackgrounds/Nebula Main~Camera/fightBackgrounds=FightBackgrounds/Nebula " +
            "Main~Camera/releasedSpeed=5 Main~Camera/sceneParameters={scenes:['BUILD','NONE','FIGHT','SCOUT','GACHA','STARMAP','EXPEDITION','ALLIANCEWAR'],sceneParameters:[{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:30,z:-20}],minMaxZoom:{x:10,y:40},rotation:{x:60,y:0,z:0}}," +
            "{shipTypes:['ANNIHILATOR'],defaultPositions:[{x:2,y:20,z:-3}],minMaxZoom:{x:10,y:40},rotation:{x:90,y:0,z:0},lowerBoundaries:{x:-1,y:-1,width:2,height:2},upperBoundaries:{x:-1,y:-1,width:2,height:2}}," +
            // The fight sees both ships (at z about +-7) from above, as home sees one; the maps are seen from higher up.
            "{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:40,z:-23}],minMaxZoom:{x:20,y:60},rotation:{x:60,y:0,z:0},lowerBoundaries:{x:-20,y:-40,width:40,height:40},upperBoundaries:{x:-20,y:-40,width:40,height:40}}," +
            "{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:30,z:-20}],minMaxZoom:{x:10,y:40},rotation:{x:60,y:0,z:0},lowerBoundaries:{x:-20,y:-40,width:40,height:40},upperBoundaries:{x:-20,y:-40,width:40,height:40}}," +
            "{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:30,z:-20}],minMaxZoom:{x:10,y:40},rotation:{x:60,y:0,z:0}}," +
            "{defaultPositions:[{x:0,y:50,z:-29}],minMaxZoom:{x:20,y:80},rotation:{x:60,y:0,z:0},lowerBoundaries:{x:-50,y:-80,width:100,height:100},upperBoundaries:{x:-50,y:-80,width:100,height:100}}," +
            "{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:50,z:-29}],minMaxZoom:{x:20,y:80},rotation:{x:60,y:0,z:0},lowerBoundaries:{x:-50,y:-80,width:100,height:100},upperBoundaries:{x:-50,y:-80,width:100,height:100}}," +
            "{shipTypes:['GUNSHIP'],defaultPositions:[{x:0,y:50,z:-29}],minMaxZoom:{x:20,y:80},rotation:{x:60,y:0,z:0},lowerBoundaries:{x:-50,y:-80,width:100,height:100},upperBoundaries:{x:-50,y:-80,width:100,height:100}}]}",
        ["Dialog"] = ".:DialogController,Image,TitanButton CharacterLeft:Image CharacterRight:Image BubbleLeft:Image BubbleLeft/Text:TMP BubbleRight:Image BubbleRight/Text:TMP",
        ["build"] = "NewsTicker:NewsTicker,Camera NewsTicker/Text:TMP NewsTicker/tickerText=NewsTicker/Text RampPosition CargoContainerCoins:Cargo,AudioSource CargoContainerCoins/type=COINS CargoContainerCoins/CargoContainer:Animator CargoContainerCoins/collectionAnimation=CargoContainerCoins/CargoContainer " +
            "CargoContainerTitanium:Cargo,AudioSource CargoContainerTitanium/type=TITANIUM CargoContainerTitanium/CargoContainer:Animator CargoContainerTitanium/collectionAnimation=CargoContainerTitanium/CargoContainer " +
            "CargoContainerUranium:Cargo,AudioSource CargoContainerUranium/type=URANIUM CargoContainerUranium/CargoContainer:Animator CargoContainerUranium/collectionAnimation=CargoContainerUranium/CargoContainer",
        ["WorldFloater"] = "TitaniumFloater:Image UraniumFloater:Image CoinFloater:Image Container/Icon:Image Container/Mask/Portrait:Image Container/Elite Container/Legendary Glow:Image",
        ["Worker"] = ".:SkinnedMeshRenderer,Animator",
        ["ErrorWindow"] = ".:ErrorWindow Window/Text:TMP Window/Title:TMP Window/Button/Text:TMP",
        ["CrewPatroller"] = "Glow:ParticleSystem,MeshRenderer",
        ["CrewHero"] = "Glow:ParticleSystem,MeshRenderer",
        ["ShipModel"] = ".:ShipSkin explosion:ParticleSystem Body:MeshRenderer Ship_Top/Roof:MeshRenderer Collision:MeshRenderer,MeshFilter Exhausts/NormalExhaust Exhausts/Exhaust_Damage Exhausts/Warp_grow Exhausts/Warp_Exhaust WeaponsC WeaponsL WeaponsR " +
            "skins=[{skinMaterials:[{},{},{}],roofMaterials:[{},{},{}],extraMeshes:[]},{skinMaterials:[{},{},{}],roofMaterials:[{},{},{}],extraMeshes:[]},{skinMaterials:[{},{},{}],roofMaterials:[{},{},{}],extraMeshes:[]}]",
        ["Model"] = ".:MeshRenderer",
        ["CeilingTile"] = ".:MeshRenderer",
        ["BuildGridTile"] = ".:MeshRenderer",
        ["Room"] = ".:Room,BuildRoom,FightRoom,AudioSource Model BuildRoom.enabled=false FightRoom.enabled=false BuildRoom.xpEffect2X2=@XpEffect BuildRoom.xpEffect3X3=@XpEffect FightRoom.bridgeDestrutionEffect=@Explosion FightRoom.roomDestrutionEffect=@Explosion",
        ["UiFloater"] = "Build/ProgressBar:Slider Build/UpgradeIcon Build/Icon:Image Build/TimerText:TMP Build/TextFloater:TextFloater Build/TextFloater/Text:TMP",
        ["WorldFloaterBuild"] = "UpgradeFloater TitaniumFloater:Image CoinFloater:Image UraniumFloater:Image",
        ["WorldFloaterFight"] = "HealthBar:Slider",
        ["HeroCard"] = ".:TitanButton,Image Mask/Portrait:Image Level/Text:TMP WeaponType:Image Active FusionPreview SelectedForFusion Enemy StarContainer:StarContainer Elite Legendary Glow XPSlider/Slider:Slider",
        ["Star"] = ".:Image Legendary/Glow",
        ["LoadingAnimation"] = "Tooltip/Text:TMP",
        ["FloatingTextEffect"] = ".:FloatingTextEffect,TMP Glow:Image",
        ["Tooltip"] = ".:TMP Text:TMP Image:Image",
        ["DialogLikeWindow"] = "CloseButton:TitanButton CharacterLeft:Image",
        ["CostDisplayPanel"] = "Text:TMP Icon:Image text=Text icon=Icon clickable=. .:TitanClickable",
        ["LootDisplayBox"] = ".:Image,TitanClickable Hero/WeaponType:Image Hero/Stars:StarContainer Hero/Portrait:Image Currency/Portrait:Image Currency/Bottom:TMP Currency/Top:TMP Elite Legendary " +
            "HeroGameObject=Hero CurrencyGameObject=Currency weaponType=Hero/WeaponType starContainer=Hero/Stars heroPortrait=Hero/Portrait currencyPortrait=Currency/Portrait bottomText=Currency/Bottom topText=Currency/Top elite=Elite legendary=Legendary",
        ["WeeklyCalendarDay"] = "CalendarImage/DayText:TMP TodaysRewardBanner:Image claimed:Image Checkmark_animation",
        ["HealthBar"] = ".:ShipHealthBar FrontSlider:Slider Percentage:TMP PlayerName:TMP",
        ["BuildUi"] = "- CommanderButton/Notification/Text:TMP MapButton/Notification:TMP GachaButton/TimerText:TMP GachaButton/Notification/Text:TMP BuildButton/Notification/Text:TMP World:BuildWorldInput MapButton:TitanButton CommanderButton:TitanButton GachaButton:TitanButton,GachaTimerScript BuildButton:TitanButton",
        ["BuildMenu"] = "Content/Ability Content/Operations Content/Resources TabLayout/AbilityTab/Notification/Text:TMP TabLayout/OperationsTab/Notification/Text:TMP TabLayout/ResourcesTab/Notification/Text:TMP TabLayout/ShopTab TabLayout/AbilityTab:Toggle TabLayout/OperationsTab:Toggle TabLayout/ResourcesTab:Toggle",
        ["BuildRoomButton"] = ".:TitanButton Title:TMP Visual:Image BuildTimeText:TMP CostContainer:CostDisplay SizeText:TMP Description:TMP Notification/Text:TMP UpgradeBridgePanel/Text:TMP",
        ["EditRoomPanel"] = "Text:TMP Buttons/FinishButton:TitanButton Buttons/FinishButton/Cost:TMP Buttons/UpgradeButton:TitanButton Buttons/CancelButton:TitanButton Buttons/ArmoryButton:TitanButton Buttons/HeroButton:TitanButton Buttons/TechLabButton:TitanButton Buttons/RotateButton:TitanButton Buttons/StardustButton:TitanButton Buttons/AllianceButton:TitanButton Buttons/SocialHelp:TitanButton Buttons/CollectResourceButton:TitanButton Buttons/HeroButton/Mask/Image:Image Buttons/CollectResourceButton/ImageComplete:Image",
        ["ArmoryWindow"] = "Window/ResearchDetails/Common/Visual:Image Window/ResearchDetails/Common/Level:TMP Window/ResearchDetails/Common/UpgradeValues Window/ResearchDetails/Info/Description:TMP Window/ResearchDetails/Upgrade/UpgradeImpossible/Text:TMP Window/ResearchDetails/Upgrade/UpgradePossible/CoinPanel/Text:TMP Window/ResearchDetails/Upgrade/UpgradePossible/PremiumCurrencyPanel/Text:TMP Window/ResearchDetails/Upgrade/UpgradePossible/UpgradeNormalButton/Text:TMP Window/ResearchGrid/Grid",
        ["ArmoryButton"] = ".:TitanButton Icon:Image InfoButton:TitanButton Background:Image Cost:TMP Requirement:TMP",
        ["UpgradeLine"] = "ValueName:TMP CurrentValue:TMP UpgradeValue:TMP Icon:Image",
        ["MissingResources"] = "Icon:Image Icon/Amount:TMP",
        ["ModuleButton"] = ".:TitanButton Visual:Image Title:TMP Description:TMP EffectText:TMP EffectText/Icon:Image BuildTimeText:TMP SizeText:TMP CantBuildPanel/Text:TMP CostContainer InfoButton:TitanButton",
        ["TechLabWindow"] = "- Window/MainContainer/GridContainer/Grid Window/FuseContainer/FuseArrowContainer Window/MainContainer/GridContainer:ScrollRect Window/MainContainer/Text:TMP Window/MainContainer/StardustIcon/Amount:TMP Window/DetailsContainer/Description:TMP Window/DetailsContainer/ModuleName:TMP Window/DetailsContainer/Stats Window/DetailsContainer/ModuleIcon:Image",
        ["RoomInfoPanel"] = "Window/Common/RoomType:TMP Window/Common/RoomLevel:TMP Window/Common/Visual:Image Window/Common/ArrowLeft Window/Common/ArrowRight Window/Upgrade/UpgradeValues Window/Upgrade/UpgradePossible/UpgradeNormalButton:TitanButton Window/Upgrade/UpgradePossible/UpgradeInstantButton:TitanButton Window/Upgrade/UpgradePossible/CostContainer:CostDisplay Window/Upgrade/UpgradePossible/InstantCostContainer:CostDisplay Window/Upgrade/UpgradeImpossible/Text:TMP Window/Info/Stats Window/Info/Description:TMP " +
            "Window/Upgrade/UpgradePossible/UpgradeNormalButton:Image Window/Upgrade/UpgradePossible/UpgradeNormalButton/Text:TMP Window/Upgrade/UpgradePossible/UpgradeInstantButton:Image Window/Upgrade/UpgradePossible/UpgradeInstantButton/Text:TMP Window/Upgrade/UpgradeValues/Bridge/Stats Window/Upgrade/UpgradeValues/Bridge/NewRooms Window/Upgrade/UpgradeValues/Bridge/Text Window/Upgrade/UpgradeValues/Other Window/Upgrade/UpgradeValues/Text Window/Common/CloseButton Window/Info/Text",
        ["ChestsRewardWindow"] = "Window/GoToStarmapButton/Text:TMP Window/Title:TMP Window/GridContainer/Content/Rewards:LootDisplayContainer",
        ["ConfirmPremiumPanel"] = ".:DialogLikeWindow BubbleLeft/GoToShopButton/Text:TMP BubbleLeft/Title:TMP BubbleLeft/TextContainer/Text:TMP BubbleLeft/PayPremiumButton/Image:Image BubbleLeft/PayPremiumButton/Text:TMP BubbleLeft/TextContainer/MissingResourcesContainer",
        ["BusyBuilderPanel"] = "GoToShopButton/Text:TMP Title:TMP Text:TMP PayPremiumButton/Text:TMP BuyBuilderButton/Text:TMP",
        ["HeroInfoPanel"] = "HeroName:TMP TabContainer/Info:Toggle TabContainer/Info/Text:TMP TabContainer/Fusion:Toggle,CanvasGroup TabContainer/Fusion/Text:TMP TabContainer/Fusion/Locked:TitanClickable TabContainer/Evolution:Toggle,CanvasGroup TabContainer/Evolution/Text:TMP TabContainer/Evolution/Locked:TitanClickable TabContainer/Sell:Toggle TabContainer/Sell/Text:TMP " +
            "HeroContainer:AudioSource HeroContainer/HeroPortrait:Image HeroContainer/Elite HeroContainer/Legendary HeroContainer/HeroLevelBackground/HeroLevel:TMP HeroContainer/HeroWeaponIcon:Image,TitanClickable HeroContainer/StarContainer:StarContainer DescriptionContainer/Description:TMP DescriptionContainer/Label:TMP " +
            "StatsContainer/Experience:TitanClickable StatsContainer/Experience/Label:TMP StatsContainer/Experience/SliderBackground/Text:TMP StatsContainer/Experience/SliderBackground/Slider:Slider StatsContainer/Experience/SliderBackground/PlusSlider:Slider StatsContainer/Strength/Label:TMP StatsContainer/Strength/Text:TMP StatsContainer/Strength/Text/PlusValue:TMP StatsContainer/Traits/Label:TMP StatsContainer/Traits/Label/PlusValue:TMP " +
            "StatsContainer/Traits/TraitContainer/Trait1:Image,TitanClickable StatsContainer/Traits/TraitContainer/Trait1/Icon:Image StatsContainer/Traits/TraitContainer/Trait2:Image,TitanClickable StatsContainer/Traits/TraitContainer/Trait2/Icon:Image StatsContainer/Traits/TraitContainer/Trait3:Image,TitanClickable StatsContainer/Traits/TraitContainer/Trait3/Icon:Image " +
            "FusionContainer:AudioSource FusionContainer/StartFusionButton:TitanButton FusionContainer/StartFusionButton/Text:TMP FusionContainer/CancelFusionButton:TitanButton FusionContainer/CancelFusionButton/Text:TMP FusionContainer/ConfirmFusionButton:TitanButton FusionContainer/ConfirmFusionButton/Text:TMP FusionContainer/ConfirmFusionButton/Cost:TMP FusionContainer/FusionInfoPanel/Text:TMP FusionContainer/CardContainer " +
            "EvolutionContainer/Grid/MaxHeroLevel/BottomLabel:TMP EvolutionContainer/Grid/MaxHeroLevel/TopLabel:TMP EvolutionContainer/Grid/Strength/BottomLabel:TMP EvolutionContainer/Grid/Strength/TopLabel:TMP EvolutionContainer/Grid/MaxTraitLevel/BottomLabel:TMP EvolutionContainer/Grid/MaxTraitLevel/TopLabel:TMP EvolutionContainer/EvolutionButton:TitanButton EvolutionContainer/EvolutionButton/Text:TMP EvolutionContainer/EvolutionButton/Stars:StarContainer EvolutionContainer/Cost:CostDisplay " +
            "SellContainer/Text:TMP SellContainer/Title:TMP SellContainer/ReturnTitle:TMP SellContainer/SellButton:TitanButton SellContainer/SellButton/Text:TMP SellContainer/RewardPanel/Content/Grid:LootDisplayContainer",
        ["ChestUIWindow"] = "ChestUI/StandardUI/Text:TMP ChestUI/StandardUI/OpenButton/Text:TMP ChestUI/StandardUI/Image/Title:TMP ChestUI/StandardUI/Image/Text:TMP ChestUI/PremiumUI/Text:TMP ChestUI/PremiumUI/Image/Title:TMP ChestUI/PremiumUI/SkipButton/Text:TMP ChestUI/PremiumUI/OpenButtonGems/Content/Text:TMP ChestUI/PremiumUI/OpenButtonGems/Content/Cost/Amount:TMP RewardReveal",
        ["FightUi"] = "- .:CanvasGroup,AudioSource AbilityPanel PremiumAbilityPanel FightWorldInput:FightWorldInput PlayerHealthBar@HealthBar EnemyHealthBar@HealthBar PlayerShieldBar@HealthBar EnemyShieldBar@HealthBar TimerPanel:TMP PreparationPhaseCounter:TMP BattleStartsInText:TMP RetreatButton:TitanButton,Image RetreatButton/Text:TMP RetreatButton/targetGraphic=RetreatButton DebugWinButton:TitanButton,OnlyInDebug defeatSound=.",
        ["EndgamePanel"] = ".:Animation,AudioSource VictoryHeader:Animation VictoryHeader/Text:TMP DefeatTitle:TMP Other:TitanButton Other/RewardPanel/Content:LootDisplayContainer Other/CommanderPanel Other/OpenTreasureButton:TitanButton Other/OpenTreasureButton/Text:TMP Other/OpenTreasureButton/TimerText:TMP Other/OpenTreasureButton/WatchAdText:TMP Other/GoToStarmapButton:TitanButton Other/GoToStarmapButton/Text:TMP endGameSource=. Animation.clip=Victory",
        ["DefeatScreen"] = "Window/Title:TMP Window/GoToStarmapButton:TitanButton Window/Tips/Tip@Tip tipPrefab=Window/Tips/Tip",
        ["Tip"] = "Image:Image Title:TMP Text:TMP",
        ["FightHeroSelectionUI"] = ".:CanvasGroup,ScoutWorldInput AttackButton:TitanButton AttackButton/Icon/Price:TMP Player/ExpeditionRulesContainer:ExpeditionRulesContainer Player/HeroGrid:GridLayoutGroup Player/NameText:TMP Player/Level:Image Player/Level/Text:TMP Player/PowerText:TMP Enemy/HeroGrid:GridLayoutGroup Enemy/NameText:TMP Enemy/Level:Image Enemy/Level/Text:TMP Enemy/PowerIcon/PowerText:TMP HomeButton/ShipIcon:RawImage StarmapButton:TitanButton",
        ["StarmapUi"] = "HomeButton/ShipIcon:RawImage HomeButton:TitanButton",
        ["ExpeditionWindow"] = "Window/DefaultPanel Window/InfoPanel/Rules Window/Title:TMP " +
            "Window/DefaultPanel/Description/Description:TMP Window/DefaultPanel/Description/Info~Button Window/DefaultPanel/Sidebar/Image:Image Window/DefaultPanel/Sidebar/Title:TMP " +
            "Window/DefaultPanel/Sidebar/EnterButton/Text:TMP Window/DefaultPanel/Sidebar/ExpeditionLocked/Lock:TitanClickable Window/DefaultPanel/Sidebar/ExpeditionLocked/Text:TMP " +
            "Window/DefaultPanel/Modifier/ModifierGrid:ExpeditionRulesContainer Window/DefaultPanel/Drops/DropsGrid:LootDisplayContainer",
        ["Rule"] = "Text:TMP",
        ["ExpeditionUi"] = "World:StarmapWorldInput FloaterContainer NormalUI/ButtonContainer/ResetButton:TitanButton NormalUI/ButtonContainer/RewindPanel/Text:TMP NormalUI/EventTimer/Text:TMP RewardPanel/RewardContainer EventRewardPanel/Title:TMP EventRewardPanel/TokenSlider/Slider:Slider EventRewardPanel/TokenSlider/Text:TMP locationFloaterPrefab=@ExpeditionFloater",
        ["ExpeditionResetWindow"] = "ScrollRect:ScrollRect ScrollRect/Content/Grid",
        ["EventExpeditionRewardWindow"] = "Window/InfoPanel/Timer/Header:TMP Window/InfoPanel/Timer/TimerPanel/Text:TMP Window/InfoPanel/Description/Character:Image Window/ProgressPanel/Panel:Slider " +
            "Window/RewardPanel/Grid/EventRewardTiersBox~(1)/Locked:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(1)/Unlocked Window/RewardPanel/Grid/EventRewardTiersBox~(1)/LootDisplayContainer:LootDisplayContainer Window/RewardPanel/Grid/EventRewardTiersBox~(1)/RewardText:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(1)/ProgressText:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(2)/Locked:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(2)/Unlocked Window/RewardPanel/Grid/EventRewardTiersBox~(2)/LootDisplayContainer:LootDisplayContainer Window/RewardPanel/Grid/EventRewardTiersBox~(2)/RewardText:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(2)/ProgressText:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(3)/Locked:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(3)/Unlocked Window/RewardPanel/Grid/EventRewardTiersBox~(3)/LootDisplayContainer:LootDisplayContainer Window/RewardPanel/Grid/EventRewardTiersBox~(3)/RewardText:TMP Window/RewardPanel/Grid/EventRewardTiersBox~(3)/ProgressText:TMP",
        ["StageIndicator"] = ".:TitanButton ShipIcon:RawImage",
        ["TreasureModelContainer"] = "TreasureChests:Animation,MeshRenderer TreasureChests/Lid:MeshRenderer",
        ["RewardLine"] = ".:Image,TitanClickable Icon:Image Value:TMP Bonus:TMP",
        ["AllianceWarUi"] = "ScoreView Scoreboard/ScoreButton/ButtonText:TMP HomeButton/ShipIcon:RawImage World:AllianceWarWorldInput",
        ["GachaUi"] = "PlayerTicketsPanel/NormalTickets/Text:TMP PlayerTicketsPanel/PremiumTickets/Text:TMP PlayerTicketsPanel/EventTickets/Text:TMP PremiumPanel/Text:TMP RewardRecap/Grid RewardRecap/MultiButton:TitanButton RewardRecap/MultiButton/GuaranteedText:TMP RewardRecap/MultiButton/Text:TMP RewardRecap/MultiCostPanel/Text:TMP RewardRecap/MultiCostPanel/Icon:Image AnimatedCard@GachaRewardPreviewCard SkipButton HomeButton:TitanButton HomeButton/ShipIcon:RawImage HomeButton/Image:Image .:AudioSource warpSound=. rewardSound=.",
        ["GachaSelection"] = "Grid/Normal/Text:TMP Grid/Normal/FreeGachaText:TMP Grid/Normal/Cost/Text:TMP Grid/Normal/Timer/Text:TMP Grid/Normal/Currency:Image Grid/Normal/Hero:Image Grid/Premium/Text:TMP Grid/Premium/FreeGachaText:TMP Grid/Premium/Cost/Text:TMP Grid/Premium/Cost/Icon:Image Grid/Premium/Timer/Text:TMP Grid/Premium/Currency:Image Grid/Premium/Hero:Image " +
            "Grid/Event:Image,TitanButton Grid/Event/ComingSoon Grid/Event/Text:TMP Grid/Event/Cost/Text:TMP Grid/Event/Cost/Icon:Image Grid/Event/Timer/Text:TMP Grid/Event/Currency:Image Grid/Event/Hero:Image " +
            "Grid/GachaShards/Gacha4/ProgressBar/FrontSlider:Slider Grid/GachaShards/Gacha4/ProgressBar/Percentage:TMP Grid/GachaShards/Gacha4/Stars:StarContainer Grid/GachaShards/Gacha4/claimHeroText:TMP Grid/GachaShards/Gacha4/guaranteedText:TMP Grid/GachaShards/Gacha5/ProgressBar/FrontSlider:Slider Grid/GachaShards/Gacha5/ProgressBar/Percentage:TMP Grid/GachaShards/Gacha5/Stars:StarContainer Grid/GachaShards/Gacha5/claimHeroText:TMP Grid/GachaShards/Gacha5/guaranteedText:TMP",
        ["GachaPreviewWindow"] = "SingleCostPanel/Text:TMP SingleCostPanel/Icon:Image MultiCostPanel/Text:TMP MultiCostPanel/Icon:Image SingleButton:TitanButton SingleButton/Text:TMP MultiButton:TitanButton MultiButton/Text:TMP MultiButton/GuaranteedText:TMP Featured/StarContainer:StarContainer Featured/Hero:Image Featured/Elite Featured/Legendary Featured/Currency:Image Featured/Text:TMP Featured/Banner/Text:TMP ScrollView:ScrollRect ScrollView/Content/Grid:GridLayoutGroup ScrollView/content=ScrollView/Content",
        ["ResourcesPanel"] = ".:AudioSource coinsFillSource=. gemsFillSource=. titaniumFillSource=. uraniumFillSource=. speed=5 loyaltyCardCollectionEffect=@CollectionEffect VerticalAlignment/BasicResources/CoinsPanel:TitanClickable VerticalAlignment/BasicResources/UraniumPanel:TitanClickable VerticalAlignment/BasicResources/TitaniumPanel:TitanClickable VerticalAlignment/BasicResources/CoinsPanel/Text:TMP VerticalAlignment/BasicResources/CoinsPanel/Slider:Slider VerticalAlignment/BasicResources/UraniumPanel/Text:TMP VerticalAlignment/BasicResources/UraniumPanel/TextWithVideoAd:TMP VerticalAlignment/BasicResources/UraniumPanel/VideoAdButton:TitanButton VerticalAlignment/BasicResources/UraniumPanel/Slider:Slider " +
            "VerticalAlignment/BasicResources/TitaniumPanel/Text:TMP VerticalAlignment/BasicResources/TitaniumPanel/Slider:Slider VerticalAlignment/BasicResources/BuilderPanel:TitanButton VerticalAlignment/BasicResources/BuilderPanel/Text:TMP VerticalAlignment/Premium/PremiumPanel:TitanButton VerticalAlignment/Premium/PremiumPanel/Text:TMP VerticalAlignment/ShopButton:TitanButton VerticalAlignment/Premium/LoyaltyCardClaimButton/CollectEffectPosition VerticalAlignment/Premium/LoyaltyCardTimer:TitanClickable VerticalAlignment/Premium/LoyaltyCardTimer/Text:TMP VerticalAlignment/SpecialOffer/TimeText:TMP " +
            "VerticalAlignment/BasicResources/CoinsPanel/Text/text=0 VerticalAlignment/BasicResources/UraniumPanel/Text/text=0 VerticalAlignment/BasicResources/TitaniumPanel/Text/text=0 VerticalAlignment/BasicResources/BuilderPanel/Text/text=0 VerticalAlignment/Premium/PremiumPanel/Text/text=0",
        ["PlayerAvatar"] = "Name:TMP Level/Text:TMP Score/Text:TMP XpSlider:Slider",
        ["MiscButtons"] = "AchievementsButton:TitanButton AchievementsButton/Notification/Text:TMP CalendarButton:TitanButton CalendarButton/Notification CalendarButton/DayText:TMP RankingButton:TitanButton RankingButton/Notification/Text:TMP LeagueButton:TitanButton LeagueButton/Notification gemMeterDetailPrefab=@GemMeterDetail",
        ["SettingsWindow"] = "CloseButton:TitanButton LanguageButton/Text:TMP MusicButton:Image MusicButton/Text:TMP SoundButton:Image SoundButton/Text:TMP Facebook:TitanButton Facebook/Text:TMP",
        ["WeeklyCalendar"] = "Title:TMP WeeklyRewards:LootDisplayContainer FeaturedTab/FeaturedText:TMP FeaturedTab/FeaturedRewardContainer:LootDisplayContainer FeaturedTab/DaysLeftText:TMP BonusRewardTab/BonusRewardText:TMP BonusRewardTab/Slider:Slider BonusRewardTab/Slider/DaysLeftText:TMP BonusRewardTab/BonusRewardContainer:LootDisplayContainer CollectButton:TitanButton CollectButton/Text:TMP",
        ["SocialWindow"] = "Tabs/FriendRankingsTab:Toggle Tabs/FriendRankingsTab/Notification/Text:TMP LoadingText:TMP PlayersContainer/HeaderHighscore/Name/PlayerName:TMP PlayersContainer/HeaderHighscore/Name/PlayerAlliance:TMP PlayersContainer/HeaderHighscore/PlayerLevel/PlayerLevelText:TMP PlayersContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText:TMP PlayersContainer/HeaderHighscore/PlayerPower/PlayerPowerText:TMP PlayersContainer/HeaderHighscore/AllianceLogo PlayersContainer/ScrollRect/Content/Grid " +
            "AlliancesContainer/HeaderHighscore/Name/AllianceName:TMP AlliancesContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText:TMP AlliancesContainer/HeaderHighscore/PlayerPower/PlayerPowerText:TMP AlliancesContainer/HeaderHighscore/AllianceLogo AlliancesContainer/HeaderHighscore/AllianceLevel/Text:TMP AlliancesContainer/HeaderHighscore/RewardText AlliancesContainer/HeaderHighscoreNA AlliancesContainer/ScrollRect/Content/Grid FriendsContainerConnected/ScrollRect/Content/Grid FriendsContainerDisconnected/ConnectPanel/Bonus3/InvitePanelText:TMP",
        ["LeagueRankingWindow"] = "ScrollRect/Content/Grid Timer/Text:TMP Title:TMP LeagueLogo:Image",
        ["PlayerLine"] = "Rank:TMP Name:TMP Alliance:TMP HonorPoints:TMP Highlight ScoutButton:TitanButton",
        ["LeagueInfoOnLoginWindow"] = "- BottomTextInvitation:TMP LetsGoButton/Text:TMP LeagueLogo:Image Image/Title:TMP TopText:TMP BottomText:TMP Reward/CostLabel:TMP",
        ["AllianceButtons"] = "AllianceInfoButton:TitanButton AllianceInfoButton/Notification/Text:TMP ChatButton:TitanButton ChatButton/Notification/Text:TMP AllianceWarButton:TitanButton AllianceWarButton/Notification/Text:TMP",
        ["AllianceWindow"] = "MembersContainer/ScrollRect/Content/Grid MembersContainer/EditMemberPanel MembersContainer/EditMemberPanel/Content/Grid/ScoutButton:TitanButton MembersContainer/EditMemberPanel/Content/Grid/PromoteButton:TitanButton MembersContainer/EditMemberPanel/Content/Grid/DemoteButton:TitanButton MembersContainer/EditMemberPanel/Content/Grid/KickButton:TitanButton InfoContainer/DonationBox/ProgressSlider/Slider:Slider InfoContainer/DonationBox/ProgressSlider/Slider/Text:TMP InfoContainer/DonationBox/LevelUpSlider InfoContainer/EditAllianceButton:TitanButton " +
            "Title:TMP MembersContainer/DonateButton/Notification MembersContainer/InfoButton/Notification InfoPanel/Logo/Background1:Image InfoPanel/Logo/Background2:Image InfoPanel/Logo/Symbol:Image InfoPanel/Logo/Frame:Image " +
            "MembersContainer/ScrollRect/Content/Grid/MemberListFooter/MemberCount:TMP MembersContainer/ScrollRect/Content/Grid/MemberListFooter/NextLevel:TMP InfoContainer/Language/Text:TMP InfoContainer/Type/Text:TMP InfoContainer/Description/Text:TMP " +
            "InfoContainer/MemberListHeader/AllianceRank:TMP InfoContainer/MemberListHeader/MemberCount:TMP InfoContainer/DonationBox/AllianceLevel:TMP InfoContainer/DonationBox/AllPlayerDonations/PlayerDonationsText:TMP InfoContainer/DonationBox/DonateButton/Text:TMP " +
            "InfoContainer/EditAllianceButton/Text:TMP InfoContainer/ResourceBonusBox/ResourceBonus:TMP InfoContainer/ResourceBonusBox/Text:TMP InfoContainer/ResourceBonusBox/RankingPoints/RankingPointsText:TMP InfoContainer/ResourceBonusBox/Slider:Slider InfoContainer/ResourceBonusBox/Slider/Text:TMP",
        ["EditAllianceWindow"] = "EditNamePanel/NameEntryBox:InputField EditOtherAllianceSettingsPanel/DescriptionEntryBox:InputField " +
            "Title:TMP EditNamePanel/NameHeader:TMP EditNamePanel/NameEntryBox/Placeholder:TMP EditNamePanel/Warning:TMP SaveButton/Text:TMP CancelButton/Text:TMP CreateButton/Text:TMP CreateButton/CostLabel:TMP " +
            "EditOtherAllianceSettingsPanel/DescriptionHeader:TMP EditOtherAllianceSettingsPanel/DescriptionEntryBox/DescriptionEntry:Text EditOtherAllianceSettingsPanel/DescriptionEntryBox/Placeholder:Text EditOtherAllianceSettingsPanel/TypeHeader:TMP " +
            "EditOtherAllianceSettingsPanel/LanguageHeader:TMP EditOtherAllianceSettingsPanel/TypeToggle/Text:TMP EditOtherAllianceSettingsPanel/LanguageToggle/Text:TMP LogoPanel/Logo/Background1:Image LogoPanel/Logo/Background2:Image " +
            "LogoPanel/Logo/Symbol:Image LogoPanel/Logo/Frame:Image LogoPanel/SymbolToggle/Visual:Image LogoPanel/BackgroundToggle/Visual LogoPanel/Color1Toggle/Visual:Image LogoPanel/Color2Toggle/Visual:Image",
        ["JoinAllianceWindow"] = "SearchPanel/SearchInput:InputField ScrollRect/Content/Grid",
        ["DonationWindow"] = "Content/NormalWindowSize Content/LargeWindowSize Content/NormalWindowSize/DonationTypes/DonationButtonCoins:TitanButton Content/LargeWindowSize/Description:TMP " +
            "Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Title:TMP Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Description:TMP Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Cooldown:TMP Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Price:TMP Content/NormalWindowSize/DonationTypes/DonationButtonCoins/CostContainer/CoinButton/CostLabel:TMP Content/NormalWindowSize/DonationTypes/DonationButtonCoins/CostContainer/PremiumButton/CostLabel:TMP " +
            "Content/NormalWindowSize/DonationTypes/DonationButtonGems/Title:TMP Content/NormalWindowSize/DonationTypes/DonationButtonGems/Description:TMP Content/NormalWindowSize/DonationTypes/DonationButtonGems/Cooldown:TMP Content/NormalWindowSize/DonationTypes/DonationButtonGems/Price:TMP Content/NormalWindowSize/DonationTypes/DonationButtonGems/CostContainer/CoinButton/CostLabel:TMP Content/NormalWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel:TMP " +
            "Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Title:TMP Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Description:TMP Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Cooldown:TMP Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Price:TMP Content/NormalWindowSize/DonationTypes/DonationButtonMoney/CostContainer/CoinButton/CostLabel:TMP Content/NormalWindowSize/DonationTypes/DonationButtonMoney/CostContainer/PremiumButton/CostLabel:TMP " +
            "Content/LargeWindowSize/DonationTypes/DonationButtonGems/Title:TMP Content/LargeWindowSize/DonationTypes/DonationButtonGems/Description:TMP Content/LargeWindowSize/DonationTypes/DonationButtonGems/Cooldown:TMP Content/LargeWindowSize/DonationTypes/DonationButtonGems/Price:TMP Content/LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/CoinButton/CostLabel:TMP Content/LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel:TMP " +
            "Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Title:TMP Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Description:TMP Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Cooldown:TMP Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Price:TMP Content/LargeWindowSize/DonationTypes/DonationButtonMoney/CostContainer/CoinButton/CostLabel:TMP Content/LargeWindowSize/DonationTypes/DonationButtonMoney/CostContainer/PremiumButton/CostLabel:TMP",
        ["BoostsWindow"] = "Window/GridContainer/Content/Boosts Window/ResourceBonusBox/ActiveBoostsPanel Window/Title:TMP Window/Subtitle:TMP AllPlayerDonations/PlayerDonationsText:TMP",
        ["ChatOverlay"] = "ScrollRect/Grid MessageEntryBox:InputField Title:TMP",
        ["PremiumShopMenu"] = "Content/Offers Content/Crew Content/Gems Navigation:ToggleGroup Navigation/ConstructionTab Navigation/Gems:Toggle Navigation/Gems/Inactive Navigation/Crew:Toggle Navigation/Crew/Inactive Navigation/Offers:Toggle Navigation/Offers/Inactive gemToggle=Navigation/Gems crewToggle=Navigation/Crew offersToggle=Navigation/Offers tGroup=Navigation shipSkinButton=@ShipSkinButton",
        ["SpecialOfferWindow"] = "ScrollView/Content:LootDisplayContainer TimeLeftPanel/TimeLeftText:TMP BigIcon:Image BuyButton/Gems PackName:TMP Description:TMP Title/Text:TMP TimeLeftPanel/Label:TMP Badge/OldPrice:TMP Badge/Amount:TMP Badge/DiscountLabel:TMP BuyButton/Text:TMP",
        ["RefillEnergyWindow"] = ".:DialogLikeWindow BubbleLeft/Options/VideoAd/EnergyPanel/Text:TMP BubbleLeft/Options/VideoAd/EnergyPanel/Slider:Slider BubbleLeft/Options/VideoAd/Button:TitanButton BubbleLeft/Options/VideoAd/Button/Text:TMP BubbleLeft/Options/Gems/EnergyPanel/Text:TMP BubbleLeft/Options/Gems/Button/Text:TMP",
        ["ConfirmWindow"] = ".:DialogLikeWindow CloseButton:TitanButton CharacterLeft:Image BubbleLeft/Title:TMP BubbleLeft/Text:TMP BubbleLeft/ConfirmButton/Text:TMP BubbleLeft/CancelButton/Text:TMP",
        ["GemMeterWindow"] = "- Slider:Slider Amount:TMP Level:TMP Info:TMP Grid:LootDisplayContainer progressSlider=Slider amountLabel=Amount levelLabel=Level topInfoLabel=Info GridGameObject=Grid",
        ["HeroSelectionLine"] = ".:ScrollRect Content/Grid/InventoryLimit/SlotsText:TMP Content/Grid/InventoryLimit/AddSlotsButton/Text:TMP Content/Grid/InventoryLimit/CurrencyPanel:CostDisplay Content/Grid/InventoryLimitPlaceholder1 Content/Grid/InventoryLimitPlaceholder2",
        ["SocialHelpWindow"] = "FriendsContainer/ScrollRect/Content/Grid",
        ["LoyaltyCardInfoWindow"] = "Title:TMP Description:TMP BuyButton:TitanButton BuyButton/Text:TMP",
        ["NameEntryWindow"] = ".:NameEntryWindow Title:TMP NameEntryBox:InputField NameEntryBox/Placeholder:TMP ConfirmButton:TitanButton ConfirmButton/Text:TMP",
        ["Tutorial"] = ".:TutorialController Arrow:TutoArrowTwean fightLocationId=loc-1",
        ["TutorialUi"] = "Bar/Text:TMP",
        ["DebugMenu"] = "- .:DebugMenu FacebookID:TMP ButtonContainer/CooldownFactor/Text:TMP ButtonContainer/TogglePurchaseFail/Text:TMP ButtonContainer/PlayerId:InputField",
        ["fight"] = "Controller:FightController Controller/thermalBeam=@ThermalBeam Controller/thermalBeamDisperse=@Disperse Controller/megaBombProjectile=@Bomb Controller/megaBombExplosion=@Blast",
        ["ThermalBeam"] = ".:LineRenderer",
        ["Disperse"] = ".:Impact,ParticleSystem",
        ["Bomb"] = ".:MeshRenderer",
        ["Blast"] = ".:ParticleSystem,MeshRenderer Megabomb_Shockwave:ParticleSystem",
        ["Explosion"] = ".:ParticleSystem,MeshRenderer",
        ["BasicShield"] = ".:Shield,MeshRenderer,AudioSource",
        ["RevivePanel"] = "Cost:TMP costLabel=Cost",
        ["VideoAdPanel"] = ".:VideoAdPanel Container/Text:TMP Container/Button:TitanButton Container/Button/CostLabel:TMP",
        ["StatsBubble"] = "UpgradeValues Text:TMP",
        ["CombatSlot"] = ".:TitanButton Visual:Image CostIcon:Image CostText:TMP Requirement:TMP",
        ["AbilityButton"] = ".:Image AbilityIcon:Image Elite:Image AbilityIconCharging:Image AbilityButtonCharging:Image Charge:TMP DisabledEffect WalkingEffect DestroyedEffect HealthBar/Slider:Slider",
        ["PremiumAbilityButton"] = ".:Image AbilityIcon:Image CostPanel/CostLabel:TMP ChargePanel/ChargeLabel:TMP AbilityIconDisabled:Image AbilityButtonDisabled:Image",
        ["Flash"] = ".:ParticleSystem",
        ["Ready"] = ".:ParticleSystem",
        ["Impact"] = ".:ParticleSystem,Impact",
        ["Projectile"] = ".:Projectile speed=50",
        ["starmap"] = ".:StarmapController Fog:Fog,AudioSource Fog/Plane:MeshRenderer,BoxCollider Fog/fogRenderer=Fog/Plane " +
            "Fog/Home:StarmapRegion,BoxCollider Fog/Home/data={regionId:'region-home'} Fog/Home/Base:StarmapLocation Fog/Home/Base/data={locationId:'loc-home',locationType:'HOME'} " +
            "Fog/Home/Raider:StarmapLocation Fog/Home/Raider/Enemy_Ship Fog/Home/Raider/data={locationId:'loc-1'} Fog/Home/Rigel:StarmapLocation Fog/Home/Rigel/Enemy_Ship Fog/Home/Rigel/data={locationId:'loc-2'} " +
            "Fog/Home/Marauder:StarmapLocation Fog/Home/Marauder/Enemy_Ship Fog/Home/Marauder/data={locationId:'loc-3'} Fog/Home/Stash:LoyaltyRewardLocation,BoxCollider,MeshRenderer Fog/Home/Stash/collectionEffect=@Explosion " +
            "Fog/Outer:StarmapRegion,BoxCollider Fog/Outer/data={regionId:'region-outer'} Fog/Outer/Nebula:StarmapLocation Fog/Outer/Nebula/Enemy_Ship Fog/Outer/Nebula/data={locationId:'loc-nebula'} " +
            "Fog/Deep:StarmapRegion,BoxCollider Fog/Deep/data={regionId:'region-deep'} Fog/Deep/Far:StarmapLocation Fog/Deep/Far/data={locationId:'loc-5'} Fog/Deep/Invasion:StarmapLocation Fog/Deep/Invasion/Enemy_Ship Fog/Deep/Invasion/data={locationId:'loc-invasion'} " +
            "Fog/Deep/Event:StarmapLocation Fog/Deep/Event/Enemy_Ship Fog/Deep/Event/data={locationId:'EVENT_LOCATION',locationType:'EVENT'}",
        ["LocationFloater"] = "Content/Image:Image Content/Image/ShipIcon:RawImage Content/Image/HeroMask/HeroVisual:Image Content/EventGlow Content/Name:TMP Content/Level:TMP Content/ReplaceNotificationSmall Content/ReplaceNotificationBig Encounter/Name:TMP Encounter/Level:TMP Encounter/Image:Image",
        ["RegionFloater"] = "Image:Image",
        ["AttackFloater"] = "Background/Name:TMP Background/Level/Text:TMP Background/Power/Text:TMP Background/Rewards:LootDisplayContainer Background/ReplaceButton",
        ["ExploreFloater"] = "Background/Cost/Text:TMP",
        ["expedition"] = ".:ExpeditionController BackgroundLocator " +
            "S0:ExpeditionLocation S0/locationId=S0 T0:ExpeditionTreasure T0/treasureId=T0 S1:ExpeditionLocation S1/locationId=S1 T1:ExpeditionTreasure T1/treasureId=T1 S2:ExpeditionLocation S2/locationId=S2 T2:ExpeditionTreasure T2/treasureId=T2 " +
            "S3:ExpeditionLocation S3/locationId=S3 T3:ExpeditionTreasure T3/treasureId=T3 S4:ExpeditionLocation S4/locationId=S4 T4:ExpeditionTreasure T4/treasureId=T4 S5:ExpeditionLocation S5/locationId=S5 T5:ExpeditionTreasure T5/treasureId=T5 " +
            "S6:ExpeditionLocation S6/locationId=S6 T6:ExpeditionTreasure T6/treasureId=T6 S7:ExpeditionLocation S7/locationId=S7 T7:ExpeditionTreasure T7/treasureId=T7 S8:ExpeditionLocation S8/locationId=S8 T8:ExpeditionTreasure T8/treasureId=T8 " +
            "S9:ExpeditionLocation S9/locationId=S9 T9:ExpeditionTreasure T9/treasureId=T9",
        ["ExpeditionFloater"] = "CurrentStage:ParticleSystem Marker:Image Encounter/Image:Image,TitanClickable Encounter/Image/Mask/Hero:Image Encounter/Name:TMP Encounter/Level:TMP",
        ["Path"] = ".:Image",
        ["ExpeditionRoomTypeModifier"] = "Roomtype:Image,TitanClickable Roomtype/NotAllowed Text:TMP",
        ["ExpeditionResetChapterLine"] = "ChapterTitle/ChapterNumber:TMP ChapterTitle/ChapterName:TMP ActionButton:TitanButton ActionButton/Text:TMP",
        ["alliancewar"] = "BackgroundLocator Fleets@AllianceWar",
        ["AllianceWar"] = ".:AllianceWarContoller EnemyShips FriendlyShips maxRowsPerFleet=3 shipPositionsDeltaX=10 shipPositionsDeltaY=4 waveBackgrounds=@Wave0,@Wave1",
        ["WarLocation"] = ".:AllianceWarLocation",
        ["gacha"] = "Basic_room Premium_room Event_room Warp_Effect_Basic@Warp Warp_Effect_Premium@Warp Warp_Effect_Event@Warp Silouhette_Plane/Char_01:MeshRenderer Color_Plane/Char_01:MeshRenderer",
        ["Warp"] = ".:ParticleSystem Flash:ParticleSystem",
        ["GachaRewardPreviewCard"] = ".:GachaRewardPreviewCard,Image,TitanClickable Hero:Image Currency:Image Stars:StarContainer Top:TMP Bottom:TMP Elite Legendary " +
            "background=. clickable=. hero=Hero currency=Currency starContainer=Stars topLine=Top bottomLine=Bottom elite=Elite legendary=Legendary",
        ["AllianceMemberLine"] = "PlayerLevel/PlayerLevelText:TMP PlayerName:TMP PlayerRole:TMP PlayerRankingPoints/PlayerRankingPointsText:TMP PlayerDonations/PlayerDonationsText:TMP DonatedIcon EditMemberButton:TitanButton",
        ["AllianceLine"] = "AllianceName:TMP Members:TMP AllianceLogo/Background1:Image AllianceLogo/Background2:Image AllianceLogo/Symbol:Image AllianceLogo/Frame:Image ActionButton:TitanButton ActionButton/Text:TMP",
        ["AlliancRequestLine"] = "PlayerLevel/PlayerLevelText:TMP PlayerName:TMP PlayerRankingPoints/PlayerRankingPointsText:TMP AcceptPlayerButton:TitanButton DeclinePlayerButton:TitanButton",
        ["ChatMessage"] = "Message:TMP Header/Timestamp:TMP Header/PlayerName:TMP Header/PlayerName/PlayerRole:TMP",
        ["BoostButton"] = ".:TitanButton Title:TMP Description:TMP Visual:Image CostContainer/CostLabel:TMP Time:TMP",
        ["ActiveBoostIcon"] = "ResourceBonus:TMP Visual:Image",
        ["CoinCollectEffect"] = ".:ParticleSystem",
        ["TitaniumCollectEffect"] = ".:ParticleSystem",
        ["UraniumCollectEffect"] = ".:ParticleSystem",
        ["NewRoomIcon"] = ".:TitanClickable Text:TMP Image:Image",
        ["FuseArrow"] = "Part1:TitanClickable Part1/Icon:Image Part1/Text:TMP Part2:TitanClickable Part2/Icon:Image Part2/Text:TMP Part3:TitanClickable Part3/Icon:Image Part3/Text:TMP Fuse1:Image,TitanButton Fuse2:Image,TitanButton",
        ["PremiumPackageButton"] = ".:TitanButton,Image PackageName:TMP Visual:Image Description:TMP SaleDescription/OldDescription:TMP SaleDescription/BonusDescription:TMP Price:TMP PriceBonus BonusBanner/Text:TMP",
        ["LoyaltyCardButton"] = ".:TitanButton Description:TMP PackageName:TMP Price:TMP",
        ["OfferButton"] = ".:TitanButton,Image Banner:Image Banner/Text:TMP Title:TMP TitleWithoutBanner:TMP Price:TMP Visual:Image Timer/Text:TMP Discount/Percentage:TMP Discount/Text:TMP",
        ["CrewButton"] = ".:TitanButton Title:TMP Description:TMP Visual:Image CostContainer/CoinButton CostContainer/PremiumButton CostContainer/CostLabel:TMP UpgradeBridgePanel/Text:TMP",
        ["ShipSkinButton"] = ".:TitanButton Visual:RawImage Title:TMP Description:TMP IsActive/Label:TMP IsActive/Background/Image CostContainer/CostLabel:TMP",
        ["GemMeterInfoPanel"] = ".:GemMeterInfoPopup Slider:Slider Label:TMP progressSlider=Slider amountLabel=Label",
        ["GemMeterDetail"] = "- .:GemMeterWindow isDetail=true Slider:Slider Amount:TMP Level:TMP Info:TMP progressSlider=Slider amountLabel=Amount levelLabel=Level topInfoLabel=Info",
        ["SpecialOfferLabel"] = ".:TMP Bonus",
        ["SpecialOfferPackWindow"] = "Title/Text:TMP Description:TMP BuyButton/Discount/AmountText:TMP BuyButton/Discount/OffText:TMP Availability/Text:TMP BuyButton/Text:TMP Value:TMP ScrollView/Content:LootDisplayContainer",
        ["AchievementsWindow"] = "ScrollRect:ScrollRect ScrollRect/Content/Grid GooglePlay gpAchievementButton=GooglePlay stars=Stars0,Stars1,Stars2,Stars3",
        ["Achievement"] = "Title:TMP Description:TMP InProgress/ProgressBackground/RewardValueText:TMP InProgress/ProgressBackground/Slider:Slider InProgress/ProgressBackground/Slider/Text:TMP Stars:Image CollectReady/Button:Button",
        ["RankingLine"] = "RankNumber:TMP PlayerLevel/PlayerLevelText:TMP Name/PlayerName:TMP Name/PlayerAlliance:TMP PlayerRankingPoints/PlayerRankingPointsText:TMP PlayerPower/PlayerPowerText:TMP ActionButton:TitanButton ActionButton/Text:TMP " +
            "Background:Image AllianceLogo/Background1:Image AllianceLogo/Background2:Image AllianceLogo/Symbol:Image AllianceLogo/Frame:Image",
        ["UpdateWindow"] = "Window/Title:TMP Window/Content/Item:TMP Window/Content/Item/Title:TMP Window/Content/Item/Icon/Image:Image,AspectRatioFitter Window/RewardsPanel/Content:LootDisplayContainer patchItemTemplate=Window/Content/Item",
        ["FeedbackWindow"] = ".:FeedbackWindow Message:InputField",
        ["CreditsWindow"] = ".:CreditsWindow",
        ["RulesWindow"] = ".:DialogLikeWindow BubbleLeft/Title:TMP BubbleLeft/Grid/Rule/Text:TMP",
        ["Corridor"] = ".:Corridor Corner_SW Corner_NW Corner_NE Corner_SE Wall_S Wall_W Wall_N Wall_E wallDoor=@CorridorDoor " +
            "cornerEmpty=@CorridorPiece cornerInside=@CorridorPiece cornerOutside=@CorridorPiece cornerWallH=@CorridorPiece cornerWallV=@CorridorPiece wallClosed=@CorridorPiece wallEmpty=@CorridorPiece",
        ["CorridorDoor"] = ".:MeshFilter,MeshRenderer sharedMesh={vertices:[{}]} sharedMaterial=Door",
        ["leveleditor"] = "Ship:Ship,FightShip,LevelEditorShip LevelEditorUi@LevelEditorUi LevelEditorUi/editorShip=Ship",
        ["LevelEditorUi"] = ".:LevelEditorUi Browser/Names:GridLayoutGroup Browser/Levels:GridLayoutGroup Browser/Categories:GridLayoutGroup Build:GridLayoutGroup Category:GridLayoutGroup AiLevel:GridLayoutGroup " +
            "CategoryToggle:Toggle CategoryToggle/Label:Text AiLevelToggle:Toggle AiLevelToggle/Label:Text ShipName:InputField Difficulty:InputField AiFactor:InputField ShipUuid:InputField FileName:InputField FightPlayerShip:InputField " +
            "Score:Text Power:Text World:LevelEditorWorldInput RoomText:TMP EditRoomPanel HeroSelectionLine:HeroSelectionLine HeroSelectionLine/Content/Grid ArmoryUpgradesPanel/Content/Grid HeroPanel/Content/Grid World/editRoomPanel=EditRoomPanel " +
            "browser=Browser buildButtonLayout=Build categoryLayout=Category aiLevelLayout=AiLevel categoryToggle=CategoryToggle aiLevelToggle=AiLevelToggle shipNameInput=ShipName difficultyInput=Difficulty aiFactorInput=AiFactor " +
            "shipUuidInput=ShipUuid fileNameInput=FileName fightPlayerShip=FightPlayerShip scoreText=Score powerText=Power Difficulty/text=0 AiFactor/text=0",
        ["EmptyButton"] = ".:Button Text:TMP",
        ["ArmoryResearch"] = "Text:TMP Level:TMP PlusButton:Button MinusButton:Button",
        ["HeroLine"] = "Text:TMP Portrait:Image WeaponType:Image Level/Text:TMP StarContainer:StarContainer,Button PlusButton:Button MinusButton:Button DeleteButton:Button" +
            string.Concat(Enumerable.Range(1, 4).Select(i => $" Traits/LevelEditorTrait{i}/Text:TMP Traits/LevelEditorTrait{i}/Level:TMP Traits/LevelEditorTrait{i}/PlusButton:Button Traits/LevelEditorTrait{i}/MinusButton:Button")),
    };

    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// Parent of every prefab, created inactive by Load; Prefab reads its transform, so it is null
    /// and Prefab cannot work until the first Load has run.
    /// </summary>
    private static GameObject prefabHolder;

    /// <summary>
    /// Starts the game as the first scene does (AutoLoad) on the server stand-in's data and
    /// returns the Common scene's root once the build scene shows, every answer the start asked for
    /// has arrived and the loading screen has gone (fails with the errors logged on the way). Call
    /// after World.Reset(). On the level editor's start (LEVELEDITOR) it returns once the game's
    /// data has loaded and the leveleditor scene shows.
    /// </summary>
    public static GameObject Load(Scene startingScene = Scene.BUILD)
    {
        // The start begins from an AutoLoad component, as in the game's first scene; two frames
        // give it time to run before anything else is set up.
        new GameObject("AutoLoad").AddComponent<AutoLoad>();
        World.Frames(2);
        // The models the game loads by path get their children and components before the Common
        // scene exists, so they are complete whenever anything loads them.
        AddAssets();
        // Entries from an earlier Load hang under that Load's holder; dropping them makes every
        // @Name reference build a fresh prefab under the new one.
        prefabs.Clear();
        prefabHolder = new GameObject("Prefabs");
        // Deactivated before any prefab is parented to it, so components added to prefabs never
        // run Awake or Start while they sit here.
        prefabHolder.SetActive(false);
        List<string> errors = new List<string>();
        // Collects errors and exceptions with their stack traces; warnings and plain log lines are
        // ignored, so they never stop the wait or fail the load.
        Application.LogCallback log = (text, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text + "\n" + stack); };
        // Attached before the Common scene exists, so errors raised while it is built and while
        // its components start are caught too.
        Application.logMessageReceived += log;
        try
        {
            GameObject common = StartExample.CreateCommonScene(World.Server.Address, startingScene, root =>
            {
                // The Common layout comes first: the inspector values set next and the scene's own
                // logic look for the components it adds.
                Build(root, "Common");
                // From here on, each scene switch, including the first one of this start, gets its
                // content from SceneFiles.
                root.AddComponent<SceneFiles>();
                // Runs last in the callback because it reads Properties and MusicManager from the
                // finished root.
                SetInspectorValues(root);
            });
            // Read once, after the Common scene exists; the wait below polls this same instance.
            SceneController controller = SceneController.Instance;
            // && binds tighter than ||, so the wait ends when the controller is loaded and its
            // scene is ready, or as soon as the error window opens or any error is logged, with 30
            // as the limit. For LEVELEDITOR, ready means a scene container exists; for any other
            // start, no scene is loading and Synced holds.
            World.RunUntil(() => controller.Loaded && (startingScene == Scene.LEVELEDITOR ? controller.SceneContainer != null : !controller.LoadingScene && Synced()) || ErrorWindow.Opened || errors.Count > 0, 30f);
            // Ten more frames, with 0.1 as World.Frames' second argument, run while the log
            // handler is still attached, so errors raised just after the wait still reach the
            // assertion below.
            World.Frames(10, 0.1f);
            // Passes only if the controller is loaded and nothing was logged as an error; the
            // message lists the logged errors, and it is empty when the wait ended only because
            // the error window opened.
            Assert.True(SceneController.Instance.Loaded && errors.Count == 0, string.Join("\n", errors));
            return common;
        }
        catch (Exception e) when (errors.Count > 0)
        {
            // The filter lets this catch act only when errors were logged, the failed assertion
            // above included; the exception is then replaced by one whose message is the logged
            // errors and whose inner exception is the original. Without logged errors the
            // exception passes through unchanged.
            throw new Exception(string.Join("\n", errors), e);
        }
        finally
        {
            // Detached on every exit, normal, asserted or thrown, so a later Load or test never
            // adds to this call's list.
            Application.logMessageReceived -= log;
        }
    }

    // The answers FirstLoad asks for without waiting have all arrived.
    private static bool Synced()
    {
        // Polled by Load's wait for every start except the level editor; all checks must hold at
        // once, and a single false one keeps Load waiting until its limit.
        return StarmapManager.Instance.IsReady && AchievementsDataManager.Instance.IsReady && MonetizationManager.Instance.IsReady && GachaUi.Instance.HeroTypes != null
            && PlayerDataManager.Instance.MapState != null && PlayerDataManager.Instance.League != null && PremiumShopMenu.Instance.specialOffers != null && !WeeklyCalendar.Instance.IsSyncing;
    }

    // The prefabs the game loads by path (Resources' placeholders filled as the art would be): the
    // ships' hulls, a crew member, the error window, the rooms at each level and door, the expeditions' art.
    private static void AddAssets()
    {
        // Every ShipType's hull prefab, at a path built from the enum name through
        // EnumNameToCamelCase, gets the ShipModel layout. Build skips components an object already
        // has, so repeating this on the same Resources objects in a later Load adds no second copy
        // of any component.
        foreach (ShipType type in Enum.GetValues(typeof(ShipType))) Build(Resources.Load<GameObject>("Ships/Prefabs/Prefab" + type.ToString().EnumNameToCamelCase()), "ShipModel");
        // The gunship's laser and rocket mounts, the destroyed rooms, the laser's, the rocket's and the turret's effects.
        Child(Resources.Load<GameObject>("Ships/Prefabs/PrefabGunship"), "WeaponsC/Laser_1");
        Child(Resources.Load<GameObject>("Ships/Prefabs/PrefabGunship"), "WeaponsC/Rocket_1");
        // Destroyed models for 2x2 and 3x3 rooms with door variants 1 and 2. For doors 2 and door
        // 1 the path is Rooms/Prefabs/Destroyed_2x2/Destroyed_2x2_lvl01_d01_A, the format's {0}
        // filling both size spots.
        for (int doors = 2; doors <= 3; doors++)
        {
            for (int door = 1; door <= 2; door++) Build(Resources.Load<GameObject>(string.Format("Rooms/Prefabs/Destroyed_{0}x{0}/Destroyed_{0}x{0}_lvl01_d0{1}_A", doors, door)), "Model");
        }
        foreach (string effect in new[] { "Laser/", "Rocket/", "Turret/" })
        {
            // Twelve prefabs: each of the three effect folders with each of four parts, every part
            // taking the layout of the same name, so Effects/Prefabs/Rocket/Impact gets Impact's
            // ParticleSystem and Impact components.
            foreach (string part in new[] { "Flash", "Ready", "Impact", "Projectile" }) Build(Resources.Load<GameObject>("Effects/Prefabs/" + effect + part), part);
        }
        // The crew model and the error window take the layouts named Worker and ErrorWindow.
        Build(Resources.Load<GameObject>("Characters/Prefabs/Worker_Male_Rig"), "Worker");
        Build(Resources.Load<GameObject>("Error/ErrorWindow"), "ErrorWindow");
        foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
        {
            // The door count from GetDoors sets the size part of both folder and file. With 2
            // doors the folder string is Rooms/Prefabs/{0}_2x2/{0}_2x2, whose {0} is filled later
            // either with Construction or with the room's camel-case name.
            int doors = type.GetDoors();
            string folder = "Rooms/Prefabs/{0}_" + doors + "x" + doors + "/{0}_" + doors + "x" + doors, name = type.ToString().EnumNameToCamelCase();
            // string.Format fills both {0} with Construction, which gives the construction model
            // of that room size.
            Build(Resources.Load<GameObject>(string.Format(folder, "Construction")), "Model");
            // The icon path uses the enum name in lower case, not the camel-case name used for the
            // models.
            Build(Resources.Load<GameObject>("Rooms/Prefabs/Room_icons/Room_Icon_" + type.ToString().ToLower()), "Model");
            for (int level = 1; level <= 3; level++)
            {
                // Six models per room type, levels 1 to 3 with door variants 1 and 2; {1:00} and
                // {2:00} pad to two digits, so level 1 with door 2 ends in _lvl01_d02_A.
                for (int door = 1; door <= 2; door++) Build(Resources.Load<GameObject>(string.Format(folder + "_lvl{1:00}_d{2:00}_A", name, level, door)), "Model");
            }
        }
        // The expeditions' backgrounds and starmap effects hold one child a tier, from T1: invasion's
        // up to its maxTier 2, nebula's (no maxTier) three.
        foreach ((string name, int tiers) in new[] { ("Nebula", 3), ("Invasion", 2) })
        {
            // Nebula gets children T1 to T3 and invasion T1 and T2, each under both its background
            // prefab and its starmap effect prefab.
            for (int tier = 1; tier <= tiers; tier++)
            {
                Child(Resources.Load<GameObject>("Expeditions/Backgrounds/Expeditions/" + name + "Background"), "T" + tier);
                Child(Resources.Load<GameObject>("Expeditions/StarmapEffects/Expeditions/" + name + "Effect"), "T" + tier);
            }
        }
        // Cleared after every prefab above has its children and components, so anything
        // ResourceLoader had cached before is loaded again.
        ResourceLoader.Instance.ClearCache();
    }

    // What the Inspector holds beyond the layouts' simple values.
    private static void SetInspectorValues(GameObject common)
    {
        // Properties has to be on the Common root itself; its star prefab is the Image of the Star
        // layout, built on first use through Prefab.
        common.GetComponent<Properties>().starSprites.prefab = Prefab("Star").GetComponent<Image>();
        // Searching inactive children too finds the MusicManager on the Managers object even if
        // that object is inactive.
        MusicManager music = common.GetComponentInChildren<MusicManager>(true);
        // Each list holds one sequence of a single clip loaded from Resources by name: general
        // music here, battle music next, and one ambient sound.
        music.otherSequences = new[] { new MusicSequence { sequence = new[] { Resources.Load<AudioClip>("Music") } } };
        music.battleSequences = new[] { new MusicSequence { sequence = new[] { Resources.Load<AudioClip>("BattleMusic") } } };
        music.ambientSounds = new[] { Resources.Load<AudioClip>("Wind") };
    }

    /// <summary>The prefab of that name, made from its layout and kept where it never wakes.</summary>
    public static GameObject Prefab(string name, Type type = null)
    {
        // A cached prefab comes back as it is; type matters only on the call that creates it.
        if (prefabs.TryGetValue(name, out GameObject prefab)) return prefab;
        prefab = new GameObject(name);
        prefab.transform.SetParent(prefabHolder.transform, false);
        // Registered before Build, so a layout that refers to its own name through @ gets this
        // object back instead of building another one and recursing without end.
        prefabs[name] = prefab;
        // A requested component type that the layout lacks is added first, so Value's GetComponent
        // on the result finds it; a non-Component type is ignored here.
        if (type != null && typeof(Component).IsAssignableFrom(type) && prefab.GetComponent(type) == null) prefab.AddComponent(type);
        // A name with no layout still yields an empty object that only Build's last pass fills.
        Build(prefab, name);
        return prefab;
    }

    /// <summary>Adds the layout's objects, components and Inspector values to root.</summary>
    public static void Build(GameObject root, string layout)
    {
        // Field entries wait until every object and component of the layout exists, so a value may
        // name a path or a component declared later in the same string.
        List<string[]> fields = new List<string[]>();
        if (Layouts.TryGetValue(layout, out string spec))
        {
            // Entries are split on spaces, which is why paths write a space as ~ and why the JSON
            // values in the layouts contain no spaces.
            foreach (string entry in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The dash deactivates the object the layout is built on, never a child; the
                // remaining entries still apply to it.
                if (entry == "-")
                {
                    root.SetActive(false);
                    continue;
                }
                // An entry with '=' after at least one character is a field. This check comes
                // before the split on ':', so a JSON value full of colons never reaches the object
                // branch.
                int eq = entry.IndexOf('=');
                if (eq > 0)
                {
                    fields.Add(new[] { entry.Substring(0, eq), entry.Substring(eq + 1) });
                    continue;
                }
                // parts[0] is the path, optionally followed by @Layout; parts[1], when present,
                // lists the components to add.
                string[] parts = entry.Split(':');
                int at = parts[0].IndexOf('@');
                // With no @ the whole first part is the path; with one, only the text before it.
                GameObject go = Child(root, at < 0 ? parts[0] : parts[0].Substring(0, at));
                // A nested layout is built onto that child itself, not onto a prefab, and runs all
                // three passes for the child's subtree before this layout goes on: FightUi's
                // PlayerHealthBar@HealthBar gets HealthBar's ShipHealthBar, slider and texts in
                // place.
                if (at >= 0) Build(go, parts[0].Substring(at + 1));
                if (parts.Length > 1)
                {
                    foreach (string typeName in parts[1].Split(','))
                    {
                        Type type = TypeNamed(typeName);
                        // A component already on the object is kept, so building the same object
                        // twice, or two entries naming the same path, adds no duplicate.
                        if (go.GetComponent(type) != null) continue;
                        Component c = go.AddComponent(type);
                        // A new Slider gets a Fill Area/Fill child holding an Image as its
                        // fillRect; adding the Image gives that child a RectTransform, which the
                        // cast needs.
                        if (c is Slider slider) slider.fillRect = (RectTransform)Child(go, "Fill Area/Fill").AddComponent<Image>().transform;
                    }
                }
            }
        }
        // The second pass applies the held-back fields in the order they were written, so when one
        // member appears twice the later value wins.
        foreach (string[] field in fields)
        {
            // The last slash splits object path from member. PlayerShip/FightShip.enabled names
            // member enabled of FightShip on PlayerShip; an entry without a slash, such as
            // maxGameLength=180, targets the layout's root.
            int slash = field[0].LastIndexOf('/');
            // The object part goes through Child like any other path, so ~ stands for a space here
            // too.
            GameObject go = slash < 0 ? root : Child(root, field[0].Substring(0, slash));
            string name = field[0].Substring(slash + 1), typeName = null;
            // Type.member picks a component by the name of its type. Without that, the first
            // component having a public member of that name wins, which is why enabled, present on
            // every Behaviour, is always written with a type in the layouts.
            if (name.Contains('.')) (typeName, name) = (name.Split('.')[0], name.Split('.')[1]);
            Component owner = go.GetComponents<Component>().FirstOrDefault(c => (typeName == null || c.GetType().Name == typeName) && c.GetType().GetMember(name).Length > 0);
            // The message names the layout and the entry when no component on that object has the
            // member.
            Assert.True(owner != null, layout + ": no component with a member " + field[0]);
            // A public field is set when there is one, else the property of that name; both go
            // through Value with the member's declared type.
            if (owner.GetType().GetField(name) is FieldInfo f) f.SetValue(owner, Value(root, f.FieldType, field[1]));
            else owner.GetType().GetProperty(name).SetValue(owner, Value(root, owner.GetType().GetProperty(name).PropertyType, field[1]));
        }
        // The last pass visits every MonoBehaviour below root, inactive ones included, after the
        // layout's own values are in, so it never overwrites them. Because it repeats on each
        // Build, a field filled by an earlier call stays as it is.
        foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Engine and library components such as Camera or Slider are left alone, whatever
            // fields of theirs are empty.
            if (b.GetType().Assembly != typeof(SceneController).Assembly) continue;
            foreach (FieldInfo f in b.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only public instance fields whose type is a UnityEngine.Object and that are
                // still empty count. Equals(null) also treats a Unity object that compares equal
                // to null as empty. Arrays are skipped, since an array type is no
                // UnityEngine.Object.
                if (!typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || !(f.GetValue(b) is null || f.GetValue(b).Equals(null))) continue;
                bool scene = f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType);
                // Fields of GameObject or Component type are scene references and stay empty
                // unless the name ends in Prefab, in any letter case.
                if (scene && !f.Name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase)) continue;
                bool own = f.FieldType.Assembly == typeof(SceneController).Assembly;
                // Assets, such as materials or audio clips, load from Resources with the field's
                // name as path. A prefab field of a game type gets @ plus that type's name; of an
                // engine type, the field name with its first letter raised and the six letters of
                // Prefab cut: weeklyCalendarDayPrefab, 23 letters, gives W plus Substring(1, 16),
                // that is WeeklyCalendarDay.
                f.SetValue(b, Value(root, f.FieldType, !scene ? f.Name : "@" + (own ? f.FieldType.Name : char.ToUpper(f.Name[0]) + f.Name.Substring(1, f.Name.Length - 7))));
            }
        }
    }

    private static object Value(GameObject root, Type type, string text)
    {
        // The order of checks matters: an enum name is parsed before anything else, so enum
        // members never reach the JSON, array or path branches.
        if (type.IsEnum) return Enum.Parse(type, text);
        // Text starting with { or [ is JSON for the target type, with non-public default
        // constructors allowed. A [json] array of a class comes here rather than through the comma
        // split, and {} gives a blank instance of the type.
        if (text.StartsWith("{") || text.StartsWith("[")) return Newtonsoft.Json.JsonConvert.DeserializeObject(text, type, new Newtonsoft.Json.JsonSerializerSettings { ConstructorHandling = Newtonsoft.Json.ConstructorHandling.AllowNonPublicDefaultConstructor });
        if (type.IsArray)
        {
            // Other arrays split on commas and convert each item with the element type:
            // waveBackgrounds=@Wave0,@Wave1 becomes two prefab references,
            // stars=Stars0,Stars1,Stars2,Stars3 four child paths. Items are not trimmed.
            string[] items = text.Split(',');
            Array array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(Value(root, type.GetElementType(), items[i]), i);
            return array;
        }
        // Numbers, booleans and strings convert with the invariant culture, so maxMessages=3 gives
        // the int 3 whatever the machine's locale.
        if (type.IsPrimitive || type == typeof(string)) return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        // Anything else that is neither a GameObject nor a Component loads from Resources with the
        // text as path; Resources.Load<T> is called through reflection because T is only known at
        // run time.
        if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)) return typeof(Resources).GetMethod("Load", new[] { typeof(string) }).MakeGenericMethod(type).Invoke(null, new object[] { text });
        // Scene references: @Name is the cached prefab of that layout, created with the target
        // type added; any other text is a path below root.
        GameObject go = text.StartsWith("@") ? Prefab(text.Substring(1), type) : Child(root, text);
        // A Component target gets that component of the object, which is null for a path whose
        // object lacks it.
        return type == typeof(GameObject) ? go : (object)go.GetComponent(type);
    }

    private static GameObject Child(GameObject root, string path)
    {
        // "." is the root itself; any other path has ~ turned back into spaces, because spaces
        // separate layout entries: Main~Camera becomes Main Camera.
        return path == "." ? root : World.Child<Transform>(root, path.Replace('~', ' ')).gameObject;
    }

    /// <summary>
    /// Built once, from the game's assembly, GameObject's assembly and the Adjust SDK's, keeping
    /// only Component types; when a short name appears more than once, the first type found wins.
    /// </summary>
    private static readonly Dictionary<string, Type> types = new[] { typeof(SceneController).Assembly, typeof(GameObject).Assembly, typeof(com.adjust.sdk.Adjust).Assembly }
        .SelectMany(a => a.GetTypes()).Where(t => typeof(Component).IsAssignableFrom(t)).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

    private static Type TypeNamed(string name)
    {
        // TMP is shorthand for TextMeshProUGUI; an unknown name fails the assertion, which quotes
        // it.
        Assert.True(types.TryGetValue(name == "TMP" ? "TextMeshProUGUI" : name, out Type type), "no component type " + name);
        return type;
    }
}

/// <summary>
/// Stands in for the scene files: while SceneController switches scenes, the new scene's content
/// (its SceneContainer, built from LoadedGame.Layouts under the scene's name) appears.
/// </summary>
public class SceneFiles : MonoBehaviour
{
    internal void Update()
    {
        // Runs every frame on the Common root that Load gave this component.
        SceneController controller = SceneController.Instance;
        // Acts only while a switch is loading into a real scene, not NONE, and the controller has
        // no container yet; outside that window nothing is built.
        if (!controller.LoadingScene || controller.CurrentScene == Scene.NONE || controller.SceneContainer != null) return;
        // The lower-case scene name is both the object's name and the layout key: FIGHT builds the
        // fight layout. A scene with no layout, such as SCOUT, still gets an object, filled only
        // by Build's last pass.
        GameObject scene = new GameObject(controller.CurrentScene.ToString().ToLower());
        // Kept inactive while Build and SceneContainer are added, so the new components' Awake
        // runs only on activation, once every field is in place.
        scene.SetActive(false);
        LoadedGame.Build(scene, scene.name);
        scene.AddComponent<SceneContainer>();
        scene.SetActive(true);
    }
}
