/*
 * Singleton that downloads the hull table as JSON and answers lookups by ship type. Load is a
 * coroutine, and IsReady becomes true only after a successful parse. GetProperties should wait for
 * that, because the table is null until then.
 */
using UnityEngine;
using ExtensionMethods;
using System.Collections;
using Newtonsoft.Json;

public class ShipPropertiesManager : MonoBehaviour, IShipPropertiesManager
{
	public static ShipPropertiesManager Instance {
		get;
		private set;
	}

	public string getShipPropertiesUrl;
	public bool IsReady { get; private set; }

	private ShipProperties[] allShipProperties;

	public ShipProperties GetProperties (ShipType type)
	{
		for (int i = 0; i < allShipProperties.Length; i++) {
			if (allShipProperties [i].shipType == type) {
				return allShipProperties [i];
			}
		}
		// A type absent from the table throws rather than returning null.
		throw new TitanException ("Ship properties not found for type " + type);
	}

	void Awake ()
	{
		Instance = this;
		IsReady = false;
	}

	public IEnumerator Load ()
	{
		string url = getShipPropertiesUrl;
		TitanWWW titanWWW = new TitanWWW(url);
		yield return StartCoroutine (CommunicationUtils.Instance.WaitForRequest (titanWWW));

		if (!titanWWW.answer.isSuccess) {
			MessageSystem.Instance.Message (LocalizationController.instance.Localize ("MsgSystem_Fail_Load_Ship_Properties"));
			// The failure is shown to the player and then thrown, ending the coroutine with
			// IsReady still false.
			throw new TitanException ("Failed to load ship properties", titanWWW.answer.statusCode);
		} else {
			string downloadText = titanWWW.answer.text;
			allShipProperties = JsonConvert.DeserializeObject<ShipProperties[]> (downloadText);
			IsReady = true;
		}
	}
}
