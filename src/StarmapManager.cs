/*
 * Loads the starmap region and location definitions from the server and serves them by id. Awake
 * publishes Instance. The Load coroutine fetches the regions and indexes each region and each
 * contained location in two dictionaries. It then appends client-side event, league and
 * alliance-war locations to their configured regions and retypes configured expedition locations.
 * IsReady becomes true only when Load finishes without throwing. GetRegion and GetLocation throw
 * for unknown ids rather than returning null.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

public class StarmapManager : MonoBehaviour
{
    //------------------------------------
    // Variables
    //------------------------------------

    public bool IsReady { get; private set; }

    /// <summary>
    /// Id of the EVENT location created in Load; eventRegionID names the region it is appended to.
    /// </summary>
    public string eventLocationID;
    public string eventRegionID;

    /// <summary>
    /// Ids for the PVP locations added for league and alliance war. The matching region fields must
    /// name regions present in the server data, because Load indexes them directly.
    /// </summary>
    public string leagueFakeLocationID = "LEAGUE_FAKE_LOCATION";
    public string leagueFakeRegionID;

    public string allianceWarFakeRegionID;

    public string allianceWarFakeLocationID;

    /// <summary>
    /// Created only by Load and null before its first successful response.
    /// </summary>
    private Dictionary<string, LocationData> locations;
    private Dictionary<string, RegionData> regions;

    public static StarmapManager Instance
    {
        get;
        private set;
    }

    //------------------------------------
    // Event Functions / Coroutines
    //------------------------------------

    void Awake()
    {
        // Instance points to the most recently awakened manager.
        Instance = this;
        IsReady = false;
    }

    public IEnumerator Load()
    {
        // Cleared at the start, so a reload marks the data unavailable while the request runs.
        IsReady = false;

        string url = Properties.instance.urls.client.data.getStarmapRegions;
        TitanWWW www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Starmap"));
            // A failed request leaves the previous dictionaries in place and IsReady false.
            throw new TitanException("Could not load starmap regions", www.answer.statusCode);
        }

        // Both dictionaries are rebuilt from scratch on each successful response.
        regions = new Dictionary<string, RegionData>();
        locations = new Dictionary<string, LocationData>();

        RegionData[] regionArray = JsonConvert.DeserializeObject<RegionData[]>(www.answer.text);
        for (int i = 0; i < regionArray.Length; i++)
        {
            // Add throws on a duplicate region or location id, which stops the load with IsReady
            // still false.
            regions.Add(regionArray[i].regionId, regionArray[i]);

            //Check for null to avoid errors with empty arrays
            if (regionArray[i].locations != null)
            {
                for (int j = 0; j < regionArray[i].locations.Length; j++)
                {
                    locations.Add(regionArray[i].locations[j].locationId, regionArray[i].locations[j]);
                }
            }
        }

        //set up custom locations that are not part of the starmap, but work like normal locations

        //event object
        LocationData eventLocation = new LocationData();
        eventLocation.locationId = eventLocationID;
        eventLocation.locationType = StarmapLocationType.EVENT;
        locations.Add(eventLocation.locationId, eventLocation);

        // The region's array is replaced by a copy with the event location appended, and a null
        // array counts as empty. Example: a region with two locations ends up with three.
        var locationList = new List<LocationData>(regions[eventRegionID].locations ?? new LocationData[0]);
        locationList.Add(eventLocation);
        regions[eventRegionID].locations = locationList.ToArray();

        //expeditions
        foreach (var expedition in GameSettingsManager.Instance.GameSettings.expeditions.Keys)
        {
            var settings = GameSettingsManager.Instance.GameSettings.expeditions[expedition];
            // Each configured expedition must point at a location the server sent; otherwise
            // loading stops.
            if (!locations.ContainsKey(settings.locationId))
            {
                throw new TitanException("Server sends unknown location ID for expedition : " + settings.locationId);
            }

            // The type switches to EXPEDITION only for ids that the settings list as expedition
            // locations.
            if (GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(settings.locationId))
            {
                locations[settings.locationId].locationType = StarmapLocationType.EXPEDITION;
            }

        }

        //league
        LocationData leagueLocation = new LocationData();
        leagueLocation.locationId = leagueFakeLocationID;
        leagueLocation.locationType = StarmapLocationType.PVP;
        // The league and war ids must differ from each other and from all server ids, or Add
        // throws.
        locations.Add(leagueLocation.locationId, leagueLocation);

        locationList = new List<LocationData>(regions[leagueFakeRegionID].locations ?? new LocationData[0]);
        locationList.Add(leagueLocation);
        regions[leagueFakeRegionID].locations = locationList.ToArray();

        //war
        LocationData warLocation = new LocationData();
        warLocation.locationId = allianceWarFakeLocationID;
        warLocation.locationType = StarmapLocationType.PVP;
        locations.Add(warLocation.locationId, warLocation);

        locationList = new List<LocationData>(regions[allianceWarFakeRegionID].locations ?? new LocationData[0]);
        locationList.Add(warLocation);
        regions[allianceWarFakeRegionID].locations = locationList.ToArray();
        IsReady = true;
    }

    public RegionData GetRegion(string id)
    {
        // Unknown ids throw instead of returning null.
        if (!regions.ContainsKey(id))
        {
            throw new TitanException("No region data found for ID : " + id);
        }
        return regions[id];
    }

    public LocationData GetLocation(string id)
    {
        if (!locations.ContainsKey(id))
        {
            throw new TitanException("No location data found for ID : " + id);
        }
        return locations[id];
    }

    public RegionData GetParentRegionOfLocation(string locationId)
    {
        // Scans the locations of each region and returns the first region containing the id, or
        // null if none does. The league, war and event locations are found too, since Load
        // appended them to their regions.
        foreach (var region in regions.Keys)
        {
            foreach(var location in regions[region].locations)
            {
                if(location.locationId == locationId)
                {
                    return regions[region];
                }
            }
        }
        return null;
    }
}

//------------------------------------
// Data classes
//------------------------------------

[System.Serializable]
public class RegionData
{
    public int color;
    public LocationData[] locations;
    public string regionId;
    public int requiredRadarLevel;
}

[System.Serializable]
public class LocationData
{
    public int levelRangeMax;
    public int levelRangeMin;
    public string locationId;
    public StarmapLocationType locationType;
}
