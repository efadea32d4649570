/*
 * Animates a pooled floating text. Init sets the text, colour, optional glow and speed, and Update
 * drifts it each frame and returns it to ObjectPoolManager when its time is nearly up. Critical
 * hits use the critical colour and a grow, hold and shrink scale curve, while HP changes ease
 * toward a small scale.
 */
using UnityEngine;
using UnityEngine.UI;

public class FloatingTextEffect : MonoBehaviour
{
	public float duration;
    public float defaultScale;
	Vector3 speed;
	float startTime;
	TMPro.TextMeshProUGUI text;
    bool isCriticalHit;
    float realDuration;
    bool isHpChange;

    public void Init(string str, Vector3 speedIn, int fontSize, Color color, bool isCritical = false, bool isHpChanged = false, Color? glowColor = null)
	{
        text = GetComponent<TMPro.TextMeshProUGUI>();
        text.fontSize = fontSize;

        text.text = str;
		text.color = isCritical? CommonUi.Instance.floatingTextCriticalDamgeColor : color;
		startTime = Time.time;
		speed = speedIn;

        isCriticalHit = isCritical;
        isHpChange = isHpChanged;
        realDuration = duration;

        transform.localScale = Vector3.one * defaultScale;

        Image glow = transform.Find("Glow").GetComponent<Image>();
        glow.gameObject.SetActive(glowColor.HasValue);
        if(glowColor.HasValue)
        {
            glow.color = isCritical ? CommonUi.Instance.floatingTextCriticalDamgeColor : glowColor.Value;
        }
	}
            
	

    void Update()
	{
        // Normalized age: 0 at Init and 1 after duration seconds.
        float timer = (Time.time - startTime) / realDuration;
		
		// Destroy effect after x seconds
		if (timer > 1)
		{
            ObjectPoolManager.Instance.Reset(gameObject);
			return;
		}

		// Move effect over time
		transform.position += speed * Time.deltaTime;

        if (isCriticalHit)
        {
            // Grows from 0.15 to 0.25 during the first third, holds until timer is about 0.583,
            // then shrinks and reaches 0.15 at timer 0.75, where scaleTimer 2.25 gives 0.
            // Vector3.Lerp clamps the negative values that follow.
            float scaleTimer = timer * 3;
            if (scaleTimer > 1)
            {
                if (scaleTimer > 1.75f)
                {
                    scaleTimer = 1 - (scaleTimer - 1.75f) * 2;
                }
                else
                {
                    scaleTimer = 1;
                }
            }
            transform.localScale = Vector3.Lerp(Vector3.one * 0.15f, Vector3.one * 0.25f, scaleTimer);
        }

        if(isHpChange)
        {
            if(transform.localScale.x >= 0 && transform.localScale.y >= 0)
                transform.localScale = Vector3.Lerp(transform.localScale, new Vector3(0.06f, 0.06f, 0.06f), Time.deltaTime * 1);
        }

        if(timer > 0.9)
        {
            ObjectPoolManager.Instance.Reset(gameObject);
        }
    }
}
