/*
 * Draws the dish-queue HUD with IMGUI: a side panel showing the dish in hand and the stacked
 * dishes, and a centred toast message. Draw must run from OnGUI and acts only on Repaint events.
 * It advances two fade alphas from unscaled frame time and passes each visible element to
 * DrawPanel or DrawToast. All drawing goes through Box, Strip and Label, which fold the fade alpha
 * into GUI.color and restore it afterwards. Styles and the rounded texture are cached in static
 * fields, and EnsureStyles rebuilds the styles only when the rounded scale changes.
 */
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace NivalisDishQueue;

/// <summary>
/// Queue panel drawn with IMGUI. Two enhancements over the plain IMGUI look:
///   - a rounded-rectangle background (procedural alpha-mask texture);
///   - fade-in / fade-out transitions on both the panel and the toast, driven by unscaled time.
/// Drawn only for gameplay, in classic HUD mode.
/// </summary>
internal static class Hud
{
    private static readonly Color PanelBg = new(0.06f, 0.07f, 0.10f, 0.88f);
    private static readonly Color TextMain = new(0.96f, 0.96f, 0.98f, 1f);
    private static readonly Color TextDim = new(0.66f, 0.69f, 0.76f, 1f);
    private static readonly Color AccentStack = new(0.36f, 0.88f, 0.56f, 1f);
    private static readonly Color AccentOff = new(0.62f, 0.64f, 0.7f, 1f);

    /// <summary>
    /// Built once on first use and kept for the rest of the session; styles only reference it.
    /// </summary>
    private static Texture2D? roundedTex;
    private static GUIStyle? boxStyle;
    private static GUIStyle? titleStyle;
    private static GUIStyle? bodyStyle;
    private static GUIStyle? bigStyle;
    private static GUIStyle? rightStyle;
    private static GUIStyle? toastStyle;
    /// <summary>
    /// Starts at -1 so the first EnsureStyles call always builds the styles, since a real key is
    /// the scale times 100.
    /// </summary>
    private static int styleScaleKey = -1;

    /// <summary>
    /// Fade levels in 0..1, kept between frames so fades carry on smoothly.
    /// </summary>
    private static float panelAlpha;
    private static float toastAlpha;
    private static float lastTime;

    public static void Draw(QueueRunner r)
    {
        var e = Event.current;
        // OnGUI also runs for layout and input events, and stepping the fades on each of those
        // would speed them up.
        if (e == null || e.type != EventType.Repaint)
        {
            return;
        }

        float now = Time.unscaledTime;
        // The clamp stops a long gap from jumping the fades, for example the first frame when
        // lastTime is still 0.
        float dt = Mathf.Clamp(now - lastTime, 0f, 0.1f);
        // Updated before the pause check, so the first frame after a dialog closes gets a small
        // dt.
        lastTime = now;
        if (Time.timeScale <= 0f)
        {
            return; // no gameplay HUD behind a dialog
        }

        // For example, HudScale 1 at 2160 px tall gives 2.0, and at 540 px gives 0.5, which is
        // raised to 0.6.
        float s = Mathf.Clamp(DishQueuePlugin.HudScale.Value * Screen.height / 1080f, 0.6f, 3f);
        EnsureStyles(s);
        var mode = DishQueuePlugin.Mode.Value;
        Color accent = mode == PickupMode.Stack ? AccentStack : AccentOff;

        if (!GameHud.UseClassic)
        {
            return;
        }

        bool targetPanel = DishQueuePlugin.ShowHud.Value && mode == PickupMode.Stack &&
                           (r.HeldLabel != null || r.Stacked.Count > 0);
        // A rate of dt*6 means a full fade takes about 1/6 s. The toast below, at dt*5, takes 0.2
        // s.
        panelAlpha = Mathf.MoveTowards(panelAlpha, targetPanel ? 1f : 0f, dt * 6f);
        if (panelAlpha > 0.01f)
        {
            DrawPanel(r, s, accent, now);
        }

        // The toast fades out once ToastUntil passes or its text becomes empty.
        bool targetToast = DishQueuePlugin.ShowHud.Value && now < r.ToastUntil && !string.IsNullOrEmpty(r.Toast);
        toastAlpha = Mathf.MoveTowards(toastAlpha, targetToast ? 1f : 0f, dt * 5f);
        if (toastAlpha > 0.01f)
        {
            DrawToast(r.Toast, s, accent);
        }
    }

    private static void DrawPanel(QueueRunner r, float s, Color accent, float now)
    {
        // The row count is clamped to 1..6 and fixes the panel height. With s=1 and 3 rows, the
        // height is 110 + 3*26 = 188.
        int rows = Mathf.Clamp(DishQueuePlugin.MaxExtraDishes.Value, 1, 6);
        float width = 330f * s;
        float rowH = 26f * s;
        float height = 110f * s + rows * rowH;
        float pad = 20f * s;
        float top = Screen.height * 0.38f;
        // brief accent flash when a dish is added or one leaves the stack
        float flash = Mathf.Clamp01((r.FlashUntil - now) / 1.2f);
        var bg = Color.Lerp(PanelBg,
            new Color(accent.r * 0.35f, accent.g * 0.35f, accent.b * 0.35f, 0.92f), flash * 0.7f);
        Box(new Rect(pad, top, width, height), bg, panelAlpha);
        Strip(new Rect(pad, top + 10f * s, 4f * s, height - 20f * s), accent, panelAlpha);

        float x = pad + 18f * s;
        float y = top + 10f * s;
        Label(new Rect(x, y, width * 0.5f, 22f * s), "ON YOUR TRAY", titleStyle!, accent, panelAlpha);
        // The count includes the dish in hand, and capacity is MaxExtraDishes + 1 without the 1..6
        // clamp used for rows.
        int held = r.Stacked.Count + (r.HeldLabel != null ? 1 : 0);
        Label(new Rect(pad + width * 0.5f, y, width * 0.5f - 14f * s, 22f * s),
            held + " / " + (DishQueuePlugin.MaxExtraDishes.Value + 1) + " dishes",
            rightStyle!, TextDim, panelAlpha);
        y += 24f * s;

        if (r.HeldLabel != null)
        {
            Label(new Rect(x, y, width - 28f * s, 30f * s), "▶  " + r.HeldLabel, bigStyle!, TextMain, panelAlpha);
        }
        else
        {
            Label(new Rect(x, y, width - 28f * s, 30f * s), "hands free – next dish is coming",
                bodyStyle!, TextDim, panelAlpha);
        }
        y += 36f * s;

        Strip(new Rect(x, y, width - 32f * s, Mathf.Max(1f, 1f * s)), new Color(1f, 1f, 1f, 0.12f), panelAlpha);
        y += 8f * s;

        bool cleanup = QueueRunner.IsCleanupJob(MealView.CurrentPlayerTask);
        Label(new Rect(x, y, width * 0.5f, 18f * s),
            cleanup ? "STACKED  (dirty plates)" : "STACKED  (served to their customer)",
            titleStyle!, TextDim, panelAlpha);
        y += 22f * s;

        // Empty slots show a dash at 55% alpha. Stacked dishes beyond the row count are not
        // listed.
        for (int i = 0; i < rows; i++)
        {
            bool filled = i < r.Stacked.Count;
            string txt = filled ? r.Stacked[i].Label : "—";
            Label(new Rect(x, y, 24f * s, rowH), (i + 1).ToString(), bodyStyle!, filled ? accent : TextDim, panelAlpha);
            Label(new Rect(x + 26f * s, y, width - 54f * s, rowH), txt, bodyStyle!, filled ? TextMain : TextDim,
                panelAlpha * (filled ? 1f : 0.55f));
            y += rowH;
        }
    }

    private static void DrawToast(string text, float s, Color accent)
    {
        // The toast is as wide as its measured text plus 44*s padding, and centred horizontally.
        float width = toastStyle!.CalcSize(new GUIContent(text)).x + 44f * s;
        float height = 38f * s;
        float x = (Screen.width - width) * 0.5f;
        float y = Screen.height - 150f * s;
        Box(new Rect(x, y, width, height), PanelBg, toastAlpha);
        Strip(new Rect(x + 12f * s, y + height - 5f * s, width - 24f * s, 2f * s), accent, toastAlpha);
        Label(new Rect(x, y, width, height - 4f * s), text, toastStyle!, TextMain, toastAlpha);
    }

    private static void Box(Rect rect, Color color, float alpha)
    {
        // GUI.color tints the white texture and is restored so later IMGUI drawing is not tinted.
        var prev = GUI.color;
        GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
        GUI.Box(rect, GUIContent.none, boxStyle);
        GUI.color = prev;
    }

    private static void Strip(Rect rect, Color color, float alpha)
    {
        var prev = GUI.color;
        GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    private static void Label(Rect rect, string text, GUIStyle style, Color color, float alpha)
    {
        var prev = GUI.color;
        // The colour goes into the style's textColor while GUI.color carries only the fade. Styles
        // are shared, so every call must pass its colour.
        GUI.color = new Color(1f, 1f, 1f, alpha);
        style.normal.textColor = color;
        GUI.Label(rect, text, style);
        GUI.color = prev;
    }

    private static void EnsureStyles(float s)
    {
        if (roundedTex == null)
        {
            roundedTex = MakeRoundedTexture(64, 18);
        }

        // The scale is compared to hundredths, for example 1.234 gives 123. Smaller changes reuse
        // the existing styles.
        int key = Mathf.RoundToInt(s * 100f);
        if (boxStyle != null && key == styleScaleKey)
        {
            return;
        }

        styleScaleKey = key;
        const int border = 18;
        boxStyle = new GUIStyle();
        boxStyle.normal.background = roundedTex;
        // The border equals the corner radius, so the corners stay unstretched when IMGUI slices
        // the box.
        boxStyle.border = new RectOffset(border, border, border, border);

        titleStyle = MakeText(Mathf.RoundToInt(13f * s), FontStyle.Bold, TextAnchor.MiddleLeft);
        bodyStyle = MakeText(Mathf.RoundToInt(17f * s), FontStyle.Normal, TextAnchor.MiddleLeft);
        bigStyle = MakeText(Mathf.RoundToInt(22f * s), FontStyle.Bold, TextAnchor.MiddleLeft);
        rightStyle = MakeText(Mathf.RoundToInt(13f * s), FontStyle.Bold, TextAnchor.MiddleRight);
        toastStyle = MakeText(Mathf.RoundToInt(19f * s), FontStyle.Bold, TextAnchor.MiddleCenter);
    }

    private static GUIStyle MakeText(int size, FontStyle fontStyle, TextAnchor anchor)
    {
        return new GUIStyle
        {
            fontSize = size,
            fontStyle = fontStyle,
            alignment = anchor,
            wordWrap = false,
            clipping = TextClipping.Clip,
        };
    }

    /// <summary>White texture whose alpha carries a rounded-rect mask (border-sliced by IMGUI).</summary>
    private static Texture2D MakeRoundedTexture(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        for (int yy = 0; yy < size; yy++)
        {
            for (int xx = 0; xx < size; xx++)
            {
                // Distance past the inner square of corner centres, which is 0 in the middle band.
                // With size 64 and radius 18, xx=0 and xx=63 both give 18, and xx=30 gives 0.
                float dx = Mathf.Max(Mathf.Max(radius - xx, 0), xx - (size - 1 - radius));
                float dy = Mathf.Max(Mathf.Max(radius - yy, 0), yy - (size - 1 - radius));
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha is 1 inside radius-0.5 and 0 beyond radius+0.5, ramping linearly between
                // for an antialiased edge. For example, dist 18 gives 0.5.
                float a = Mathf.Clamp01(radius + 0.5f - dist);
                tex.SetPixel(xx, yy, new Color(1f, 1f, 1f, a));
            }
        }

        // Uploads the SetPixel changes so the texture can be drawn.
        tex.Apply();
        return tex;
    }
}
