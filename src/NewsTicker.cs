/*
 * Shows a news ticker line on a surface by rendering the text once into a texture instead of
 * drawing it every frame. While enabled, RefreshTicker alternates a random announcement (keys 1 to
 * 15) and a random advertisement (keys 1 to 8) every 105 seconds. Each change turns the camera on
 * and, a frame later, sets render, so OnPostRender copies the render texture into a new Texture2D,
 * hides the text, turns the camera off and puts the texture on textRenderer's material.
 */
using UnityEngine;

public class NewsTicker : MonoBehaviour {

	private const int ANNOUNSCEMENT_COUNT = 15;
	private const int ADVERTISEMENT_COUNT = 8;

	public TMPro.TextMeshProUGUI tickerText;

	public RenderTexture renderTexture;

	public Renderer textRenderer;

	private Camera renderCamera;

	void Awake() {

		this.renderCamera = GetComponent<Camera>();
		this.renderCamera.enabled = false;
	}

	private bool render;

	void OnEnable() {
		// Started by name so that OnDisable can stop it by the same name.
		StartCoroutine("RefreshTicker");
	}

	void OnDisable() {
		StopCoroutine("RefreshTicker");
	}

	void SetAnnouncement() {

		this.tickerText.gameObject.SetActive(true);
		this.tickerText.text = LocalizationController.instance.Localize(string.Format("BuildScene_NewsTicker_Announcement_{0}", Random.Range(1, 16)));
		this.renderCamera.enabled = true;
	}

	void SetAdvertisement() {
		
		this.tickerText.gameObject.SetActive(true);
		this.tickerText.text = LocalizationController.instance.Localize(string.Format("BuildScene_NewsTicker_Advertisement_{0}", Random.Range(1, 9)));
		this.renderCamera.enabled = true;
	}

	private System.Collections.IEnumerator RefreshTicker(){

		SetAnnouncement();
		yield return null;
		render = true;
		yield return new WaitForSeconds(105);
		SetAdvertisement();
		yield return null;
		render = true;
		yield return new WaitForSeconds(105);

		// Restarts itself by name, keeping the cycle stoppable from OnDisable.
		StartCoroutine("RefreshTicker");
	}

	void OnPostRender() {

		if(render){

			this.render = false;

			this.tickerText.gameObject.SetActive(false);

			RenderTexture.active = this.renderTexture;
			// A new texture is made per capture; RGB24 without mipmaps.
			Texture2D texture = new Texture2D(this.renderTexture.width, this.renderTexture.height, TextureFormat.RGB24, false);
			texture.ReadPixels(new Rect(0, 0, this.renderTexture.width, this.renderTexture.height), 0, 0);
			texture.Apply();

			texture.name = "TicketTextTexture";

			RenderTexture.active = null;

			this.renderCamera.enabled = false;

			this.textRenderer.material.mainTexture = texture;
		}
	}
}
