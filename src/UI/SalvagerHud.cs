/*
 * Draws the Salvager evolution HUD with IMGUI for the player who controls this body, and turns key
 * presses into upgrade requests. The bottom-centred counter panel comes first, and the banner or
 * the selector is stacked above its top edge. Snapshot changes from the evolution networker drive
 * the banner, the install messages and the selector's pending tier. Update runs the selector's
 * confirmation timeout and reads input, while OnGUI only draws. After each change it pushes the
 * selector's open state to SelectorInputGuards, so Enter and Escape do not also reach chat or the
 * pause menu.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using KeyCode = UnityEngine.KeyCode;
using Screen = UnityEngine.Screen;

namespace SalvagerMod.UI
{
    public class SalvagerHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds the selector waits for the server to confirm a sent choice before Tick reports
        /// NoConfirmation.
        /// </summary>
        private const float ConfirmTimeout = 3f;
        private SalvagerEvolutionNetworker net;
        private CharacterBody body;

        private readonly EvolutionSelectorModel selector = new EvolutionSelectorModel();

        private string statusText;

        /// <summary>
        /// Unscaled time until which statusText is drawn as an extra counter line; expired text
        /// stays stored but is not drawn.
        /// </summary>
        private float statusUntil;

        private EvolutionBanner banner;

        /// <summary>
        /// Starts far in the past so that, if a banner were set without a start time, its timeline
        /// would already be over.
        /// </summary>
        private float bannerStart = -100f;

        /// <summary>
        /// -1 means no frame has been eased yet, so the first EaseProgressBar snaps to the real
        /// fill instead of animating from zero.
        /// </summary>
        private int displayedTier = -1;

        /// <summary>
        /// Fill fraction actually drawn, which eases toward the model's fill every Update.
        /// </summary>
        private float displayedFill;

        private Texture2D white;

        private Texture2D checkIcon;

        /// <summary>
        /// Maps each base style to one clone that has no wrapping and overflow clipping, so
        /// FitLabel can shrink its font without changing the base style.
        /// </summary>
        private readonly Dictionary<GUIStyle, GUIStyle> fitStyles = new Dictionary<GUIStyle, GUIStyle>();

        private GUIStyle styleLabel;

        private GUIStyle styleLabelRight;

        private GUIStyle styleSmall;

        private GUIStyle styleTitle;

        private GUIStyle styleCardTitle;

        private GUIStyle styleCardBody;

        private GUIStyle styleFooter;

        private GUIStyle styleTop;

        private GUIStyle styleTopRight;

        private GUIStyle styleTopRightMuted;

        private GUIStyle styleBottomLabel;

        private GUIStyle styleBottomRight;

        private GUIStyle styleMaxEvolution;

        private GUIStyle styleBannerHeader;

        private GUIStyle styleBannerTier;

        private GUIStyle styleBannerName;

        private GUIStyle styleBannerMore;

        private GUIStyle styleBannerDesc;

        private GUIStyle styleTopMax;

        private static readonly Color Amber = new Color(0.918f, 0.702f, 0.302f);

        private static readonly Color Orange = new Color(0.78f, 0.427f, 0.145f);

        private static readonly Color Gunmetal = new Color(0.275f, 0.294f, 0.302f);

        private static readonly Color Panel = new Color(0.055f, 0.06f, 0.075f, 0.8f);

        private static readonly Color Track = new Color(1f, 1f, 1f, 0.1f);

        private static readonly Color Muted = new Color(0.62f, 0.61f, 0.58f);

        private static readonly Color TextWhite = new Color(0.95f, 0.95f, 0.93f);

        /// <summary>
        /// Layout constants are in virtual pixels of a 1080-pixel-high screen, because OnGUI scales
        /// the GUI matrix.
        /// </summary>
        private const float PanelWidth = 440f;

        private const float PadX = 16f;

        private const float PadY = 10f;

        private const float AccentWidth = 3f;

        private const float TopRowHeight = 24f;

        private const float BarHeight = 5f;

        private const float BottomRowHeight = 18f;

        private const float RowGap = 7f;

        private const float ColumnGap = 16f;

        private const float BannerHeaderHeight = 16f;

        private const float BannerNameHeight = 28f;

        private const float BannerRowGap = 3f;

        private const float BannerPadY = 9f;

        private const float BannerFadeIn = 0.18f;

        private const float BannerFadeOut = 0.6f;

        private const float BannerSlide = 6f;

        private const float BannerDescMaxHeight = 72f;

        private const float StackGap = 8f;

        private const float ScreenMargin = 16f;

        private const float BottomOffset = 150f;

        private const int MinFontSize = 10;

        private const float BarEaseRate = 10f;

        /// <summary>
        /// True only when the body exists and this client has authority over it, so a HUD on
        /// another player's Salvager never draws or reads input.
        /// </summary>
        private bool IsLocalOwner
        {
            get
            {
                return body && body.hasEffectiveAuthority;
            }
        }

        /// <summary>
        /// Stays disabled when the networker or body is missing, so Update and OnGUI never run
        /// without them.
        /// </summary>
        private void Start()
        {
            net = GetComponent<SalvagerEvolutionNetworker>();
            body = GetComponent<CharacterBody>();
            if (!net || !body)
            {
                enabled = false;
                return;
            }
            net.onSnapshotChanged += OnSnapshotChanged;
        }

        /// <summary>
        /// Clears the input guard when the object goes away with the selector open, otherwise Enter
        /// and Escape would stay blocked.
        /// </summary>
        private void OnDestroy()
        {
            if (net)
            {
                net.onSnapshotChanged -= OnSnapshotChanged;
            }
            if (selector.IsOpen)
            {
                SelectorInputGuards.SetSelectorOpen(false);
            }
            if (white)
            {
                UnityEngine.Object.Destroy(white);
            }
            if (checkIcon)
            {
                UnityEngine.Object.Destroy(checkIcon);
            }
        }

        private void SetStatus(string text, float seconds = 4f)
        {
            statusText = text;
            statusUntil = Time.unscaledTime + seconds;
        }

        private void Sound(string evt)
        {
            Util.PlaySound(evt, gameObject);
        }

        private void OnSnapshotChanged(int previousTier)
        {
            if (!IsLocalOwner)
            {
                return;
            }
            // The server's recorded choice matters only while a request is waiting, and -1 tells
            // the selector there is nothing to check.
            int serverChoice = (!selector.AwaitingServer) ? -1 : net.GetChoice(selector.AwaitTier);
            if (selector.OnSnapshot(net.mirror.OldestPendingTier, serverChoice) == SelectorEvent.Installed)
            {
                SetStatus("INSTALLED: " + OptionName(selector.AwaitTier, serverChoice));
                Sound("Play_UI_menuClick");
            }
            // A jump of several tiers at once shows one banner for the newest tier, with the jump
            // size (newTier - previousTier) passed for display.
            if (previousTier >= 0 && net.reachedTier > previousTier)
            {
                int newTier = net.reachedTier;
                // In auto-install mode the banner names the option the server applied. Otherwise
                // it tells the player which key opens the selector.
                banner = (net.autoInstall ? EvolutionHudModel.InstalledBanner(newTier, OptionName(newTier, net.GetChoice(newTier)), newTier - previousTier, OptionDescription(newTier, net.GetChoice(newTier))) : EvolutionHudModel.ReadyBanner(newTier, KeyName(SalvagerConfig.SelectorToggleKey)));
                bannerStart = Time.unscaledTime;
                Sound("Play_UI_skill_unlock");
            }
            // In auto-install mode the selector has nothing to choose, so an open one is closed.
            if (net.autoInstall && selector.IsOpen)
            {
                selector.Close();
            }
            SelectorInputGuards.SetSelectorOpen(selector.IsOpen);
        }

        /// <summary>
        /// Matches the configured shortcut or a hard-wired fallback key, which lets the keypad
        /// digits and keypad Enter work next to the bindings.
        /// </summary>
        private static bool Pressed(ConfigEntry<KeyboardShortcut> key, KeyCode alternate = KeyCode.None)
        {
            return key.Value.IsDown() || (alternate != KeyCode.None && Input.GetKeyDown(alternate));
        }

        /// <summary>
        /// Keys typed into the console or chat, or pressed while paused, must not drive the
        /// selector.
        /// </summary>
        private static bool InputBlocked()
        {
            return ConsoleWindow.instance || ChatBox.IsActive || PauseManager.isPaused;
        }

        private void Update()
        {
            if (!IsLocalOwner || !net.hasSnapshot)
            {
                return;
            }
            float unscaledTime = Time.unscaledTime;
            // The bar eases and the timeout ticks before the input checks, so both still happen in
            // auto-install mode and while input is blocked.
            EaseProgressBar();
            if (selector.Tick(unscaledTime, ConfirmTimeout) == SelectorEvent.NoConfirmation)
            {
                SetStatus("Not confirmed by the server - nothing was installed. Try again.");
                Sound("Play_UI_insufficient_funds");
            }
            if (net.autoInstall || InputBlocked())
            {
                return;
            }
            if (Pressed(SalvagerConfig.SelectorToggleKey))
            {
                // Toggle opens on the oldest pending tier, so queued tiers are offered oldest
                // first.
                SelectorEvent selectorEvent = selector.Toggle(net.mirror.OldestPendingTier);
                if (selectorEvent == SelectorEvent.Opened || selectorEvent == SelectorEvent.Closed)
                {
                    Sound("Play_UI_menuClick");
                }
                else if (selectorEvent == SelectorEvent.NothingPending)
                {
                    SetStatus("No evolution ready yet");
                }
            }
            else if (selector.IsOpen)
            {
                if (Pressed(SalvagerConfig.SelectorCloseKey))
                {
                    // Logged before closing so the pause hook still ignores this Escape after the
                    // selector's open flag is cleared.
                    SelectorInputGuards.NoteCloseKeyUsed();
                    selector.Close();
                    Sound("Play_UI_menuClick");
                }
                else
                {
                    // Maps the first matching key to option index 0, 1 or 2. -1 means no option
                    // key this frame, and the first key pressed wins.
                    int option = Pressed(SalvagerConfig.SelectorOption1Key, KeyCode.Keypad1) ? 0 : (Pressed(SalvagerConfig.SelectorOption2Key, KeyCode.Keypad2) ? 1 : (Pressed(SalvagerConfig.SelectorOption3Key, KeyCode.Keypad3) ? 2 : (-1)));
                    if (option >= 0 && selector.SetHighlight(option) == SelectorEvent.Highlighted)
                    {
                        Sound("Play_UI_menuHover");
                    }
                    if (Pressed(SalvagerConfig.SelectorConfirmKey, KeyCode.KeypadEnter))
                    {
                        // Logged so the chat hook ignores this Enter for a short window even after
                        // the selector closes.
                        SelectorInputGuards.NoteConfirmKeyUsed();
                        SelectorEvent selectorEvent2 = selector.Confirm(unscaledTime);
                        if (selectorEvent2 == SelectorEvent.RequestSent)
                        {
                            // If the request cannot be sent, the selector leaves its waiting state
                            // at once rather than timing out three seconds later.
                            if (net.RequestUpgrade(selector.AwaitTier, selector.AwaitOption))
                            {
                                Sound("Play_UI_menuClick");
                            }
                            else
                            {
                                selector.CancelAwait();
                                SetStatus("Could not send the request");
                            }
                        }
                        else if (selectorEvent2 == SelectorEvent.NeedHighlight)
                        {
                            SetStatus("Highlight an upgrade first (" + KeyName(SalvagerConfig.SelectorOption1Key) + "/" + KeyName(SalvagerConfig.SelectorOption2Key) + "/" + KeyName(SalvagerConfig.SelectorOption3Key) + ")");
                            Sound("Play_UI_insufficient_funds");
                        }
                    }
                }
            }
            // Runs on every path that reaches this point, so the guard flag follows any opening or
            // closing done above.
            SelectorInputGuards.SetSelectorOpen(selector.IsOpen);
        }

        private void OnGUI()
        {
            if (!IsLocalOwner || !net || !net.hasSnapshot || !SalvagerConfig.ShowHud.Value || PauseManager.isPaused)
            {
                return;
            }
            EnsureStyles();
            // Scale is the screen height relative to 1080, times the clamped user factor. A
            // 2560x1440 screen at factor 1 gives 1.333, so the virtual canvas is 1920x1080.
            float scale = (float)Screen.height / 1080f * Mathf.Clamp(SalvagerConfig.HudScale.Value, 0.5f, 3f);
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float virtualWidth = (float)Screen.width / scale;
            float virtualHeight = (float)Screen.height / scale;
            float counterTop = DrawCounter(virtualWidth, virtualHeight);
            // The selector and the banner share the space above the counter, so the banner is
            // hidden while choosing.
            if (selector.IsOpen)
            {
                DrawSelector(virtualWidth, counterTop);
            }
            else
            {
                DrawBanner(virtualWidth, counterTop);
            }
            // Restores the matrix so other IMGUI drawing this frame is not scaled.
            GUI.matrix = matrix;
        }

        private static float SharedWidth(float vw)
        {
            // Panel width is capped at 440 and keeps a 16-pixel margin on each side of narrow
            // screens.
            return Mathf.Min(PanelWidth, vw - 32f);
        }

        public static float CounterHeight(int extraLines)
        {
            // 71 is top padding 10 + top row 24 + gap 7 + bar 5 + gap 7 + bottom row 18, and the
            // final 10 is bottom padding. Each extra line adds 18, so one status line gives 99.
            return 71f + (float)extraLines * 18f + 10f;
        }

        public static float BannerHeight
        {
            get
            {
                // Header 16 + gap 3 + name 28, plus 9 padding above and below, is 65. The
                // description height is added on top.
                return 65f;
            }
        }

        private void EaseProgressBar()
        {
            EvolutionHudRows data = EvolutionHudModel.Build(net.salvageTotal, net.reachedTier, net.thresholds, false, null, null);
            if (displayedTier != net.reachedTier)
            {
                // On a tier change the bar restarts from empty so it visibly refills. At max tier
                // it keeps its value and eases toward the full bar instead.
                displayedFill = ((displayedTier < 0) ? data.fill : ((!data.isMax) ? 0f : displayedFill));
                displayedTier = net.reachedTier;
            }
            // A frame-rate-independent exponential ease. At 60 fps the factor is 1 - e^(-10/60),
            // about 0.15 of the remaining gap per frame.
            displayedFill = Mathf.Lerp(displayedFill, data.fill, 1f - Mathf.Exp(-BarEaseRate * Time.unscaledDeltaTime));
            if (Mathf.Abs(displayedFill - data.fill) < 0.001f)
            {
                displayedFill = data.fill;
            }
        }

        private float DrawCounter(float vw, float vh)
        {
            int num = net.reachedTier;
            string currentValue = null;
            // Below tier 4 there is a next tier, and in auto-install mode the planned option for
            // it is shown as the bottom value.
            if (net.autoInstall && num < 4)
            {
                int planned = net.GetPlanned(num + 1);
                if (planned >= 0)
                {
                    currentValue = OptionName(num + 1, planned);
                }
            }
            EvolutionHudRows data = EvolutionHudModel.Build(net.salvageTotal, num, net.thresholds, net.autoInstall, currentValue, TierName(4));
            // In auto-install mode pending tiers are never counted, so the ready line is never
            // built.
            int num2 = (net.autoInstall ? 0 : net.mirror.PendingCount);
            bool flag = !string.IsNullOrEmpty(statusText) && Time.unscaledTime < statusUntil;
            string text = null;
            if (num2 > 0)
            {
                // The ready text is amber for the first 0.6 s of each second and orange for the
                // rest, and stays orange while the selector is open.
                bool flag2 = !selector.IsOpen && Mathf.Repeat(Time.unscaledTime, 1f) < 0.6f;
                text = "<color=#" + (flag2 ? "EAB34D" : "C76D25") + ">EVOLUTION READY</color>" + ((num2 > 1) ? $" x{num2}" : "") + (selector.IsOpen ? "" : "   [" + KeyName(SalvagerConfig.SelectorToggleKey) + "] to choose");
            }
            // The ready line needs its own row only when the bottom label already takes the base
            // row. The status line always adds a row.
            int num3 = ((text != null && data.bottomLabel != null) ? 1 : 0) + (flag ? 1 : 0);
            float num4 = SharedWidth(vw);
            float num5 = CounterHeight(num3);
            float num6 = (vw - num4) * 0.5f;
            // The panel's bottom edge sits BottomOffset above the screen's bottom edge, and its
            // height grows upward.
            float num7 = vh - BottomOffset - num5;
            float width = num4 - 32f;
            DrawPanel(new Rect(num6, num7, num4, num5), 1f);
            float num8 = num7 + 10f;
            DrawRow(new Rect(num6 + 16f, num8, width, 24f), data.topLeft, (!data.isMax) ? styleTop : styleTopMax, data.topRight, data.isMax ? styleTopRightMuted : styleTopRight);
            // Skips the top row height plus one gap, 24 + 7.
            num8 += 31f;
            Rect barBack = new Rect(num6 + 16f, num8, width, 5f);
            Fill(barBack, Track);
            Fill(new Rect(barBack.x, barBack.y, barBack.width * Mathf.Clamp01(displayedFill), barBack.height), data.isMax ? Orange : Amber);
            // Skips the bar height plus one gap, 5 + 7.
            num8 += 12f;
            Rect rect = new Rect(num6 + 16f, num8, width, 18f);
            if (data.isMax)
            {
                FitLabel(rect, data.bottomLabel, styleMaxEvolution);
            }
            else if (data.bottomLabel != null)
            {
                string left = data.bottomLabel + " <color=#EAB34D>" + data.bottomValue + "</color>";
                DrawRow(rect, left, styleBottomLabel, data.bottomRight, styleBottomRight);
            }
            else if (text != null)
            {
                FitLabel(rect, text, styleBottomLabel);
                // Cleared because it already took the base row, so it is not drawn a second time
                // below.
                text = null;
            }
            num8 += 18f;
            if (text != null)
            {
                FitLabel(new Rect(num6 + 16f, num8, width, 18f), text, styleBottomLabel);
                num8 += 18f;
            }
            if (flag)
            {
                FitLabel(new Rect(num6 + 16f, num8, width, 18f), statusText, styleBottomLabel);
            }
            // Returns the panel's top so the banner and the selector can be placed just above it.
            return num7;
        }

        private void DrawBanner(float vw, float counterTop)
        {
            if (banner == null)
            {
                return;
            }
            float num = Time.unscaledTime - bannerStart;
            float num2 = EvolutionHudModel.HoldSeconds(banner);
            // Timeline: 0.18 s fade-in, hold for the banner's hold time, then 0.6 s fade-out. With
            // a 2 s hold the banner is gone after 2.78 s.
            float num3 = 0.18f + num2 + 0.6f;
            if (num < 0f || num > num3)
            {
                return;
            }
            // Alpha rises linearly during fade-in, holds at 1, and falls linearly during fade-out,
            // then SmoothStep rounds off the ends. At 0.09 s the raw value is 0.5.
            float num4 = ((num < 0.18f) ? (num / 0.18f) : ((num > 0.18f + num2) ? (1f - (num - 0.18f - num2) / 0.6f) : 1f));
            num4 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(num4));
            // During fade-in the banner starts 6 px low and rises into place. At 0.09 s it is
            // offset by 3 px.
            float num5 = ((num < 0.18f) ? ((1f - num / 0.18f) * 6f) : 0f);
            float num6 = SharedWidth(vw);
            float num7 = num6 - 32f;
            float num8 = 0f;
            GUIContent gUIContent = (string.IsNullOrEmpty(banner.description) ? null : new GUIContent(banner.description));
            if (gUIContent != null)
            {
                // The wrapped description height is capped at 72, and 3 is added for the gap above
                // it.
                num8 = Mathf.Min(72f, styleBannerDesc.CalcHeight(gUIContent, num7)) + 3f;
            }
            float num9 = BannerHeight + num8;
            float num10 = (vw - num6) * 0.5f;
            float num11 = counterTop - 8f - num9 + num5;
            Color color = GUI.color;
            // Fill and GUI.Label both read GUI.color, so this alpha fades the text and the panel
            // together.
            GUI.color = new Color(1f, 1f, 1f, num4);
            DrawPanel(new Rect(num10, num11, num6, num9), num4);
            float num12 = num11 + 9f;
            Rect rect = new Rect(num10 + 16f, num12, num7, 16f);
            if (banner.showCheck && checkIcon)
            {
                float num13 = 12f;
                GUI.DrawTexture(new Rect(rect.x, rect.y + 2f, num13, num13), checkIcon);
                // The check icon takes 12 px plus a 6 px gap from the header row's left side.
                rect = new Rect(rect.x + num13 + 6f, rect.y, rect.width - num13 - 6f, rect.height);
            }
            DrawRow(rect, banner.header, styleBannerHeader, banner.tierLabel, styleBannerTier);
            // Skips the header height 16 and the row gap 3.
            num12 += 19f;
            DrawRow(new Rect(num10 + 16f, num12, num7, 28f), banner.name, styleBannerName, banner.more, styleBannerMore);
            if (gUIContent != null)
            {
                // Skips the name height 28 and the row gap 3.
                num12 += 31f;
                GUI.Label(new Rect(num10 + 16f, num12, num7, num8 - 3f), gUIContent, styleBannerDesc);
            }
            GUI.color = color;
        }

        private void DrawPanel(Rect r, float alpha)
        {
            Fill(r, new Color(Panel.r, Panel.g, Panel.b, Panel.a * alpha));
            Fill(new Rect(r.x, r.y, 3f, r.height), new Color(Orange.r, Orange.g, Orange.b, alpha));
        }

        private void DrawRow(Rect row, string left, GUIStyle leftStyle, string right, GUIStyle rightStyle)
        {
            // The right text keeps its natural width, capped at 45% of the row. The left text gets
            // the rest, minus a 16-pixel gap that is present only when right text exists.
            float rightWidth = ((!string.IsNullOrEmpty(right)) ? Mathf.Min(rightStyle.CalcSize(new GUIContent(right)).x, row.width * 0.45f) : 0f);
            float gap = ((rightWidth > 0f) ? 16f : 0f);
            FitLabel(new Rect(row.x, row.y, Mathf.Max(0f, row.width - rightWidth - gap), row.height), left, leftStyle);
            if (rightWidth > 0f)
            {
                FitLabel(new Rect(row.xMax - rightWidth, row.y, rightWidth, row.height), right, rightStyle);
            }
        }

        private void FitLabel(Rect r, string text, GUIStyle baseStyle)
        {
            if (string.IsNullOrEmpty(text) || r.width <= 0f)
            {
                return;
            }
            // The cached clone is shared between calls, so its font size is reset from the base
            // style each time before shrinking.
            GUIStyle style;
            if (!fitStyles.TryGetValue(baseStyle, out style))
            {
                style = new GUIStyle(baseStyle)
                {
                    wordWrap = false,
                    clipping = TextClipping.Overflow
                };
                fitStyles[baseStyle] = style;
            }
            GUIContent content = new GUIContent(text);
            int fontSize = baseStyle.fontSize;
            style.fontSize = fontSize;
            // Shrinks one point at a time until the text fits or reaches size 10. At size 10 it is
            // drawn even if it still overflows.
            while (fontSize > MinFontSize && style.CalcSize(content).x > r.width)
            {
                style.fontSize = --fontSize;
            }
            GUI.Label(r, content, style);
        }

        private void DrawSelector(float vw, float counterTop)
        {
            int shownTier = selector.ShownTier;
            if (shownTier <= 0)
            {
                return;
            }
            // Fixed 760x176 panel centred horizontally, 8 px above the counter.
            float num = (vw - 760f) * 0.5f;
            float num2 = counterTop - 176f - 8f;
            Fill(new Rect(num, num2, 760f, 176f), Panel);
            Fill(new Rect(num, num2, 760f, 3f), Orange);
            int num3 = net.mirror.PendingCount;
            // The shown tier is one of the pending ones, so the count of others still queued is
            // PendingCount - 1.
            string text = $"TIER {shownTier:00} {TierName(shownTier)}  -  {Language.GetString(SalvagerSurvivor.SALVAGER_PREFIX + "TIER_" + shownTier + "_PROMPT")}" + ((num3 > 1) ? $"   <color=#85827A>({num3 - 1} more queued)</color>" : "");
            GUI.Label(new Rect(num + 14f, num2 + 8f, 732f, 26f), text, styleTitle);
            // (760 - 2*14 padding - 2*10 gaps) / 3 = 712 / 3 cards wide.
            float num4 = 237.33333f;
            for (int i = 0; i < 3; i++)
            {
                bool flag = selector.Highlight == i;
                Rect rect = new Rect(num + 14f + (float)i * (num4 + 10f), num2 + 40f, num4, 100f);
                Fill(rect, flag ? new Color(0.2f, 0.17f, 0.11f, 0.97f) : new Color(0.12f, 0.125f, 0.14f, 0.95f));
                Fill(new Rect(rect.x, rect.y, rect.width, flag ? 3f : 1f), flag ? Amber : Gunmetal);
                if (flag)
                {
                    Fill(new Rect(rect.x, rect.y + rect.height - 3f, rect.width, 3f), Amber);
                }
                ConfigEntry<KeyboardShortcut> key;
                // Picks the configured key for each card, so the label matches what Update listens
                // for.
                switch (i)
                {
                    case 1:
                        key = SalvagerConfig.SelectorOption2Key;
                        break;
                    case 0:
                        key = SalvagerConfig.SelectorOption1Key;
                        break;
                    default:
                        key = SalvagerConfig.SelectorOption3Key;
                        break;
                }
                string text2 = KeyName(key);
                GUI.Label(new Rect(rect.x + 8f, rect.y + 6f, rect.width - 16f, 24f), (flag ? "<color=#EAB34D>> </color>" : "") + "[" + text2 + "] " + OptionName(shownTier, i), styleCardTitle);
                GUI.Label(new Rect(rect.x + 8f, rect.y + 30f, rect.width - 16f, rect.height - 34f), OptionDescription(shownTier, i), styleCardBody);
            }
            string text3 = (selector.AwaitingServer ? "<color=#EAB34D>Installing... waiting for server confirmation</color>" : ("[1/2/3] highlight   [" + KeyName(SalvagerConfig.SelectorConfirmKey) + "] install   [" + KeyName(SalvagerConfig.SelectorCloseKey) + "] close   -   game keeps running"));
            GUI.Label(new Rect(num + 14f, num2 + 176f - 30f, 732f, 24f), text3, styleFooter);
        }

        private static string KeyName(ConfigEntry<KeyboardShortcut> key)
        {
            // Shortens Unity key names for display, such as Alpha1 to 1 and Return to Enter.
            return key.Value.ToString().Replace("Alpha", "").Replace("Return", "Enter");
        }

        private static string TierName(int tier)
        {
            // Clamps the tier to 0..4 so the TierIds lookup stays in range.
            return Language.GetString(SalvagerSurvivor.SALVAGER_PREFIX + "TIER_" + EvolutionRules.TierIds[Mathf.Clamp(tier, 0, 4)] + "_NAME");
        }

        private static string OptionName(int tier, int option)
        {
            // Invalid tier or option pairs show as "?" in names and as empty text in descriptions.
            if (!EvolutionRules.IsValidOption(tier, option))
            {
                return "?";
            }
            return Language.GetString(SalvagerEvolutionLoadout.OptionNameToken(tier, option));
        }

        private static string OptionDescription(int tier, int option)
        {
            if (!EvolutionRules.IsValidOption(tier, option))
            {
                return "";
            }
            return Language.GetString(SalvagerSurvivor.SALVAGER_PREFIX + "OPT_" + EvolutionRules.OptionIds[tier][option] + "_DESC");
        }

        private void Fill(Rect r, Color c)
        {
            Color color = GUI.color;
            // Multiplies by the current GUI.color alpha so fills follow the banner fade. It then
            // puts the previous colour back.
            GUI.color = new Color(c.r, c.g, c.b, c.a * color.a);
            GUI.DrawTexture(r, white);
            GUI.color = color;
        }

        /// <summary>
        /// Runs lazily from OnGUI because GUI.skin can only be read during OnGUI. The null
        /// styleLabel marks the first call.
        /// </summary>
        private void EnsureStyles()
        {
            if (styleLabel != null)
            {
                return;
            }
            // A 1x1 white texture is tinted through GUI.color by Fill to draw solid rectangles.
            white = new Texture2D(1, 1);
            white.SetPixel(0, 0, Color.white);
            white.Apply();
            styleLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                richText = true
            };
            styleLabel.normal.textColor = Color.white;
            styleLabelRight = new GUIStyle(styleLabel)
            {
                alignment = TextAnchor.MiddleRight
            };
            styleLabelRight.normal.textColor = Amber;
            styleSmall = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                richText = true
            };
            styleSmall.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            styleTitle = new GUIStyle(styleLabel)
            {
                fontSize = 18
            };
            styleTitle.normal.textColor = Amber;
            styleCardTitle = new GUIStyle(styleLabel)
            {
                fontSize = 16
            };
            styleCardBody = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                richText = true
            };
            styleCardBody.normal.textColor = new Color(0.86f, 0.86f, 0.86f);
            styleFooter = new GUIStyle(styleSmall)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14
            };
            styleTop = Style(19, FontStyle.Bold, TextWhite, TextAnchor.MiddleLeft);
            styleTopMax = Style(19, FontStyle.Bold, Amber, TextAnchor.MiddleLeft);
            styleTopRight = Style(16, FontStyle.Bold, Amber, TextAnchor.MiddleRight);
            styleTopRightMuted = Style(16, FontStyle.Bold, TextWhite, TextAnchor.MiddleRight);
            styleBottomLabel = Style(14, FontStyle.Normal, Muted, TextAnchor.MiddleLeft);
            styleBottomRight = Style(14, FontStyle.Bold, Muted, TextAnchor.MiddleRight);
            styleMaxEvolution = Style(14, FontStyle.Bold, Orange, TextAnchor.MiddleLeft);
            styleBannerHeader = Style(12, FontStyle.Bold, Amber, TextAnchor.MiddleLeft);
            styleBannerTier = Style(12, FontStyle.Bold, Muted, TextAnchor.MiddleRight);
            styleBannerName = Style(22, FontStyle.Bold, TextWhite, TextAnchor.MiddleLeft);
            styleBannerMore = Style(12, FontStyle.Bold, Amber, TextAnchor.MiddleRight);
            styleBannerDesc = Style(14, FontStyle.Normal, new Color(0.86f, 0.86f, 0.84f), TextAnchor.UpperLeft);
            styleBannerDesc.wordWrap = true;
            styleBannerDesc.richText = false;
            styleBannerDesc.clipping = TextClipping.Overflow;
            checkIcon = MakeCheckIcon(32, Amber);
        }

        private static GUIStyle Style(int size, FontStyle fontStyle, Color color, TextAnchor anchor)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = anchor,
                richText = true,
                wordWrap = false,
                normal = 
                {
                    textColor = color
                }
            };
        }

        /// <summary>
        /// Rasterises a tick mark as two line segments. Each pixel's alpha is its distance from the
        /// nearer segment, turned into a soft edge about one pixel wide.
        /// </summary>
        private static Texture2D MakeCheckIcon(int size, Color color)
        {
            Texture2D icon = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            icon.wrapMode = TextureWrapMode.Clamp;
            Vector2 tickStart = new Vector2(0.16f, 0.52f) * size;
            Vector2 tickCorner = new Vector2(0.4f, 0.26f) * size;
            Vector2 tickEnd = new Vector2(0.86f, 0.78f) * size;
            float halfWidth = size * 0.09f;
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    Vector2 p = new Vector2(j + 0.5f, i + 0.5f);
                    float distance = Mathf.Min(SegmentDistance(p, tickStart, tickCorner), SegmentDistance(p, tickCorner, tickEnd));
                    // Fully opaque within halfWidth - 0.5 of the stroke and transparent beyond
                    // halfWidth + 0.5. At size 32 halfWidth is 2.88.
                    float a = Mathf.Clamp01(halfWidth - distance + 0.5f);
                    icon.SetPixel(j, i, new Color(color.r, color.g, color.b, a));
                }
            }
            icon.Apply();
            return icon;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            // Projects p onto the segment and clamps the parameter to 0..1, so points past either
            // end measure to that endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
            return Vector2.Distance(p, a + segment * t);
        }
    }
}
