using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's badge on the home screen: name, level, score and the progress toward the next
/// level.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar Instance { get; private set; }

    private TextMeshProUGUI nameText;
    private TextMeshProUGUI levelText;
    private TextMeshProUGUI scoreText;
    private Slider xpSlider;

    internal void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        nameText = transform.Find("Name").GetComponent<TextMeshProUGUI>();
        levelText = transform.Find("Level/Text").GetComponent<TextMeshProUGUI>();
        scoreText = transform.Find("Score/Text").GetComponent<TextMeshProUGUI>();
        xpSlider = transform.Find("XpSlider").GetComponent<Slider>();
        UpdatePlayerInfos();
    }

    /// <summary>
    /// The bar runs from the XP at which the current level began to the XP the next level needs;
    /// at the last level it stays full.
    /// </summary>
    public void UpdatePlayerInfos()
    {
        if (nameText == null || !PlayerDataManager.Instance.IsReady)
        {
            return;
        }
        nameText.text = PlayerDataManager.Instance.PlayerName;
        levelText.text = PlayerDataManager.Instance.Level.ToString();
        scoreText.text = PlayerDataManager.Instance.Score.ToString();

        var progression = GameSettingsManager.Instance.GameSettings.playerProgression;
        int level = PlayerDataManager.Instance.Level;
        int levelStart = progression[level].requiredXpAbs;
        int levelEnd = level + 1 < progression.Length ? progression[level + 1].requiredXpAbs : levelStart;
        xpSlider.value = levelEnd > levelStart ? Mathf.Clamp01((float)(PlayerDataManager.Instance.Xp - levelStart) / (levelEnd - levelStart)) : 1f;
    }
}
