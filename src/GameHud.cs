using System.Text;
using Nivalis.GhostSystem.CustomerLoop;
using TMPro;
using UnityEngine;

namespace NivalisDishQueue;

/// <summary>
/// Queue panel in the game's own look: text objects beside the game's quest list, with its font, size
/// and colour. Without a quest list (or with HudStyle = Classic) the IMGUI panel of Hud is drawn instead.
/// </summary>
internal static class GameHud
{
    private static TMP_Text? questList;
    private static TextMeshProUGUI? panel;
    private static TextMeshProUGUI? toast;

    /// <summary>
    /// Also true when no quest list is found, and then Hud draws the IMGUI panel instead. The
    /// lookup is cached in questList.
    /// </summary>
    public static bool UseClassic => DishQueuePlugin.HudStyle.Value == HudStyleOption.Classic || FindQuestList() == null;

    public static void Tick(QueueRunner r)
    {
        // Hidden while the game is paused (timeScale 0).
        bool visible = !UseClassic && DishQueuePlugin.ShowHud.Value && Time.timeScale > 0f;
        // A null content hides the text. The panel appears only in Stack mode with a dish held or
        // stacked.
        Show(ref panel, "DishQueuePanel", 0f,
            visible && DishQueuePlugin.Mode.Value == PickupMode.Stack && (r.HeldLabel != null || r.Stacked.Count > 0)
                ? PanelText(r)
                : null);
        Show(ref toast, "DishQueueToast", 1f,
            visible && Time.unscaledTime < r.ToastUntil && !string.IsNullOrEmpty(r.Toast) ? r.Toast : null);
    }

    private static string PanelText(QueueRunner r)
    {
        // Capacity is MaxExtraDishes + 1 for the dish in hand. With 3 extra and two stacked plus
        // one held, this shows "3 / 4".
        int held = r.Stacked.Count + (r.HeldLabel != null ? 1 : 0);
        var sb = new StringBuilder();
        sb.AppendLine("ON YOUR TRAY   " + held + " / " + (DishQueuePlugin.MaxExtraDishes.Value + 1) + " dishes");
        sb.AppendLine(r.HeldLabel != null ? "▶  " + r.HeldLabel : "hands free – next dish is coming");
        sb.AppendLine(QueueRunner.IsCleanupJob(MealView.CurrentPlayerTask)
            ? "STACKED  (dirty plates)"
            : "STACKED  (served to their customer)");
        // Clamped to 1..6: with 0 extra dishes one empty row still shows, and with 10 only the
        // first six stacked dishes are listed.
        int rows = Mathf.Clamp(DishQueuePlugin.MaxExtraDishes.Value, 1, 6);
        for (int i = 0; i < rows; i++)
        {
            sb.AppendLine((i + 1) + "  " + (i < r.Stacked.Count ? r.Stacked[i].Label : "—"));
        }

        return sb.ToString().TrimEnd();
    }

    // Shows the text beside the quest list (row 0: the panel, row 1 below it: the toast), or hides it (null).
    private static void Show(ref TextMeshProUGUI? text, string name, float row, string? content)
    {
        if (content == null)
        {
            if (text != null)
            {
                text.gameObject.SetActive(false);
            }

            return;
        }

        // Content is non-null only when UseClassic was false, which means FindQuestList returned a
        // list.
        var quest = questList!;
        if (text == null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(quest.transform.parent, false);
            text = go.AddComponent<TextMeshProUGUI>();
        }

        // Copied on every call, so the text follows the quest list's current font, size and
        // colour.
        text.font = quest.font;
        text.fontSize = quest.fontSize;
        text.color = quest.color;
        // 380 units right of the quest list, and 240 units down per row, so the toast (row 1) sits
        // below the panel (row 0).
        text.transform.localPosition = quest.transform.localPosition + new Vector3(380f, -240f * row, 0f);
        text.text = content;
        text.gameObject.SetActive(true);
    }

    // The game's TextMeshPro text whose object's name contains "Quest".
    private static TMP_Text? FindQuestList()
    {
        // Unity's == null is also true for a destroyed list, so a new scene triggers a fresh
        // search. FindObjectsOfTypeAll includes inactive objects, and the first name match wins.
        if (questList == null)
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (t.gameObject.name.Contains("Quest"))
                {
                    questList = t;
                    break;
                }
            }
        }

        return questList;
    }
}
