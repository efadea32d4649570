/*
 * Shows a ship's stored cargo of one type (coins, titanium or uranium) as a floating on-screen
 * marker and an opened cargo container, and accrues that cargo over time. Init must run first: it
 * sets the floater, image, audio source and container that every other method reads, then loads
 * amounts through UpdateCargo. UpdateCargo copies stored amount, capacity and hourly rate from
 * PlayerDataManager.MapResources. Each TriggerAtInterval adds resources for the time since the
 * last update, then shows or hides the floater and container and picks the normal or "storage
 * full" sprite. PlayCollectionAnimation plays the type's sound and collect animation and closes
 * the container.
 */
using UnityEngine;
using UnityEngine.UI;

public class Cargo : TimedScript {

	public enum CargoType {

		COINS,
		TITANIUM,
		URANIUM
	}

	public Ship ParentShip {
        get; private set;
    }

	public GameObject worldFloaterPrefab;

    public CargoType type;

    public float resources;

	public GameObject ResourceFloater {
		get; private set;
	}

	public Sprite titaniumFloaterFull;
	public Sprite uraniumFloaterFull;
	public Sprite coinFloaterFull;

	public AudioClip coinCollectionSound;
	public AudioClip titaniumCollectionSound;
	public AudioClip uraniumCollectionSound;

	private AudioSource audioSource;

    /// <summary>
    /// Upper bound for resources; UpdateResources clamps to it and the floater threshold is one
    /// percent of it.
    /// </summary>
    private int capacity;
    private float lastResourceUpdate;

    private Image resourceFloaterImage;
    /// <summary>
    /// Accrual rate per hour, set by UpdateCargo; zero for titanium and uranium, so only coins grow
    /// over time.
    /// </summary>
    private int speed;

    public Animator collectionAnimation;
    private GameObject container;

    public void Init(Ship parentShipIn) {
        this.ParentShip = parentShipIn;
        this.lastResourceUpdate = Time.time;

        // The floater is added to CommonUi rather than parented here, which is why OnDisable and
        // OnDestroy hide and destroy it by hand.
        var worldFloater = Instantiate(this.worldFloaterPrefab);
        worldFloater.name = "WorldFloater(CargoShip" + this.type + ")";

        CommonUi.Instance.AddWorldFloater(worldFloater);

        worldFloater.transform.position = this.transform.position;

        // The prefab holds one child per cargo type; the one matching type is kept and the other
        // two are destroyed, so ResourceFloater stays null only if type matches none of them.
        var titaniumFloater = worldFloater.transform.Find("TitaniumFloater").gameObject;
        if (this.type == CargoType.TITANIUM) {
			this.ResourceFloater = titaniumFloater;
		} else {
			Destroy(titaniumFloater.gameObject);
		}

		var UraniumFloater = worldFloater.transform.Find("UraniumFloater").gameObject;
		if(this.type == CargoType.URANIUM) {
			this.ResourceFloater = UraniumFloater;
		} else {
			Destroy(UraniumFloater.gameObject);
		}

		var CoinFloater = worldFloater.transform.Find("CoinFloater").gameObject;
		if(this.type == CargoType.COINS) {
			this.ResourceFloater = CoinFloater;
		} else {
			Destroy(CoinFloater.gameObject);
		}

		if(ResourceFloater != null) {

			this.ResourceFloater.SetActive(false);
			var cargoFloater = this.ResourceFloater.AddComponent<CargoFloater>();
			cargoFloater.LinkedCargo = this;
			resourceFloaterImage = this.ResourceFloater.GetComponent<Image>();
		}

		this.audioSource = GetComponent<AudioSource>();

		//This is just a redundant childobject container used to animate open or close the cargo space
		this.container = this.transform.Find("CargoContainer").gameObject;
		container.SetActive(false);

		// UpdateCargo may switch the container on, which only happens in the BUILD scene when
		// speed is above zero.
		if(PlayerDataManager.Instance.MapResources != null){
			UpdateCargo();
		}

		// When the container was opened, run one interval at once to catch up; if the floater then
		// stays hidden, the collect trigger runs at 100x speed so the closing animation finishes
		// almost at once.
		if(container.activeSelf){
			TriggerAtInterval();

			if(this.ResourceFloater != null && !this.ResourceFloater.activeSelf){
				collectionAnimation.speed = 100f;
				collectionAnimation.SetTrigger("collect");
			}
		}
	}

	public void UpdateCargo() {
		this.capacity = PlayerDataManager.Instance.MapResources.capacity;

		if(this.type == CargoType.TITANIUM) {
			this.resources = PlayerDataManager.Instance.MapResources.titanium;
			this.speed = 0;
		}

		if(this.type == CargoType.URANIUM) {
			this.resources = PlayerDataManager.Instance.MapResources.uranium;
			this.speed = 0;
		}

		if(this.type == CargoType.COINS) {
			this.resources = PlayerDataManager.Instance.MapResources.coins;
			this.speed = PlayerDataManager.Instance.MapResources.speed;
		}

		if(SceneController.Instance.CurrentScene == Scene.BUILD) {
			this.container.SetActive(this.speed > 0);
		}
	}

	public override void TriggerAtInterval()
    {
		UpdateResources();
		UpdateResourceFloater();
	}

	private void UpdateResources() {
		float currentTime = Time.time; 
		// Seconds since the last update, or since Init on the first call.
		float elapsedTime = currentTime - this.lastResourceUpdate;
		// The first call measures from the time Init ran.
		this.lastResourceUpdate = currentTime;
		
		// Speed is per hour, so seconds are divided by 3600: at speed 360 and 10 seconds elapsed,
		// 360 * 10 / 3600 adds 1.
		this.resources += elapsedTime * this.speed / 3600;
		this.resources = Mathf.Min(this.capacity, this.resources);
	}

	public void UpdateResourceFloater() {
		if(this.ResourceFloater == null) {return;}
		// Shown only from 5 units and from one percent of capacity: with capacity 1000 the floater
		// needs at least 10.
		if(this.resources >= 5 && this.resources >= this.capacity * 0.01f) {
			// True when the ship's total storage of the matching room type already holds at least
			// its capacity, so collecting would add nothing.
			bool storageFull =
				(this.type == CargoType.TITANIUM && this.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE) <= PlayerDataManager.Instance.Titanium) ||
				(this.type == CargoType.URANIUM && this.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) <= PlayerDataManager.Instance.Uranium) ||
				(this.type == CargoType.COINS && this.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT) <= PlayerDataManager.Instance.Coins);
			
			// With no override set, Image.overrideSprite reads back as sprite, so equality means
			// the normal sprite is showing and the full sprite is applied only once.
			if (storageFull && this.resourceFloaterImage.sprite == this.resourceFloaterImage.overrideSprite)
			{
				// Set floater image.
				Sprite newSprite;
				switch (this.type)
				{
					case CargoType.COINS:
						newSprite = this.coinFloaterFull;
						break;
					case CargoType.TITANIUM:
						newSprite = this.titaniumFloaterFull;
						break;
					case CargoType.URANIUM:
						newSprite = this.uraniumFloaterFull;
						break;
					default:
						throw new TitanException("Unknown cargo type : " + this.type, -1);
				}

				this.resourceFloaterImage.overrideSprite = newSprite;
			}
			else if (!storageFull && this.resourceFloaterImage.sprite != this.resourceFloaterImage.overrideSprite)
			{
				// Clearing the override returns the image to its normal sprite once storage has
				// room again.
				this.resourceFloaterImage.overrideSprite = null;
			}

			this.ResourceFloater.SetActive(true);
			this.container.SetActive(true);
		} else {
			this.ResourceFloater.SetActive(false);
			this.container.SetActive(false);
		}
	}

	void OnDisable() {
		if(ResourceFloater != null) {
			this.ResourceFloater.SetActive(false);
		}
	}

	void OnDestroy() {
		if(ResourceFloater != null) {
			Destroy(this.ResourceFloater);
		}
	}

	/// <summary>
	/// Does not change resources; it only gives feedback and closes the container until the next
	/// interval opens it again.
	/// </summary>
	public void PlayCollectionAnimation() {

		if (type == CargoType.COINS) {
			audioSource.PlayOneShot(coinCollectionSound);
		}
		else if (type == CargoType.TITANIUM) {
			audioSource.PlayOneShot(titaniumCollectionSound);
		}
		else if (type == CargoType.URANIUM) {
			audioSource.PlayOneShot(uraniumCollectionSound);
		}
		
		this.collectionAnimation.speed = 1;
		this.collectionAnimation.SetTrigger("collect");
		this.container.SetActive(false);
	}
}
