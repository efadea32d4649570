/*
 * Adds a shared dialog frame with a close button and a left-side character to its window, and
 * animates that character sliding and fading in each time the window is enabled. The window's
 * other content is hidden during the animation and shown again when it ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class DialogLikeWindow : MonoBehaviour
{
    private Vector3 characterLeftDefaultPos = Vector3.zero;
    private Image character;

    private bool animationRunning;
    private UnityEngine.Events.UnityAction closeCallback = null;

    private System.Collections.Generic.Dictionary<GameObject, bool> otherGameObjectsToDisable;

    internal void Awake()
    {
        if(character == null)
        {
            // The frame is made the first sibling, so it draws behind the window's own content.
            GameObject newDialog = GameObject.Instantiate(Properties.instance.DialogLikeWindowPrefab);
            newDialog.transform.SetParent(transform);
            newDialog.transform.SetAsFirstSibling();
    
            newDialog.transform.Find("CloseButton").GetComponent<TitanButton>().onClick.AddListener(CloseClicked);
            character = newDialog.transform.Find("CharacterLeft").GetComponent<Image>();
        }
    }

    public void SetOnCloseCallback(UnityEngine.Events.UnityAction closeCallback)
    {
        this.closeCallback = closeCallback;
    }

    internal void OnEnable()
    {
        if(!animationRunning)
        {
            // The coroutine runs on SceneController, and animationRunning keeps a second enable
            // from starting an overlapping animation.
            SceneController.Instance.StartCoroutine(animateCharacter());
        }
    }

    private IEnumerator animateCharacter()
    {
        animationRunning = true;

        otherGameObjectsToDisable = new System.Collections.Generic.Dictionary<GameObject, bool>();
        for (int i = 0; i < transform.childCount; i++)
        {
            GameObject child = transform.GetChild(i).gameObject;
            // The frame itself passes IsChildOf, so only the window's own active children are
            // hidden; their keys are reactivated at the end.
            if (!child.transform.IsChildOf(character.transform.parent) && child.activeSelf)
            {
                child.SetActive(false);
                otherGameObjectsToDisable.Add(child, child.activeSelf);
            }
        }
        
        // Zero marks an unset position; waiting for the frame end lets layout place the character
        // before its position is read.
        if (characterLeftDefaultPos == Vector3.zero) // we haven't stored the default yet
        {
            yield return new WaitForEndOfFrame();
            characterLeftDefaultPos = character.transform.position;
        }

        Vector3 defaultPos = characterLeftDefaultPos;

        // The character starts shifted left and bounces back, e.g. a default x of 300 with
        // characterXMovement 200 starts at 100 and tweens to 300.
        character.transform.position = defaultPos + new Vector3(-DialogController.Instance.characterXMovement, 0, 0);
        LeanTween.moveX(character.gameObject, defaultPos.x, DialogController.Instance.characterMovementTime * Time.timeScale).setEase(LeanTweenType.easeOutBounce);

        // do a quick fade in
        SceneController.Instance.StartCoroutine(DialogController.Instance.doAlphaFade(character, 0, 1, DialogController.Instance.alphaTime, 0, null));
        yield return new WaitForSeconds(DialogController.Instance.characterMovementTime * Time.timeScale);


        foreach (GameObject obj in otherGameObjectsToDisable.Keys)
        {
            obj.SetActive(true);
        }
        animationRunning = false;
    }

    private void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
        if(closeCallback != null)
        {
            closeCallback();
        }
    }
}
