/*
 * Handles world input in the scout view. Drags go straight to CameraControl, and a single-touch
 * tap that never became a drag shows a stats bubble for the enemy room under the finger. In a
 * fight, that tap also ends hero selection. Init must be called before input arrives, because it
 * fetches the camera and creates the single bubble instance.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ScoutWorldInput : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public AudioSource selectionSound;

    public StatsBubble statsBubblePrefab;

    private CameraControl cameraControl;
    private bool isTap;
    private StatsBubble statsBubbleInstance;

    public static ScoutWorldInput Instance { get; private set; }

    public void OnBeginDrag(PointerEventData eventData)
    {
        isTap = false;
        cameraControl.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        cameraControl.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        cameraControl.OnEndDrag(eventData);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Hides the bubble on every press; only a completed tap shows it again.
        statsBubbleInstance.gameObject.SetActive(false);
        if (Input.touchCount != 1)
        {
            isTap = false;
            return;
        }
        
        isTap = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (isTap)
        {
            // If the room is null, StatsBubble.Init hides the bubble again.
            ShowStatBubbleForRoom(SceneController.Instance.EnemyShip.GetRoomAtPosition(cameraControl.ScreenToWorldPoint(eventData.position)));

            if (SceneController.Instance.CurrentScene == Scene.FIGHT) FightHeroSelectionUI.Instance.HeroSelectionDone(); 
        }
    }

    public void ShowStatBubbleForRoom(Room room)
    {
        statsBubbleInstance.gameObject.SetActive(true);
        statsBubbleInstance.Init(room);
    }

    private void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        cameraControl = CameraControl.Instance;


        // The bubble is created only once and registered with CommonUi as a floater, so repeated
        // Init calls reuse it.
        if (statsBubbleInstance == null)
        {
            statsBubbleInstance = Instantiate(statsBubblePrefab);
            CommonUi.Instance.AddUiFloater(statsBubbleInstance.gameObject);
        }
        statsBubbleInstance.gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        if (statsBubbleInstance != null) statsBubbleInstance.gameObject.SetActive(false);
    }
}
