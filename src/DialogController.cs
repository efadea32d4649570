/*
 * Runs a single on-screen dialogue made of localized lines stored under numbered keys such as
 * key_0 and key_1. PlayDialog gives every line one sprite and side, while PlayDialogDynamic reads
 * a side and skin from a bracket prefix on each line. Both fill the shared lines array, store the
 * end callback and start the dialogue only while this object is inactive. Clicked then advances
 * one line per call, sliding characters in and out and starting setTextDelayed and doAlphaFade
 * coroutines for the bubbles. After the last line, closeDialogueDelayed restores the time scale,
 * hides everything and invokes the callback.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Responsible for starting and displaying dialogues.
/// </summary>
public class DialogController : MonoBehaviour {

	public static DialogController Instance { get; private set; }

	/// <summary>
	/// Horizontal offset in world units that a character slides in from and back out to, relative
	/// to its default position.
	/// </summary>
	public float characterXMovement;
	public float characterMovementTime;
	public float bubbleDelayTime;
	public float bubbleScaleUpTime;
	public float bubbleScaleDownTime;
	public float alphaTime;

	GameObject bubbleLeft;
	/// <summary>
	/// Bubble scales are captured once in Awake and later serve as tween targets, since bubbles are
	/// scaled to zero or to half between lines.
	/// </summary>
	Vector3 bubbleLeftNormalScale;
	GameObject bubbleRight;
	Vector3 bubbleRightNormalScale;
	public Image characterLeft;
	Image characterRight;

	/// <summary>
	/// Vector3.zero marks the default positions as not yet captured; Clicked fills them on its
	/// first call.
	/// </summary>
	Vector3 characterLeftDefaultPos = Vector3.zero;
	Vector3 characterRightDefaultPos = Vector3.zero;

	int current;
	TMPro.TextMeshProUGUI currentText;
	DialogueLine[] lines;
	Callback onEnd;
	TMPro.TextMeshProUGUI textLeft;
	TMPro.TextMeshProUGUI textRight;

	Image raycastCatcher;

	void Awake () {
		Instance = this;

		// Children are looked up by fixed names, so renaming BubbleLeft, BubbleRight,
		// CharacterLeft, CharacterRight or the Text children breaks Awake.
		bubbleLeft = transform.Find ("BubbleLeft").gameObject;
		bubbleLeftNormalScale = bubbleLeft.transform.localScale;
		bubbleRight = transform.Find ("BubbleRight").gameObject;
		bubbleRightNormalScale = bubbleRight.transform.localScale;
		characterLeft = transform.Find ("CharacterLeft").GetComponent<Image>();
		characterRight = transform.Find ("CharacterRight").GetComponent<Image>();
		textLeft = transform.Find("BubbleLeft/Text").GetComponent<TMPro.TextMeshProUGUI>();
		textRight = transform.Find ("BubbleRight/Text").GetComponent<TMPro.TextMeshProUGUI>();
		raycastCatcher = GetComponent<Image> ();

		//All children off
		for (var i = 0; i < transform.childCount; i++) {
			transform.GetChild (i).gameObject.SetActive (false);
		}
		// The object starts inactive, and both PlayDialog methods treat an active object as a
		// dialogue already in progress.
		this.gameObject.SetActive (false);
	}

	/// <summary>
	/// Starts dialogue and assigns a callback function to be called when it is over.
	/// </summary>
	public void PlayDialogDynamic (string key, Callback onEndIn = null)
	{
		if (gameObject.activeSelf) {
			Debug.LogError ("not playing dialog " + key + " because another dialog already in progress");
			return;
		}
		GetComponent<TitanButton> ().EnableButtonSound ();

		var arrayKeys = LoadLines (key);
		lines = new DialogueLine[arrayKeys.Length];

		Sprite character = null;
		bool left = false;
		// Side and character persist across iterations, so a line without a bracket prefix reuses
		// the previous prefix's values; before any prefix they are right side and no sprite.
		for (int i = 0; i < arrayKeys.Length; ++i) {

			string text = arrayKeys [i];
			if (text.StartsWith ("[")) {
				//Subtract the side word
				string dialogStart = arrayKeys [i].Substring (1, arrayKeys [i].IndexOf (']') - 1);
				left = dialogStart.Split (':')[0] == "L";
				character = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/" + dialogStart.Split(':')[1]);
				//Subtract the text
				text = text.Substring (arrayKeys [i].IndexOf (']') + 1);
			}
				lines [i] = new DialogueLine ();
				lines [i].text = text;
				lines [i].left = left;
				lines [i].character = character;


		}
		onEnd = onEndIn;
		startDialog();
	}

	public void PlayDialog (string key, Sprite characterSprite, Callback onEndIn = null, bool left = true, bool dontWaitForSceneLoadingToFinish=false) {
		if (gameObject.activeSelf) {
			Debug.LogError ("not playing dialog " + key + " because another dialog already in progress");
			return;
		}
		GetComponent<TitanButton> ().EnableButtonSound ();

		var arrayKeys = LoadLines (key);
		lines = new DialogueLine[arrayKeys.Length];
		for (int i = 0; i < arrayKeys.Length; ++i) {
			lines [i] = new DialogueLine();
			lines [i].text = arrayKeys [i];
			lines [i].left = left;
			lines [i].character = characterSprite;
		}
		onEnd = onEndIn;
		startDialog (dontWaitForSceneLoadingToFinish);
	}

	private void startDialog(bool dontWaitForSceneLoadingToFinish = false) {
		CommonUi.Instance.SwitchOverlay (gameObject);
		current = -1;
		StartCoroutine(StartDialogueAfterSceneLoadingDone(dontWaitForSceneLoadingToFinish));
	}

    private IEnumerator StartDialogueAfterSceneLoadingDone (bool dontWaitForSceneLoadingToFinish)
    {
        if (!dontWaitForSceneLoadingToFinish) {
            // Polls every 0.1 seconds until the scene controller reports loading is finished.
            while (SceneController.Instance.LoadingScene) {
                yield return new WaitForSeconds (0.1f);
            }
        }
        
        // The full-screen background gets alpha 0.7 only when the wait was skipped and a scene is
        // still loading; otherwise it stays transparent.
        float backgroundImageAlpha = dontWaitForSceneLoadingToFinish && SceneController.Instance.LoadingScene ? 0.7f : 0f;
        raycastCatcher.color = new Color(raycastCatcher.color.r, raycastCatcher.color.g, raycastCatcher.color.b, backgroundImageAlpha);

        if(SceneController.Instance.CurrentScene == Scene.FIGHT) {
            // Fight scenes are slowed almost to a stop during dialogue; closeDialogueDelayed sets
            // the scale back to 1.
            Time.timeScale = 0.001f;
        }

        Clicked();
    }

	/// <summary>
	/// Advances dialogue.
	/// </summary>
	public void Clicked () {

		bool end = false;
		current++;
		// One call past the last line plays the exit animation; further calls return at once, so
		// extra clicks during the exit do nothing.
		if (current == lines.Length) { //End
			end = true;
		} else if (current > lines.Length) {
			return;
		}

		if (characterLeftDefaultPos == Vector3.zero) {
			characterLeftDefaultPos = characterLeft.transform.position;
			characterRightDefaultPos = characterRight.transform.position;
		}

		if (!end) {
			DialogueLine l = lines [current];
			Image img = l.left ? characterLeft : characterRight;
			img.sprite = l.character;
			characterLeft.gameObject.SetActive(l.left);
			characterRight.gameObject.SetActive(! l.left);

			// The slide-in and fade-in run only when the speaker or side differs from the previous
			// line, so consecutive lines from one character only swap bubbles.
			if (current == 0 || l.character != lines [current - 1].character || l.left != lines [current - 1].left) { //CharacterChanged
				float xMove = l.left ? -characterXMovement : characterXMovement;
				Vector3 gameDefaultPos = l.left ? characterLeftDefaultPos : characterRightDefaultPos;

				// The left character starts characterXMovement to the left of its default position
				// and the right one the same distance to the right; both then ease back to the
				// default x.
				img.transform.position = gameDefaultPos + new Vector3(xMove, 0, 0);
				LeanTween.moveX (img.gameObject, gameDefaultPos.x, characterMovementTime * Time.timeScale).setEase(LeanTweenType.easeOutQuad);
				StartCoroutine(doAlphaFade(img, 0, 1, alphaTime, 0));
			}

			StartCoroutine (setTextDelayed (l));

		} else { //End
			DialogueLine l = lines [current - 1];
			Image img = l.left ? characterLeft : characterRight;
			// The exit reverses the entrance: the left character moves to default x minus
			// characterXMovement and the right one to default x plus it, fading out during the
			// final alphaTime of the move.
			float xMove = l.left ? characterXMovement : -characterXMovement;
			Vector3 gameDefaultPos = l.left ? characterLeftDefaultPos : characterRightDefaultPos;

			LeanTween.moveX (img.gameObject, gameDefaultPos.x - xMove, characterMovementTime * Time.timeScale).setEase(LeanTweenType.easeInQuad);
			StartCoroutine(doAlphaFade(img, 1, 0, alphaTime, characterMovementTime - alphaTime));
			StartCoroutine (setTextDelayed (l, true));

			// Closing waits the full character movement time, so the exit slide finishes before
			// the overlay is switched and the callback runs.
			StartCoroutine (closeDialogueDelayed (characterMovementTime));
		}
	}

	IEnumerator closeDialogueDelayed(float delay) {
		// WaitForSeconds counts scaled time, so multiplying by Time.timeScale gives about the same
		// real wait: at scale 0.001 a delay of 0.5 becomes 0.0005 scaled seconds, still 0.5 real
		// seconds.
		yield return new WaitForSeconds (delay * Time.timeScale);

		//Reset timeScale
		Time.timeScale = 1;

		bubbleLeft.SetActive (false);
		bubbleRight.SetActive (false);
		characterLeft.gameObject.SetActive (false);
		characterRight.gameObject.SetActive (false);

		CommonUi.Instance.SwitchOverlay (gameObject);

		if (onEnd != null) {
			onEnd ();
		}
	}

	//In this method do not change the left and right characters.. just the speech bubbles
	IEnumerator setTextDelayed(DialogueLine currentLine, bool dialogueOver = false) {
		
		GameObject bubble = currentLine.left ? bubbleLeft : bubbleRight;
		Vector3 targetScale = currentLine.left ? bubbleLeftNormalScale : bubbleRightNormalScale;
		// The index is copied at start because Clicked can advance current while this coroutine is
		// still waiting.
		int index = current;

		// When dialogueOver is true, index equals lines.Length, so index - 1 is the last line and
		// its bubble is the one shrunk away.
		if (dialogueOver || index > 0) {
			//Scale down old bubble
			GameObject oldBubble = lines [index - 1].left ? bubbleLeft : bubbleRight;
			TMPro.TextMeshProUGUI oldText = lines [index - 1].left ? textLeft : textRight;
			// The old bubble shrinks to half its normal scale while its image and text fade out
			// over the last alphaTime of the shrink.
			LeanTween.scale(oldBubble, (lines[index - 1].left ? bubbleLeftNormalScale : bubbleRightNormalScale) / 2, bubbleScaleDownTime * Time.timeScale).setEase(LeanTweenType.easeInQuad);
			StartCoroutine(doAlphaFade(oldBubble.GetComponent<Image>(), 1, 0, alphaTime, bubbleScaleDownTime - alphaTime, oldText));
			yield return new WaitForSeconds (bubbleScaleDownTime * Time.timeScale);
		}

		//If dialogue is over dont set new text. Otherwise continue to set new text and animate it
		if (! dialogueOver) {
			if (index == 0 || currentLine.left != lines[index-1].left || currentLine.character != lines[index-1].character) {
				//Small pause after character change
				bubble.transform.localScale = Vector3.zero;
				yield return new WaitForSeconds (bubbleDelayTime * Time.timeScale);
			}
		}

		if (! dialogueOver) {
			currentText = currentLine.left ? textLeft : textRight;
			currentText.text = currentLine.text;
			bubbleLeft.SetActive (currentLine.left);
			bubbleRight.SetActive (! currentLine.left);

			//Scale up new bubble
			LeanTween.scale(bubble, targetScale, bubbleScaleUpTime * Time.timeScale).setEase(LeanTweenType.easeOutBack);
			StartCoroutine(doAlphaFade(bubble.GetComponent<Image>(), 0, 1, alphaTime, 0, currentText));
		} else {
			bubbleLeft.SetActive (false);
			bubbleRight.SetActive (false);
		}
	}

	public IEnumerator doAlphaFade(Image img, float from, float to, float time, float delay = 0, TMPro.TextMeshProUGUI text = null) {
		if (delay > 0) {
			yield return new WaitForSeconds (delay * Time.timeScale);
		}

		// Time.time is scaled time, so scaling the duration by Time.timeScale makes the fade last
		// about the requested real time.
		time *= Time.timeScale;
		float startTime = Time.time;
		// The do-while runs at least once, and the assignments after the loop pin alpha exactly to
		// the target, since the last frame's interpolation can fall short or overshoot.
		do {
			img.color = new Color (img.color.r, img.color.g, img.color.b, from + (to - from) * ((Time.time - startTime) / time));
			if (text != null) {
				text.color = new Color (text.color.r, text.color.g, text.color.b, from + (to - from) * ((Time.time - startTime) / time));
			}
			yield return new WaitForEndOfFrame ();
		} while (Time.time < startTime + time);
		img.color = new Color (img.color.r, img.color.g, img.color.b, to);
		if (text != null) {
			text.color = new Color (text.color.r, text.color.g, text.color.b, to);
		}
	}

	/// <summary>
	/// Loads a localized dialogue. The multiple lines are indicated
	/// by numbers after the key, e.g. key_0, key_1, key_2
	/// </summary>
	public static string[] LoadLines (string key) {
		int i = 0;
		List<string> output = new List<string>();
		// Reads key_0, key_1 and so on, stopping at the first missing index, so lines after a gap
		// in the numbering are never loaded.
		while (true) {
			string realKey = string.Format ("{0}_{1}", key, i);
			if (!LocalizationController.instance.Exists(realKey)) {
				break;
			}
			output.Add (LocalizationController.instance.Localize (realKey));
			i++;
		}
		if (output.Count == 0) {
			MessageSystem.Instance.Message (LocalizationController.instance.Localize ("MsgSystem_Fail_Load_Dialog"));
			Debug.LogError ("No dialog lines found for key : " + key);
			// The placeholder line keeps the returned array non-empty, so callers always have at
			// least one line to show.
			output.Add ("LOCALIZATION NOT FOUND " + key);
		}
		return output.ToArray ();
	}
	/// <summary>
	/// Checks if the first line of the dialog exists.
	/// </summary>
	public bool Exists (string key) {
		// Only key_0 is checked; later lines are not looked up.
		string realKey = string.Format("{0}_{1}", key, 0);
		return LocalizationController.instance.Exists(realKey);
	}

	private class DialogueLine {
		public string text;
		public bool left;
		public Sprite character;
	}

	public delegate void Callback();
}
