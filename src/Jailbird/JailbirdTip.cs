/*
 * Shows a two-line controls hint for the Jailbird once per round, using the player's actual
 * bindings. The label is built the first time on the HUD canvas, copying the font of the built-in
 * two-handed-item text. It then fades in and out through a coroutine on the plugin. NewRound
 * resets the once-per-round flag.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace GeneralModFixes.Fixes.Jailbird {
    /// <summary>
    /// The little line at the bottom while holding the Jailbird - the controls this
    /// rework has: attack and charge.
    /// </summary>
    internal static class JailbirdTip
    {
        const string Orange = "#FF7A1F";
        static bool _shownThisRound;
        static TextMeshProUGUI _text;
        /// <summary>
        /// The running fade is stopped before a new one starts, so two coroutines never fight over
        /// the text's alpha.
        /// </summary>
        static Coroutine _running;

        /// <summary>A new round - the once-per-round guard starts over.</summary>
        public static void NewRound()
        {
            _shownThisRound = false;
        }

        /// <summary>First time this round only - one glance's enough, not
        /// every time the Jailbird's picked back up.</summary>
        public static void ShowOncePerRound()
        {
            if (_shownThisRound)
            {
                return;
            }
            // The flag is set before anything can fail, so a failed attempt still counts as shown
            // for this round.
            _shownThisRound = true;
            try
            {
                // Without the built-in text there is nothing to copy, so the tip is skipped for
                // the round.
                if (!Make())
                {
                    return;
                }
                // Each action's binding is looked up by name, falling back to the mouse button
                // text, and is coloured with rich-text tags.
                _text.text = $"Press <color={Orange}>{ButtonName("ActivateItem", "Left Mouse Button")}</color> to attack.\n"
                           + $"Hold <color={Orange}>{ButtonName("PingScan", "Right Mouse Button")}</color> to charge.";
                if (_running != null)
                {
                    Plugin.Instance.StopCoroutine(_running);
                }
                _running = Plugin.Instance.StartCoroutine(Run());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Jailbird tip: {e.Message}");
            }
        }

        /// <summary>One centred line in the lower part of the screen, in the font
        /// of the built-in two-handed text, a little larger.</summary>
        static bool Make()
        {
            if (_text != null)
            {
                return true;
            }
            HUDManager hud = HUDManager.Instance;
            TMP_Text copy = hud != null ? hud.holdingTwoHandedItem : null;
            if (copy == null)
            {
                return false;   // That text doesn't exist - don't build one around it.
            }
            GameObject host = new GameObject("JailbirdTip", typeof(RectTransform));
            // The label is parented to the copied text's canvas when it has one, otherwise to that
            // text's parent.
            host.transform.SetParent(copy.canvas != null ? copy.canvas.transform : copy.transform.parent, false);
            RectTransform rect = (RectTransform)host.transform;
            // Anchoring at (0.5, 0.27) centres the label horizontally, 27% of the way up the
            // screen.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.27f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(900f, 120f);
            rect.anchoredPosition = Vector2.zero;
            _text = host.AddComponent<TextMeshProUGUI>();
            _text.font = copy.font;
            _text.fontSharedMaterial = copy.fontSharedMaterial;
            // The font is 10% larger with a minimum of 14. For example, a size of 12 gives 13.2,
            // which is raised to 14.
            _text.fontSize = Mathf.Max(14f, copy.fontSize * 1.1f);
            _text.alignment = TextAlignmentOptions.Center;
            _text.color = Color.white;
            _text.richText = true;
            _text.raycastTarget = false;
            _text.enableWordWrapping = false;
            // The label starts invisible, and Run fades it in.
            _text.alpha = 0f;
            return true;
        }

        /// <summary>Fades in, stays five seconds, fades out.</summary>
        static IEnumerator Run()
        {
            _text.gameObject.SetActive(true);
            yield return FadeTo(1f, 0.4f);
            yield return new WaitForSeconds(5f);
            yield return FadeTo(0f, 0.6f);
            // Clearing the handle means a later show won't try to stop a finished coroutine.
            _running = null;
        }

        static IEnumerator FadeTo(float target, float seconds)
        {
            float start = _text.alpha;
            // The fade interpolates from the current alpha, so one starting partway still works.
            // The assignment after the loop snaps to the exact target, since the loop can end just
            // short of it.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // If the label is destroyed mid-fade, the fade ends quietly.
                if (_text == null)
                {
                    yield break;
                }
                _text.alpha = Mathf.Lerp(start, target, t / seconds);
                yield return null;
            }
            if (_text != null)
            {
                _text.alpha = target;
            }
        }

        /// <summary>The name of the first mouse or keyboard binding of
        /// <paramref name="action"/>, or <paramref name="fallback"/> when there's
        /// none to be found.</summary>
        static string ButtonName(string action, string fallback)
        {
            try
            {
                // Passing false makes FindAction return null instead of throwing when the action
                // is missing.
                InputAction input = InputSystem.actions?.FindAction(action, false);
                if (input == null)
                {
                    return fallback;
                }
                foreach (InputBinding binding in input.bindings)
                {
                    string path = binding.effectivePath;
                    // Composite bindings and empty paths are skipped. The first usable mouse or
                    // keyboard binding wins, and gamepad bindings are ignored.
                    if (string.IsNullOrEmpty(path) || binding.isComposite)
                    {
                        continue;
                    }
                    // The three mouse buttons get fixed names. Other mouse controls and keyboard
                    // keys use the Input System's readable name without the device part.
                    if (path.StartsWith("<Mouse>"))
                    {
                        if (path.EndsWith("leftButton"))
                        {
                            return "Left Mouse Button";
                        }
                        if (path.EndsWith("rightButton"))
                        {
                            return "Right Mouse Button";
                        }
                        if (path.EndsWith("middleButton"))
                        {
                            return "Middle Mouse Button";
                        }
                    }
                    if (path.StartsWith("<Mouse>") || path.StartsWith("<Keyboard>"))
                    {
                        return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice, null);
                    }
                }
            }
            catch
            {
            }
            return fallback;
        }
    }
}
